// Stand-in for the product's report server and for the IP-lookup service, which can't be had
// here. It listens on http://127.0.0.1:8765/ until stopped: each POST is printed as one line, its
// path and the JSON body as received, and answered 200 with a small JSON body; each GET is answered
// with the caller's own address as text.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ReportServer {
    public class Program {
        static void Main() {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8765/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:8765/");
            while(true) {
                HttpListenerContext context = listener.GetContext();
                string answer = context.Request.RemoteEndPoint.Address.ToString();
                if(context.Request.HttpMethod == "POST") {
                    using(var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        Console.WriteLine(context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    answer = "{\"code\":0}";
                    context.Response.ContentType = "application/json";
                }
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
