using System.Runtime.InteropServices;

namespace UsageReport
{
    /// <summary>
    /// Runtime platform checks. Program uses IsWindows to choose between console and file logging.
    /// Inside the UsageReport namespace, this class is picked over System.OperatingSystem.
    /// </summary>
    public static class OperatingSystem
    {
        /// <summary>
        /// Determines whether [is windows].
        /// </summary>
        /// <returns><c>true</c> if [is windows]; otherwise, <c>false</c>.</returns>
        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        /// <summary>
        /// Determines whether [is mac o s].
        /// </summary>
        /// <returns><c>true</c> if [is mac o s]; otherwise, <c>false</c>.</returns>
        public static bool IsMacOs => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>
        /// Determines whether [is linux].
        /// </summary>
        /// <returns><c>true</c> if [is linux]; otherwise, <c>false</c>.</returns>
        public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }
}
