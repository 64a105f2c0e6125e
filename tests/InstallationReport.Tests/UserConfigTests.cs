/*
 * Checks the JSON body of a user-config request built on RainAPIUserConfigBase, with a fixed user
 * ID and auth supplied by a private subclass.
 */
using System.Globalization;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZaltaTix.Conf;

namespace InstallationReport.Tests {
    public class UserConfigTests {
        private class UserConfigRequest : RainAPIUserConfigBase {
            public override long UserID => 7;
            public override string Auth => "token";
        }

        [Fact]
        public void RequestBodyFollowsCultureAndOmitsMissingData() {
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try {
                // The culture changes between construction and serialization, so the expected
                // Language of zh-CN shows that it is read when serializing.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                var request = new UserConfigRequest { op = "get" };
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
                var body = JObject.Parse(JsonConvert.SerializeObject(request));
                Assert.Equal("5.2", (string)body["Version"]);
                Assert.Equal("zh-CN", (string)body["Language"]);
                Assert.Equal("get", (string)body["op"]);
                Assert.Equal(7, (long)body["UserID"]);
                // A null data property is left out of the body, while an empty RainUserConfig is
                // written.
                Assert.False(body.ContainsKey("data"));

                request.data = new RainUserConfig();
                Assert.True(JObject.Parse(JsonConvert.SerializeObject(request)).ContainsKey("data"));
            } finally {
                // Restores the thread's culture so later tests on this thread are unaffected.
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }
    }
}
