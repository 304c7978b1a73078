namespace LANRAVAN.Infrastructure.Settings
{
    /// <summary>
    /// Per-user settings supplied by the host; the VIP code goes with every report.
    /// </summary>
    public interface IUserSettings
    {
        string VIPCode { get; }
    }
}
