namespace LANRAVAN.Infrastructure.Settings
{
    /// <summary>
    /// Product fields that accompany a report; a host derives from it and fills them in.
    /// </summary>
    public class ApplicationInfo
    {
        public string Platform { get; set; }

        public string ProductName { get; set; }

        public string ApplicationVersion { get; set; }
    }
}
