// Stand-in for the payment gateway: the demos' real gateway can't be reached from here. It checks each
// request's key_sign against the merchant's access token in merchants.json and never reports a payment.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Gateway
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8045;
            Start(port, (path, fields, verdict) => Console.WriteLine(
                $"{path} service_id={fields.GetValueOrDefault("service_id")} merchant_no={fields.GetValueOrDefault("merchant_no")} {verdict}"));
            Console.WriteLine($"stand-in gateway listening on port {port}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on the port for any host name, since the demos reach it as a proxy, and hands each
        /// request's path, fields and verdict to seen.
        /// </summary>
        public static HttpListener Start(int port, Action<string, Dictionary<string, string>, string> seen)
        {
            var tokens = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "merchants.json")));
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{port}/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context;
                        try
                        {
                            context = listener.GetContext();
                        }
                        catch (HttpListenerException)
                        {
                            // Stop closes the listener under a waiting GetContext before IsListening turns false.
                            return;
                        }
                        Answer(context, tokens, seen);
                    }
                }
                catch when (!listener.IsListening)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, Dictionary<string, string> tokens,
            Action<string, Dictionary<string, string>, string> seen)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var fields = JsonConvert.DeserializeObject<Dictionary<string, string>>(body);
            string verdict;
            if (!tokens.TryGetValue(fields.GetValueOrDefault("merchant_no") ?? "", out string token))
            {
                verdict = "unknown merchant";
            }
            else
            {
                // The demos' signing rule: every field but key_sign, sorted by key, as key=value&, then the token.
                var text = new StringBuilder();
                foreach (var field in fields.Where(f => f.Key != "key_sign").OrderBy(f => f.Key))
                {
                    text.Append(field.Key + "=" + field.Value + "&");
                }
                text.Append("access_token=" + token);
                string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text.ToString())));
                verdict = sign == fields.GetValueOrDefault("key_sign") ? "sign ok" : "sign error";
            }
            seen(context.Request.Url.AbsolutePath, fields, verdict);
            var reply = verdict == "sign ok"
                ? new { return_code = "01", return_msg = "sign ok; the stand-in makes no payment" }
                : new { return_code = "02", return_msg = verdict };
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
