using System.Globalization;

namespace ZaltaTix {
    public static class ResourcesManager {
        /// <summary>
        /// The UI culture in use at the moment of reading.
        /// </summary>
        public static string CurrentUsedCultureName => CultureInfo.CurrentUICulture.Name;
    }
}
