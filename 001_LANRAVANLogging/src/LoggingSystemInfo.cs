/*
 * An immutable record of system facts: user code, OS version, platform, product, version, bitness
 * and processor count, all fixed at construction.
 */
using System;

namespace LANRAVAN.Logging
{
    public class LoggingSystemInfo
    {
        public string VIPCode { get; }

        /// <summary>
        /// This keeps the OperatingSystem object itself, whereas the feedback payload sends
        /// Environment.OSVersion as a string.
        /// </summary>
        public OperatingSystem OSVersion { get; }

        public string Platform { get; }

        public string Product { get; }

        public string ProductVersion { get; }

        public bool Is64BitOperatingSystem { get; }

        public int ProcessorCount { get; }

        public LoggingSystemInfo(string vipCode, OperatingSystem osVersion, string platform, string product, string productVersion, bool is64BitOperatingSystem, int processorCount)
        {
            VIPCode = vipCode;
            OSVersion = osVersion;
            Platform = platform;
            Product = product;
            ProductVersion = productVersion;
            Is64BitOperatingSystem = is64BitOperatingSystem;
            ProcessorCount = processorCount;
        }
    }
}
