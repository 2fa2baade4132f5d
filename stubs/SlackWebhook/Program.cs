// Stand-in for Slack's incoming-webhook server, which can't be had here. It listens on
// http://127.0.0.1:PORT/, answers each POST with 200 and prints each posted body on a line.
using System;
using System.IO;
using System.Net;

namespace SlackWebhook
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                if (context.Request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                        Console.WriteLine(reader.ReadToEnd());
                    Console.Out.Flush();
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
