/*
 * Sends installation and usage reports to a remote server as JSON over HTTP POST, and swallows
 * every failure so callers are never interrupted. Report60 builds a tracking event keyed by the
 * board serial number and a language code. Report builds an add-in record with the MAC address,
 * the public IP, edition flags, and either the detected presentation software or the caller's
 * office type and user id. Both pass their anonymous object to the URL overload of GetResponse,
 * which serializes it and writes the body before the request overload sends it and applies retry
 * rules. Timestamps come from ConvertIntDatetime as milliseconds since 1970.
 */
using Newtonsoft.Json;

using Rain.Conf;
using ZaltaTix;
using RainUtils;

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Rain.InstallationReport {
    /// <summary>
    /// Holds only static members and keeps no state between calls.
    /// </summary>
    public class InstallationReporter {
        /// <summary>
        /// The event always uses event_id 2 and event_code "win_desktop". The whole body sits in a
        /// try with an empty catch, so a failure anywhere means nothing is sent and nothing is
        /// thrown.
        /// </summary>
        public static void Report60(string action, string lang) {
            try {
                // Uses the last install time when known and the current time otherwise, in both
                // cases converted to local time before turning it into epoch milliseconds.
                long time = ConvertIntDatetime((FuncStatus.LastInstallDateTime ?? DateTime.UtcNow).ToLocalTime());

                // Only "1033" and "2052" are rewritten, to "en" and "zh_CN". Any other value
                // passes through unchanged, and null becomes an empty string so the JSON field is
                // never null.
                switch(lang) {
                    case "1033": {
                            lang = "en";
                        }
                        break;
                    case "2052": {
                            lang = "zh_CN";
                        }
                        break;
                    default:
                        lang = lang ?? string.Empty;
                        break;
                }

                string blsn = string.Empty;
                // The serial-number lookup has its own empty catch, so a machine that cannot
                // report it still sends the event with an empty device_id.
                try {
                    blsn = MachineInfo.I().GetBoardSerialNumber();
                } catch {
                }

                // The top-level device_id stays empty and the serial goes into
                // event_body.device_id. utc and event_date carry the same local-based millisecond
                // value.
                var jsonReq = new {
                    device_id = string.Empty,
                    utc = time,
                    event_body = new {
                        event_id = 2,
                        event_code = "win_desktop",
                        user_id = string.Empty,// Always be empty
                        device_id = blsn, // BLSN
                        event_date = time, // Local time
                        lang = lang,
                        ext_params = new {
                            os_type = "windows",
                            os_ver = MachineInfo.GetOSVersion(),
                            product_ver = Config.PRODUCT_VERSION
                        }
                    }
                };

                // The returned CallRet is ignored. The call is synchronous, so the caller blocks
                // until the server answers or the default 100000 ms timeout expires.
                GetResponse(
                    Config.SERVER_HOST + "/video-log/log/track/",
                    "POST",
                    jsonReq
                );
            } catch {
            }
        }

        /// <summary>
        /// Chooses between two payload shapes depending on whether user is null or empty. Both
        /// shapes go to the same "/reporter/addin" endpoint.
        /// </summary>
        public static void Report(string user, string action, string office) {
            try {
                // 应用报告
                var mac = NetworkInformationClass.ConvertMacAddress(
                    NetworkInformationClass.ActiveAdapter.GetPhysicalAddress().ToString(),
                    '-'
                );
                // Makes a separate network request for the public address before the report is
                // sent. An empty string means that lookup failed.
                var ip = GetIP();
                object jsonReq = null;
                if(string.IsNullOrEmpty(user)) {
                    // Anonymous-user shape: it reports the installed presentation programs and
                    // lastInstallDate, which is -1 when no install time is recorded. description
                    // joins a board-writing flag and a custom-edition flag with "、".
                    jsonReq = new {
                        action = action,
                        mac = mac,
                        ip = ip,
                        productType = FuncStatus.IsPersonal ? 0 : 1,
                        description = (FuncStatus.IsWhiteBoardSupported && FuncStatus.IsPotSupported ? "有板书" : "无板书") + "、" + (FuncStatus.IsCustom ? "定制版" : "非定制版"),
                        productVer = Config.PRODUCT_VERSION,
                        osVer = MachineInfo.GetOSVersion(),
                        officeVer = GetOfficeVersionString(),
                        lastInstallDate = FuncStatus.LastInstallDateTime == null ? -1 : ConvertIntDatetime(FuncStatus.LastInstallDateTime.Value.ToLocalTime()),
                    };
                } else {
                    // Signed-in shape: it drops officeVer and lastInstallDate and adds the
                    // caller's office string, the current time as recordTime, and the user id as
                    // uid.
                    jsonReq = new {
                        action = action,
                        mac = mac,
                        ip = ip,
                        productType = FuncStatus.IsPersonal ? 0 : 1,
                        description = (FuncStatus.IsWhiteBoardSupported && FuncStatus.IsPotSupported ? "有板书" : "无板书") + "、" + (FuncStatus.IsCustom ? "定制版" : "非定制版"),
                        productVer = Config.PRODUCT_VERSION,
                        osVer = MachineInfo.GetOSVersion(),
                        openOfficeType = office,
                        recordTime = ConvertIntDatetime(DateTime.Now.ToLocalTime()),
                        uid = user,
                    };
                }

                GetResponse(
                    Config.SERVER_HOST + "/reporter/addin",
                    "POST",
                    jsonReq
                );
            } catch {
            }
        }

        /// <summary>
        /// Builds a pipe-separated list of detected programs, such as "PPT2010|PPT2016|WPP", or an
        /// empty string when none is found. Registry versions 12.0 through 18.0 are mapped to the
        /// labels written beside them.
        /// </summary>
        private static string GetOfficeVersionString() {
            StringBuilder sb = new StringBuilder();

            Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
            Microsoft.Win32.RegistryKey ppt2007reg = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\12.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2010reg = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\14.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2013reg = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\15.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2016reg = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\16.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2018reg = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\17.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2019reg = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\18.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2007reg_64 = localMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Office\12.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2010reg_64 = localMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Office\14.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2013reg_64 = localMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Office\15.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2016reg_64 = localMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Office\16.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2018reg_64 = localMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Office\17.0\PowerPoint\InstallRoot\");
            Microsoft.Win32.RegistryKey ppt2019reg_64 = localMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Office\18.0\PowerPoint\InstallRoot\");

            Microsoft.Win32.RegistryKey wpp_cu_user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Kingsoft\Office\6.0\common\");

            // A version counts only when its registry Path value exists and POWERPNT.exe is
            // present in that folder. The Path is joined directly to the file name, so it must end
            // with a backslash to match.
            bool bHasPPT = false;
            if(ppt2007reg?.GetValue("Path") != null && File.Exists(ppt2007reg.GetValue("Path").ToString() + "POWERPNT.exe")) { bHasPPT = true; sb.Append("PPT2007|"); }
            // bHasPPT makes sure that a version found under both the native key and the
            // WOW6432Node key is appended only once. It is reset before each pair of keys.
            if(bHasPPT == false && ppt2007reg_64?.GetValue("Path") != null && File.Exists(ppt2007reg_64.GetValue("Path").ToString() + "POWERPNT.exe")) sb.Append("PPT2007|");
            bHasPPT = false;
            if(ppt2010reg?.GetValue("Path") != null && File.Exists(ppt2010reg.GetValue("Path").ToString() + "POWERPNT.exe")) { bHasPPT = true; sb.Append("PPT2010|"); }
            if(bHasPPT == false && ppt2010reg_64?.GetValue("Path") != null && File.Exists(ppt2010reg_64.GetValue("Path").ToString() + "POWERPNT.exe")) sb.Append("PPT2010|");
            bHasPPT = false;
            if(ppt2013reg?.GetValue("Path") != null && File.Exists(ppt2013reg.GetValue("Path").ToString() + "POWERPNT.exe")) { bHasPPT = true; sb.Append("PPT2013|"); }
            if(bHasPPT == false && ppt2013reg_64?.GetValue("Path") != null && File.Exists(ppt2013reg_64.GetValue("Path").ToString() + "POWERPNT.exe")) sb.Append("PPT2013|");
            bHasPPT = false;
            if(ppt2016reg?.GetValue("Path") != null && File.Exists(ppt2016reg.GetValue("Path").ToString() + "POWERPNT.exe")) { bHasPPT = true; sb.Append("PPT2016|"); }
            if(bHasPPT == false && ppt2016reg_64?.GetValue("Path") != null && File.Exists(ppt2016reg_64.GetValue("Path").ToString() + "POWERPNT.exe")) sb.Append("PPT2016|");
            bHasPPT = false;
            if(ppt2018reg?.GetValue("Path") != null && File.Exists(ppt2018reg.GetValue("Path").ToString() + "POWERPNT.exe")) { bHasPPT = true; sb.Append("PPT2018|"); }
            if(bHasPPT == false && ppt2018reg_64?.GetValue("Path") != null && File.Exists(ppt2018reg_64.GetValue("Path").ToString() + "POWERPNT.exe")) sb.Append("PPT2018|");
            bHasPPT = false;
            if(ppt2019reg?.GetValue("Path") != null && File.Exists(ppt2019reg.GetValue("Path").ToString() + "POWERPNT.exe")) { bHasPPT = true; sb.Append("PPT2019|"); }
            if(bHasPPT == false && ppt2019reg_64?.GetValue("Path") != null && File.Exists(ppt2019reg_64.GetValue("Path").ToString() + "POWERPNT.exe")) sb.Append("PPT2019|");


            // The WPP check reads InstallRoot from the current user's hive, not the local
            // machine's, and looks for office6\wpp.exe beneath it.
            if(wpp_cu_user?.GetValue("InstallRoot") != null && File.Exists(wpp_cu_user.GetValue("InstallRoot").ToString() + "\\office6\\wpp.exe")) { sb.Append("WPP|"); }

            // Closes every key that was opened. The null-conditional skips keys that do not exist.
            foreach(Microsoft.Win32.RegistryKey key in new[] { ppt2007reg, ppt2010reg, ppt2013reg, ppt2016reg, ppt2018reg, ppt2019reg,
                ppt2007reg_64, ppt2010reg_64, ppt2013reg_64, ppt2016reg_64, ppt2018reg_64, ppt2019reg_64, wpp_cu_user })
                key?.Close();

            // Removes the trailing separator left by the last append.
            return sb.ToString().TrimEnd(new char[] { '|' });
        }

        /// <summary>
        /// The body is written only when jsonObj is non-null, and it must be written before the
        /// request overload calls GetResponse. Any exception, including connection failures
        /// rethrown by that overload, becomes a CallRet with BadRequest. Both reporters leave
        /// retryTimes at 0, so they make a single attempt.
        /// </summary>
        private static CallRet GetResponse(string url, string method, object jsonObj = null, int timeout = 100000, int retryTimes = 0, int sleepBeforeRetry = 0) {
            try {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = method;
                httpWebRequest.Timeout = timeout;
                httpWebRequest.ContentType = "application/json";
                if(jsonObj != null) {
                    using(var sw = new StreamWriter(httpWebRequest.GetRequestStream())) {
                        sw.Write(JsonConvert.SerializeObject(jsonObj));
                        sw.Flush();
                        sw.Close();
                    }
                }
                return GetResponse(httpWebRequest, retryTimes, sleepBeforeRetry);
            } catch(Exception e) {
                return new CallRet(HttpStatusCode.BadRequest, e);
            }
        }

        /// <summary>
        /// The epoch is converted to local time in the same way as the input, so the difference is
        /// the milliseconds between them. For example, a dt exactly one day after dt0 gives
        /// 86400000.
        /// </summary>
        private static long ConvertIntDatetime(DateTime dt) {
            DateTime dt0 = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (long)(dt - dt0).TotalMilliseconds;
        }

        /// <summary>
        /// Sends the prepared request and recurses on failure, using the same request object and
        /// one fewer retry each time.
        /// </summary>
        private static CallRet GetResponse(HttpWebRequest httpWebRequest, int retryTimes, int sleepBeforeRetry) {
            HttpWebResponse httpWebResponse = null;
            try {
                httpWebResponse = httpWebRequest.GetResponse() as HttpWebResponse;
            } catch(Exception e) {
                if(e is WebException) {
                    // Trust, send and connect failures are rethrown at once and never retried,
                    // whatever retryTimes is.
                    if((e as WebException).Status == WebExceptionStatus.TrustFailure ||
                        (e as WebException).Status == WebExceptionStatus.SendFailure ||
                        (e as WebException).Status == WebExceptionStatus.ConnectFailure) {
                        throw e;
                    }
                }
                // Once retries are exhausted, the status code is taken from the error response if
                // one exists, otherwise BadRequest is used. For example, a 503 returned as a
                // WebException with retryTimes 2 leads to three attempts and then CallRet(503, e).
                if(retryTimes <= 0) {
                    HttpStatusCode httpSCode = HttpStatusCode.BadRequest;
                    try {
                        if(e is WebException && (e as WebException).Response as HttpWebResponse != null) {
                            httpSCode = ((e as WebException).Response as HttpWebResponse).StatusCode;
                        }
                    } catch {
                    }
                    return new CallRet(httpSCode, e);
                }
                // The wait happens only when sleepBeforeRetry is positive. A value of 0 retries
                // immediately.
                if(sleepBeforeRetry > 0)
                    System.Threading.Thread.Sleep(sleepBeforeRetry);
                return GetResponse(httpWebRequest, retryTimes - 1, sleepBeforeRetry);
            }
            if(httpWebResponse != null) {
                HttpStatusCode httpCode = httpWebResponse.StatusCode;
                // These status codes trigger a retry only while retryTimes is above zero.
                // Otherwise the response body is returned as is.
                if(retryTimes > 0 && (httpCode == HttpStatusCode.RequestTimeout
                    || httpCode == HttpStatusCode.Forbidden
                    || httpCode == HttpStatusCode.InternalServerError
                    || httpCode == HttpStatusCode.NotFound
                    || httpCode == HttpStatusCode.ServiceUnavailable
                    || httpCode == HttpStatusCode.GatewayTimeout)) {
                    if(sleepBeforeRetry > 0)
                        System.Threading.Thread.Sleep(sleepBeforeRetry);
                    return GetResponse(httpWebRequest, retryTimes - 1, sleepBeforeRetry);
                }
                // Reads the whole body as text and returns it together with the status code. The
                // using blocks dispose the stream and the reader after reading.
                using(Stream stream = httpWebResponse.GetResponseStream()) {
                    using(StreamReader streamReader = new StreamReader(stream)) {
                        string resp = streamReader.ReadToEnd();
                        return new CallRet(httpCode, resp);
                    }
                }
            } else {
                // Reached when GetResponse returns something that is not an HttpWebResponse.
                return new CallRet(HttpStatusCode.BadRequest, "No response is got.");
            }
        }

        private static string GetIP() {
            using(WebClient wc = new WebClient()) {
                try {
                    wc.Credentials = CredentialCache.DefaultCredentials;
                    byte[] returnByte = wc.DownloadData(Config.IP_QUERY_URL);
                    string returnStr = System.Text.Encoding.UTF8.GetString(returnByte);
                    wc.Dispose();
                    return Regex.Match(returnStr, @"\d{2,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}").Value;
                } catch(Exception) {
                    // Any download or decoding error is reported as an empty address instead of
                    // being thrown.
                    return "";
                }
            }
        }
    }
}
