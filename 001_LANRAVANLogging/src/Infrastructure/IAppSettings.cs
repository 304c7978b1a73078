namespace LANRAVAN.Infrastructure.Settings
{
    /// <summary>
    /// Application settings supplied by the host: where reports are posted and the folder that
    /// keeps unsent ones between runs.
    /// </summary>
    public interface IAppSettings
    {
        string PostFeedbackUrl { get; }

        string OfflineRequestCachePath { get; }
    }
}
