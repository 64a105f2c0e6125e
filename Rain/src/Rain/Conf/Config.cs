using System.Configuration;

namespace Rain.Conf {
    public static class Config {
        /// <summary>
        /// The product's version, sent with every report.
        /// </summary>
        public const string PRODUCT_VERSION = "6.0.0";

        /// <summary>
        /// The report server's base URL, from the host program's appSettings.
        /// </summary>
        public static string SERVER_HOST => ConfigurationManager.AppSettings["SERVER_HOST"];

        /// <summary>
        /// The service that answers the caller's public IP address, from the host program's appSettings.
        /// </summary>
        public static string IP_QUERY_URL => ConfigurationManager.AppSettings["IP_QUERY_URL"];
    }
}
