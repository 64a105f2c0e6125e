using System;
using System.Configuration;
using System.Globalization;

namespace ZaltaTix {
    /// <summary>
    /// The product's state as the host program's appSettings record it. A missing key gives null or false.
    /// </summary>
    public static class FuncStatus {
        /// <summary>
        /// The recorded install time in UTC, or null when none is recorded.
        /// </summary>
        public static DateTime? LastInstallDateTime {
            get {
                string value = ConfigurationManager.AppSettings["LastInstallDateTime"];
                if(string.IsNullOrEmpty(value))
                    return null;
                return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }
        }

        public static bool IsPersonal => IsSet("IsPersonal");

        public static bool IsWhiteBoardSupported => IsSet("IsWhiteBoardSupported");

        public static bool IsPotSupported => IsSet("IsPotSupported");

        public static bool IsCustom => IsSet("IsCustom");

        private static bool IsSet(string key) {
            return bool.TryParse(ConfigurationManager.AppSettings[key], out bool value) && value;
        }
    }
}
