/*
 * Runs the reporting entry points against a ReportListener and checks the single JSON report each
 * one sends. Program's Main sends the track event, tested for language mapping and argument
 * counts. InstallationReporter sends the addin install and usage reports. The install test plants
 * Office install roots in the registry and in a temp folder, and removes only the keys it created.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Rain.Conf;
using Xunit;

namespace InstallationReport.Tests {
    // The tests of this class share the listener's port, so they run one at a time.
    public class ReportTests {
        /// <summary>
        /// Reflection reaches the non-public static Main; wrapping args in an object array passes
        /// it as Main's one string[] parameter instead of spreading its items as separate
        /// arguments.
        /// </summary>
        private static void Main(params string[] args) {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Fails unless exactly one POST arrived, on the given path, and returns its body for
        /// further checks.
        /// </summary>
        private static JObject SinglePost(ReportListener server, string path) {
            var post = Assert.Single(server.Posts);
            Assert.Equal(path, post.Key);
            return post.Value;
        }

        /// <summary>
        /// With one argument it is a language code: 1033 and 2052 map to names, while an unmapped
        /// code such as 3082 is expected back as given. The event date must equal the report's utc
        /// field.
        /// </summary>
        [Theory]
        [InlineData("1033", "en")]
        [InlineData("2052", "zh_CN")]
        [InlineData("3082", "3082")]
        public void InstallEventSendsTheMappedLanguage(string code, string lang) {
            using(var server = new ReportListener()) {
                Main(code);
                var report = SinglePost(server, "/video-log/log/track/");
                var body = report["event_body"];
                Assert.Equal(lang, (string)body["lang"]);
                Assert.Equal(2, (int)body["event_id"]);
                Assert.Equal("win_desktop", (string)body["event_code"]);
                Assert.Equal((long)report["utc"], (long)body["event_date"]);
                Assert.Equal(Config.PRODUCT_VERSION, (string)body["ext_params"]["product_ver"]);
            }
        }

        /// <summary>
        /// Two or three arguments still send a report, with an empty lang.
        /// </summary>
        [Theory]
        [InlineData("http://a", "http://b")]
        [InlineData("a", "b", "c")]
        public void OtherArgumentCountsSendNoLanguage(params string[] args) {
            using(var server = new ReportListener()) {
                Main(args);
                Assert.Equal("", (string)SinglePost(server, "/video-log/log/track/")["event_body"]["lang"]);
            }
        }

        /// <summary>
        /// No listener runs here, so the post cannot connect; the test passes only if Main lets no
        /// exception out.
        /// </summary>
        [Fact]
        public void UnreachableServerIsSwallowed() {
            Main("1033");
        }

        // Creates the key and returns the outermost key that did not exist before, for removal.
        private static string CreateKey(RegistryKey root, string path, string name, string value) {
            string made = null;
            string[] parts = path.Split('\\');
            // Walks the prefixes from the shortest. For A\B\C with A present and A\B absent, i=1
            // finds A, and i=2 sets made to A\B and stops the loop. A path that exists in full
            // returns null, so nothing is deleted later.
            for(int i = 1; i <= parts.Length && made == null; i++) {
                string part = string.Join("\\", parts, 0, i);
                using(var key = root.OpenSubKey(part))
                    if(key == null) made = part;
            }
            using(var key = root.CreateSubKey(path))
                key.SetValue(name, value);
            return made;
        }

        [Fact]
        public void AddinInstallReportListsInstalledPrograms() {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // POWERPNT.exe at the temp folder's root and wpp.exe under office6, with registry
            // roots pointing there, lead to the expected officeVer of PPT2016|WPP.
            Directory.CreateDirectory(Path.Combine(dir, "office6"));
            File.WriteAllText(Path.Combine(dir, "POWERPNT.exe"), "");
            File.WriteAllText(Path.Combine(dir, "office6", "wpp.exe"), "");
            var made = new[] {
                Tuple.Create(Registry.LocalMachine, CreateKey(Registry.LocalMachine, @"SOFTWARE\Microsoft\Office\16.0\PowerPoint\InstallRoot", "Path", dir + "/")),
                Tuple.Create(Registry.LocalMachine, CreateKey(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Office\16.0\PowerPoint\InstallRoot", "Path", dir + "/")),
                Tuple.Create(Registry.CurrentUser, CreateKey(Registry.CurrentUser, @"SOFTWARE\Kingsoft\Office\6.0\common", "InstallRoot", dir)),
            };
            try {
                using(var server = new ReportListener()) {
                    Rain.InstallationReport.InstallationReporter.Report(null, "install", null);
                    var report = SinglePost(server, "/reporter/addin");
                    var adapter = NetworkInterface.GetAllNetworkInterfaces()
                        .First(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                    Assert.Equal("install", (string)report["action"]);
                    Assert.Equal("PPT2016|WPP", (string)report["officeVer"]);
                    Assert.Equal(-1, (long)report["lastInstallDate"]);
                    // The MAC is the first up, non-loopback adapter's bytes as two uppercase hex
                    // digits joined by '-', the format ConvertMacAddress gives.
                    Assert.Equal(string.Join("-", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))), (string)report["mac"]);
                    Assert.Equal("127.0.0.1", (string)report["ip"]);
                    Assert.Equal(1, (int)report["productType"]);
                    Assert.Equal("无板书、非定制版", (string)report["description"]);
                }
            } finally {
                // Only keys this test created are removed; null entries mark paths that already
                // existed.
                foreach(var key in made.Where(k => k.Item2 != null))
                    key.Item1.DeleteSubKeyTree(key.Item2);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AddinUsageReportCarriesUserAndOfficeType() {
            using(var server = new ReportListener()) {
                Rain.InstallationReport.InstallationReporter.Report("u1", "use", "PPT");
                var report = SinglePost(server, "/reporter/addin");
                Assert.Equal("PPT", (string)report["openOfficeType"]);
                Assert.Equal("u1", (string)report["uid"]);
                Assert.Equal(JTokenType.Integer, report["recordTime"].Type);
                Assert.Null(report["officeVer"]);
            }
        }
    }
}
