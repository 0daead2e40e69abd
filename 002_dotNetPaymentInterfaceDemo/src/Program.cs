/*
 * Builds a parameter dictionary for each payment-gateway operation, signs it and posts it as JSON.
 * Each operation method fills its dictionary from the shared merchant and terminal constants, a
 * fresh trace number and the current local time. It then calls Md5Encryption and adds the result
 * as key_sign, and hands the same dictionary to HttpPost. The signature therefore covers every
 * field except key_sign, and that order of calls matters. Main runs the operations one after
 * another, and every response string is left unused.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace dotNetPaymentInterfaceDemo
{
    /// <summary>
    /// Holds only static members, and the constants below are read by every request builder and by
    /// the signer.
    /// </summary>
    class Program
    {
        //该示例程序为提供参考，应用参数均为测试参数，在生产环境中请用您自己的参数进行替换
        //请严格按文档中的《样例定制规定》、《字段规范》、《签名规则》进行配置，否则可能无法调通接口
        const string merchantno = "xxxxxxxxxxxxxxxxxxxxxx";//测试商户号
        const string terminal = "xxxxxxxx";//测试机具号
        /// <summary>
        /// The token is never sent as a field of its own and only enters the signed string in
        /// Md5Encryption as the trailing access_token pair.
        /// </summary>
        const string token = "xxxxxxxxxxxxxxxxxxxxxxxxxxxx";//测试令牌
        /// <summary>
        /// Each operation appends its own path, such as /pay/110/query, to this base address.
        /// </summary>
        const string url = "http://test.payment-gateway.example:8045/gateway";//测试域名

        /// <summary>
        /// The calls run in sequence with no checks between them, so a null result from a failed
        /// request does not stop the later calls.
        /// </summary>
        static void Main()
        {
            //示例：付款码支付 service_id=010 付款码需要现场获取
            barcodepay("xxxxxxxxxxxxxxxxxx");
            //示例：预下单 service_id=011
            prepay();
            //示例：JSAPI支付 service_id=012支付  open_id可在授权回调URL页面获取
            jspay();
            //示例：微信小程序支付 service_id=015
            minipay();
            //示例：订单查询  service_id=020
            //通过收款单号查询
            query("xxxxxxxxxxxxxxxxxxxxxxxxxx");
            //通过商户交易流水和流水时间查询
            query("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", "xxxxxxxxxxxxx");
            //示例：退款  service_id=030
            refund("1", "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
            //示例：扫码下单 service_id=016  支付方式由二维码种类决定
            qrpay();
        }

        /// <summary>
        /// 付款码支付
        /// </summary>
        /// <param name="auth_no">付款码</param>
        private static void barcodepay(string auth_no)
        {
            // The "N" Guid format gives 32 hex digits without hyphens, a new trace for every
            // request, and yyyyMMddHHmmss gives 14 digits of local time.
            Dictionary<string, string> param = new Dictionary<string, string>()
            {
                {"pay_ver", "110"},//定值
                {"pay_type", "000"},//支付方式 根据service_id和auth_no的组合决定
                {"service_id", "010"},//定值
                {"merchant_no", merchantno},
                {"terminal_id", terminal},
                {"terminal_trace", Guid.NewGuid().ToString("N")},//机具交易流水号
                {"terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss")},
                {"auth_no", auth_no},
                {"total_fee", "1"},
            };
            // key_sign is added only after signing, so it stays out of the signed string, and any
            // field added after this line is sent but not covered by the signature.
            param.Add("key_sign", Md5Encryption(param));
            // The response is discarded here, and it is null when the request fails with a
            // WebException.
            string resultJson = HttpPost(url + "/pay/110/barcodepay", param);
        }

        /// <summary>
        /// 预下单
        /// </summary>
        private static void prepay()
        {
            Dictionary<string, string> param = new Dictionary<string, string>()
            {
                {"pay_ver", "110"},//定值
                {"pay_type", "010"},//支付方式 根据service_id决定
                {"service_id", "011"},//定值
                {"merchant_no", merchantno},
                {"terminal_id", terminal},
                {"terminal_trace", Guid.NewGuid().ToString("N")},//机具交易流水号
                {"terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss")},
                {"total_fee", "1"},
            };
            param.Add("key_sign", Md5Encryption(param));
            string resultJson = HttpPost(url + "/pay/110/prepay", param);
        }

        /// <summary>
        /// JSAPI支付
        /// </summary>
        private static void jspay()
        {
            // open_id is signed and sent like any other entry in the dictionary.
            Dictionary<string, string> param = new Dictionary<string, string>()
            {
                {"pay_ver", "110"},//定值
                {"pay_type", "010"},//支付方式 根据service_id决定
                {"service_id", "012"},//定值
                {"merchant_no", merchantno},
                {"terminal_id", terminal},
                {"terminal_trace", Guid.NewGuid().ToString("N")},//机具交易流水号
                {"terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss")},
                {"total_fee", "1"},
                {"open_id", "xxxxxxxxxxxxxxxxx"},
            };
            param.Add("key_sign", Md5Encryption(param));
            string resultJson = HttpPost(url + "/pay/110/jspay", param);
        }

        /// <summary>
        /// 小程序支付
        /// </summary>
        private static void minipay()
        {
            Dictionary<string, string> param = new Dictionary<string, string>()
            {
                {"pay_ver", "110"},//定值
                {"pay_type", "010"},//支付方式 根据service_id决定
                {"service_id", "015"},//定值
                {"merchant_no", merchantno},
                {"terminal_id", terminal},
                {"terminal_trace", Guid.NewGuid().ToString("N")},//机具交易流水号
                {"terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss")},
                {"total_fee", "1"},
                {"open_id", "xxxxxxxxxxxxxxxxx"},
            };
            param.Add("key_sign", Md5Encryption(param));
            string resultJson = HttpPost(url + "/pay/110/minipay", param);
        }

        /// <summary>
        /// 二维码支付
        /// </summary>
        private static void qrpay()
        {
            Dictionary<string, string> param = new Dictionary<string, string>()
            {
                {"pay_ver", "110"},//定值
                {"pay_type", "000"},//支付方式 根据service_id决定
                {"service_id", "016"},//定值
                {"merchant_no", merchantno},
                {"terminal_id", terminal},
                {"terminal_trace", Guid.NewGuid().ToString("N")},//机具交易流水号
                {"terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss")},
                {"total_fee", "1"},
            };
            param.Add("key_sign", Md5Encryption(param));
            string resultJson = HttpPost(url + "/pay/110/qrpay", param);
        }

        /// <summary>
        /// 订单查询
        /// </summary>
        /// <param name="out_trade_no">收单返回的收款方订单号</param>
        private static void query(string out_trade_no)
        {
            // pay_trace and pay_time are empty strings rather than null, so Md5Encryption still
            // signs them as "pay_time=&pay_trace=&".
            Dictionary<string, string> param = new Dictionary<string, string>()
            {
                {"pay_ver", "110"},//定值
                {"pay_type", "000"},//支付方式 根据service_id决定
                {"service_id", "020"},//定值
                {"merchant_no", merchantno},
                {"terminal_id", terminal},
                {"terminal_trace", Guid.NewGuid().ToString("N")},//机具交易流水号
                {"terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss")},
                {"pay_trace", "" },
                {"pay_time", "" },
                {"out_trade_no", out_trade_no},
            };
            param.Add("key_sign", Md5Encryption(param));
            string resultJson = HttpPost(url + "/pay/110/query", param);
        }

        /// <summary>
        /// 订单查询
        /// </summary>
        /// <param name="pay_trace">商户流水号</param>
        /// <param name="pay_time">商户流水时间</param>
        private static void query(string pay_trace, string pay_time)
        {
            // Looks up the order by merchant trace and time and leaves out_trade_no empty, so both
            // overloads send the same set of keys.
            Dictionary<string, string> param = new Dictionary<string, string>()
            {
                {"pay_ver", "110"},//定值
                {"pay_type", "000"},//支付方式 根据service_id决定
                {"service_id", "020"},//定值
                {"merchant_no", merchantno},
                {"terminal_id", terminal},
                {"terminal_trace", Guid.NewGuid().ToString("N")},//机具交易流水号
                {"terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss")},
                {"pay_trace", pay_trace},
                {"pay_time", pay_time },
                {"out_trade_no", "" },
            };
            param.Add("key_sign", Md5Encryption(param));
            string resultJson = HttpPost(url + "/pay/110/query", param);
        }

        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="fee">退款金额</param>
        /// <param name="out_trade_no">退款订单的收单返回的收款方订单号</param>
        private static void refund(string fee, string out_trade_no)
        {
            // refund_fee is taken as a string and signed exactly as passed in.
            Dictionary<string, string> param = new Dictionary<string, string>()
            {
                {"pay_ver", "110"},//定值
                {"pay_type", "000"},//支付方式 根据service_id决定
                {"service_id", "030"},//定值
                {"merchant_no", merchantno},
                {"terminal_id", terminal},
                {"terminal_trace", Guid.NewGuid().ToString("N")},//机具交易流水号
                {"terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss")},
                {"refund_fee", fee },
                {"out_trade_no", out_trade_no },
            };
            param.Add("key_sign", Md5Encryption(param));
            string resultJson = HttpPost(url + "/pay/110/refund", param);
        }

        /// <summary>
        /// 签名
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public static string Md5Encryption(Dictionary<string, string> dic)
        {
            // Reassigning dic below only changes the local reference, so the caller's dictionary
            // is neither reordered nor changed by signing.
            StringBuilder sb = new StringBuilder();
            //按键名正序排列
            dic = dic.OrderBy(a => a.Key).ToDictionary(o => o.Key, p => p.Value);
            // For {"b":"2","a":"1"} the loop builds "a=1&b=2&", and the token pair is appended
            // after it.
            foreach (var item in dic)
            {
                // Only null values are skipped, and empty strings are kept with their key and
                // trailing ampersand.
                if (item.Value != null)
                {
                    sb.Append(item.Key + "=" + item.Value + "&");
                }
            }
            // The token pair always comes last and has no trailing ampersand.
            sb.Append("access_token=" + token);
            MD5 md5 = MD5.Create();
            // The hash is taken over the UTF-8 bytes of the joined string, so it depends on how
            // any non-ASCII values are encoded.
            byte[] result = md5.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            StringBuilder strbul = new StringBuilder();
            foreach (var t in result)
            {
                // "x2" writes each of the 16 hash bytes as two lowercase hex digits, giving 32
                // characters.
                strbul.Append(t.ToString("x2"));
            }
            // After uppercasing, the key_sign value is 32 characters drawn from 0-9 and A-F.
            return strbul.ToString().ToUpper();
        }

        /// <summary>
        /// Http请求
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="dic">参数</param>
        /// <returns></returns>
        private static string HttpPost(string url, Dictionary<string, string> dic)
        {
            try
            {
                string result = string.Empty;
                // Each call creates a new request, and the 8000 ms timeout applies to getting both
                // the request stream and the response.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.Timeout = 8000;
                req.ContentType = "application/json";//定值
                // The body is the whole dictionary serialized as a JSON object of string values,
                // with key_sign included.
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dic));
                // ContentLength is the byte count of the UTF-8 data, not the character count, and
                // it is set before the request stream is opened.
                req.ContentLength = data.Length;
                using (Stream reqStream = req.GetRequestStream())
                {
                    reqStream.Write(data, 0, data.Length);
                    reqStream.Close();
                }
                using HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                // resp is disposed when the try block ends, which is after the reader has consumed
                // the stream.
                Stream stream = resp.GetResponseStream();
                //获取响应内容
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    result = reader.ReadToEnd();
                }
                stream.Close();
                return result;
            }
            catch (WebException)
            {
                // GetResponse throws WebException for timeouts, connection failures and error
                // status codes, so all of those return null, while other exception types propagate
                // to the caller.
                return null;
            }
        }
    }
}
