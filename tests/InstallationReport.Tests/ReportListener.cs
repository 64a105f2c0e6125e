/*
 * A test HTTP server on port 18765. A background loop takes each request, records each POST's path
 * with its parsed JSON body for the tests to check, and answers GETs with the caller's address,
 * until disposal closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace InstallationReport.Tests {
    /// <summary>
    /// Answers on the loopback port that the tests' App.config names: records each POST's path and
    /// JSON body, and answers each GET with the caller's own address.
    /// </summary>
    sealed class ReportListener : IDisposable {
        private readonly HttpListener listener = new HttpListener();
        public readonly List<KeyValuePair<string, JObject>> Posts = new List<KeyValuePair<string, JObject>>();

        public ReportListener() {
            listener.Prefixes.Add("http://127.0.0.1:18765/");
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve() {
            while(true) {
                HttpListenerContext context;
                try {
                    // Closing the listener in Dispose makes this await throw, and the catch ends
                    // the loop.
                    context = await listener.GetContextAsync();
                } catch {
                    return;
                }
                // A GET is answered with the caller's address, so an IP query made from this
                // machine gets back 127.0.0.1.
                string answer = context.Request.RemoteEndPoint.Address.ToString();
                if(context.Request.HttpMethod == "POST") {
                    using(var reader = new StreamReader(context.Request.InputStream))
                        lock(Posts) Posts.Add(new KeyValuePair<string, JObject>(context.Request.Url.AbsolutePath, JObject.Parse(reader.ReadToEnd())));
                    answer = "{}";
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() {
            listener.Close();
        }
    }
}
