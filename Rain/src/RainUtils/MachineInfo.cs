/*
 * Reads machine facts for reports: the baseboard serial through a WMI query, reached through one
 * shared instance, and the OS version from the runtime.
 */
using System;
using System.Management;

namespace RainUtils {
    public class MachineInfo {
        private static readonly MachineInfo instance = new MachineInfo();

        public static MachineInfo I() {
            return instance;
        }

        /// <summary>
        /// The baseboard's serial number, read through WMI.
        /// </summary>
        public string GetBoardSerialNumber() {
            using(var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard")) {
                foreach(ManagementBaseObject board in searcher.Get()) {
                    // Only the first board row counts; a null serial gives an empty string, as
                    // does a query with no rows.
                    return board["SerialNumber"]?.ToString() ?? string.Empty;
                }
            }
            return string.Empty;
        }

        public static string GetOSVersion() {
            return Environment.OSVersion.Version.ToString();
        }
    }
}
