/*
 * Chooses a report kind and language from the command-line arguments, then passes both to the
 * installation reporter.
 */
namespace InstallationReport
{
    public class Program
    {
        static void Main(string[] args)
        {
            string type = "install";
            string url1 = string.Empty;
            string url2 = string.Empty;
            string lang = string.Empty;
            // Any argument count other than one or two keeps the defaults, which means an install
            // report with an empty language.
            if (args != null)
            {
                if (args.Length == 1)
                {
                    lang = args[0];
                }
                else if (args.Length == 2)
                {
                    type = "use";
                    url1 = args[0];
                    url2 = args[1];
                }
            }

            // For a usage event, lang stays empty here.
            Rain.InstallationReport.InstallationReporter.Report60(type, lang);
        }
    }
}
