/*
 * Builds signed JSON requests for a payment gateway's pay, query and refund calls and posts them
 * over HTTP. Each public method fills a dictionary of string fields and asks Md5Encryption for a
 * signature over those fields plus the shared token. It adds that signature as key_sign and hands
 * the dictionary to HttpPost, which serializes it and sends it to the base address joined with the
 * call's path. The signature must be added after every other field, because it is computed from
 * whatever the dictionary holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.VisualBasic;
using Newtonsoft.Json;

namespace VisualVasicPayMentInterfaceDemo
{
    internal static class Module1
    {
        /// <summary>
        /// Merchant and terminal identifiers are sent as plain fields in every request.
        /// </summary>
        private const string merchantno = "xxxxxxxxxxxxxxxxxxxxx";
        private const string terminal = "xxxxxxxxx";
        /// <summary>
        /// The token never travels as a field of its own; it only enters the signature string built
        /// by Md5Encryption.
        /// </summary>
        private const string token = "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx";

        /// <summary>
        /// Base address that each call extends with its own path under /pay/110.
        /// </summary>
        private static string url = "http://test.lcsw.cn:8045/lcsw";

        [STAThread]
        public static void Main()
        {
            // Runs each call once in turn; each builds its own trace and timestamp, so the order
            // does not change what any one request contains.
            barcodepay("xxxxxxxxxxxxxxxxxx");
            prepay();
            jspay();
            minipay();
            query("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
            query("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", "xxxxxxxxxxxxxxxxxxxx");
            refund("1", "xxxxxxxxxxxxxxxxxxxxxxxx");
            qrpay();
        }

        public static void barcodepay(string auth_no)
        {
            // terminal_trace is a fresh Guid in "N" format (32 hex digits, no hyphens), so no two
            // requests share a trace. terminal_time is local time written as 14 digits, from year
            // down to second.
            var dictionary = new Dictionary<string, string>
            {
                { "pay_ver", "110" },
                { "pay_type", "000" },
                { "service_id", "010" },
                { "merchant_no", merchantno },
                { "terminal_id", terminal },
                { "terminal_trace", Guid.NewGuid().ToString("N") },
                { "terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "auth_no", auth_no },
                { "total_fee", "1" }
            };
            // key_sign is computed before it is added, so it is not part of its own signature;
            // adding it earlier would change the hash.
            dictionary.Add("key_sign", Md5Encryption(ref dictionary));
            string result = HttpPost(url + "/pay/110/barcodepay", ref dictionary);
        }

        public static void prepay()
        {
            var dictionary = new Dictionary<string, string>
            {
                { "pay_ver", "110" },
                { "pay_type", "010" },
                { "service_id", "011" },
                { "merchant_no", merchantno },
                { "terminal_id", terminal },
                { "terminal_trace", Guid.NewGuid().ToString("N") },
                { "terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "total_fee", "1" }
            };
            dictionary.Add("key_sign", Md5Encryption(ref dictionary));
            string result = HttpPost(url + "/pay/110/prepay", ref dictionary);
        }

        public static void jspay()
        {
            var dictionary = new Dictionary<string, string>
            {
                { "pay_ver", "110" },
                { "pay_type", "010" },
                { "service_id", "012" },
                { "merchant_no", merchantno },
                { "terminal_id", terminal },
                { "terminal_trace", Guid.NewGuid().ToString("N") },
                { "terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "total_fee", "1" },
                { "open_id", "xxxxxxxxxxxxxxxxxxxxxx" }
            };
            dictionary.Add("key_sign", Md5Encryption(ref dictionary));
            string result = HttpPost(url + "/pay/110/jspay", ref dictionary);
        }

        public static void minipay()
        {
            var dictionary = new Dictionary<string, string>
            {
                { "pay_ver", "110" },
                { "pay_type", "010" },
                { "service_id", "015" },
                { "merchant_no", merchantno },
                { "terminal_id", terminal },
                { "terminal_trace", Guid.NewGuid().ToString("N") },
                { "terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "total_fee", "1" },
                { "open_id", "xxxxxxxxxxxxxxxxxxxxxx" }
            };
            dictionary.Add("key_sign", Md5Encryption(ref dictionary));
            string result = HttpPost(url + "/pay/110/minipay", ref dictionary);
        }

        public static void qrpay()
        {
            var dictionary = new Dictionary<string, string>
            {
                { "pay_ver", "110" },
                { "pay_type", "000" },
                { "service_id", "016" },
                { "merchant_no", merchantno },
                { "terminal_id", terminal },
                { "terminal_trace", Guid.NewGuid().ToString("N") },
                { "terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "total_fee", "1" }
            };
            dictionary.Add("key_sign", Md5Encryption(ref dictionary));
            string result = HttpPost(url + "/pay/110/qrpay", ref dictionary);
        }

        /// <summary>
        /// Looks up an order by out_trade_no and sends the other identifier fields as empty
        /// strings. Those still enter the signature as "pay_time=&amp;" and "pay_trace=&amp;".
        /// </summary>
        public static void query(string out_trade_no)
        {
            var dictionary = new Dictionary<string, string>
            {
                { "pay_ver", "110" },
                { "pay_type", "000" },
                { "service_id", "020" },
                { "merchant_no", merchantno },
                { "terminal_id", terminal },
                { "terminal_trace", Guid.NewGuid().ToString("N") },
                { "terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "pay_trace", "" },
                { "pay_time", "" },
                { "out_trade_no", out_trade_no }
            };
            dictionary.Add("key_sign", Md5Encryption(ref dictionary));
            string result = HttpPost(url + "/pay/110/query", ref dictionary);
        }

        /// <summary>
        /// Looks up an order by pay_trace and pay_time instead and sends out_trade_no as an empty
        /// string, so both overloads post the same set of keys.
        /// </summary>
        public static void query(string pay_trace, string pay_time)
        {
            var dictionary = new Dictionary<string, string>
            {
                { "pay_ver", "110" },
                { "pay_type", "000" },
                { "service_id", "020" },
                { "merchant_no", merchantno },
                { "terminal_id", terminal },
                { "terminal_trace", Guid.NewGuid().ToString("N") },
                { "terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "pay_trace", pay_trace },
                { "pay_time", pay_time },
                { "out_trade_no", "" }
            };
            dictionary.Add("key_sign", Md5Encryption(ref dictionary));
            string result = HttpPost(url + "/pay/110/query", ref dictionary);
        }

        /// <summary>
        /// The fee string is passed through unchanged as refund_fee, with no parsing or range
        /// check.
        /// </summary>
        public static void refund(string fee, string out_trade_no)
        {
            var dictionary = new Dictionary<string, string>
            {
                { "pay_ver", "110" },
                { "pay_type", "000" },
                { "service_id", "030" },
                { "merchant_no", merchantno },
                { "terminal_id", terminal },
                { "terminal_trace", Guid.NewGuid().ToString("N") },
                { "terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "refund_fee", fee },
                { "out_trade_no", out_trade_no }
            };
            dictionary.Add("key_sign", Md5Encryption(ref dictionary));
            string result = HttpPost(url + "/pay/110/refund", ref dictionary);
        }

private static string Md5Encryption(ref Dictionary<string, string> dic)
{
    var sb = new StringBuilder();
    // Fields are sorted by key with the default string comparer, so the signature does not depend
    // on insertion order. For example, auth_no and pay_ver give "auth_no=..&pay_ver=..&" before
    // the token.
    var list = dic.OrderBy(f => f.Key).ToList();

    for (int i = 0; i < list.Count; i++)
    {
        if (!Information.IsDBNull(list[i].Value))
        {
            sb.Append(list[i].Key + "=" + list[i].Value + "&");
        }
    }

    // The token always comes last with no trailing "&", which ends the string that the loop leaves
    // open.
    sb.Append("access_token=" + token);

    var md5 = MD5.Create();
    // The hash is taken over the UTF-8 bytes of the string, so values with non-ASCII characters
    // hash as their multi-byte encodings.
    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));

    var sb2 = new StringBuilder();
    // Each of the 16 hash bytes becomes two lowercase hex digits, giving 32 characters; the byte
    // 0xAB becomes "ab" and then "AB" after ToUpper below.
    for (int i = 0; i < hash.Count(); i++)
    {
        sb2.Append(hash[i].ToString("x2"));
    }

    return sb2.ToString().ToUpper();
}

private static string HttpPost(string postUrl, ref Dictionary<string, string> dictionary)
{
    string result;
    try
    {
        var httpWebRequest = (HttpWebRequest)WebRequest.Create(postUrl);
        httpWebRequest.Method = "POST";
        // The 8000 ms timeout covers getting the request stream and the response; exceeding it
        // throws and lands in the catch.
        httpWebRequest.Timeout = 8000;
        httpWebRequest.ContentType = "application/json";
        // The whole dictionary, key_sign included, is serialized as one flat JSON object whose
        // string values keep the dictionary's keys.
        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dictionary));
        // The length is the byte count of the UTF-8 body rather than its character count, so
        // multi-byte characters are counted correctly.
        httpWebRequest.ContentLength = bytes.LongLength;
        using var requestStream = httpWebRequest.GetRequestStream();
        requestStream.Write(bytes, 0, bytes.Length);
        requestStream.Close();
        // GetResponse throws on a failing status code as well as on network errors, so either case
        // reaches the catch below.
        using var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
        var responseStream = httpWebResponse.GetResponseStream();
        using var streamReader = new StreamReader(responseStream, Encoding.UTF8);
        // The reply is read whole as UTF-8 text and returned without being parsed.
        result = streamReader.ReadToEnd();
        httpWebResponse.Close();
        streamReader.Close();
        responseStream.Close();
    }
    catch (Exception)
    {
        // Any failure, whether in connecting, timing out or getting an error status from
        // GetResponse, is turned into null, which no reply can be, so callers can tell a failure
        // from an empty reply.
        result = null;
    }
    return result;
}
    }
}
