using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaymentInterfaceDemo.Tests
{
    public class DemoTests
    {
        private static int FreePort()
        {
            // Port 0 lets the OS choose an unused port; stopping the probe frees it for the
            // gateway to bind.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Runs the program's Main as the program runs it, its requests sent through a proxy on the port.
        private static void RunMain(string program, int proxyPort)
        {
            // DefaultWebProxy is static, so it redirects every later WebRequest in the process.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + proxyPort);
            Assembly.Load(program).EntryPoint.Invoke(null, null);
        }

        [Theory]
        [InlineData("VisualVasicPayMentInterfaceDemo")]
        [InlineData("dotNetPaymentInterfaceDemo")]
        public void MainPostsTheEightJobsSigned(string program)
        {
            var posts = new List<(string Path, Dictionary<string, string> Fields, string Verdict)>();
            int port = FreePort();
            var gateway = Gateway.Program.Start(port, (path, fields, verdict) => posts.Add((path, fields, verdict)));
            try
            {
                // The gateway calls the callback before it replies, so each post is recorded
                // before the demo's request returns.
                RunMain(program, port);
            }
            finally
            {
                // Stopping in finally releases the port even if Main throws.
                gateway.Stop();
            }

            // Each entry gives the path suffix, the service_id and the fields that must be
            // non-empty; query appears twice, once with out_trade_no and once with pay_trace and
            // pay_time.
            var expected = new[]
            {
                ("barcodepay", "010", new[] { "auth_no" }),
                ("prepay", "011", new string[0]),
                ("jspay", "012", new[] { "open_id" }),
                ("minipay", "015", new[] { "open_id" }),
                ("query", "020", new[] { "out_trade_no" }),
                ("query", "020", new[] { "pay_trace", "pay_time" }),
                ("refund", "030", new[] { "refund_fee", "out_trade_no" }),
                ("qrpay", "016", new string[0]),
            };
            Assert.Equal(expected.Length, posts.Count);
            for (int i = 0; i < expected.Length; i++)
            {
                var (job, serviceId, set) = expected[i];
                Assert.EndsWith("/pay/110/" + job, posts[i].Path);
                Assert.Equal(serviceId, posts[i].Fields["service_id"]);
                foreach (string field in set)
                {
                    Assert.NotEmpty(posts[i].Fields[field]);
                }
                Assert.Equal("sign ok", posts[i].Verdict);
            }
        }

        [Fact]
        public void SignatureIsMd5OfSortedFieldsAndToken()
        {
            // The empty auth_no is still signed, as "auth_no=".
            var fields = new Dictionary<string, string> { { "pay_ver", "110" }, { "auth_no", "" }, { "merchant_no", "m1" } };
            // md5sum of "auth_no=&merchant_no=m1&pay_ver=110&access_token=" followed by Program's token
            Assert.Equal("430C731AE893D631BDF64F0196FED491", dotNetPaymentInterfaceDemo.Program.Md5Encryption(fields));
        }

        [Theory]
        [InlineData("VisualVasicPayMentInterfaceDemo")]
        [InlineData("dotNetPaymentInterfaceDemo")]
        public void MainRunsToItsEndWhenTheGatewayIsUnreachable(string program)
        {
            // No gateway is started here, so the test passes only if Main returns without
            // throwing.
            RunMain(program, FreePort());
        }
    }
}
