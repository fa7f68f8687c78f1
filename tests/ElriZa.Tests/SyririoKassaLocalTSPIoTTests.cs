/*
 * Tests the local TS PIoT client against a loopback HTTPS server that accepts one connection,
 * reads one whole request, answers with a fixed status and JSON body, and hands back what it
 * received. Each test builds a TsPiot, which starts listening and serving at once, then calls the
 * client through Client and inspects the request through Request. The refusal tests subscribe to
 * the message hub before calling, because the client returns null and publishes the error there.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using ElriZa.Core;
using ElriZa.Messages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElriZa.Tests
{
    [Collection(AppCollection.Name)]
    public class SyririoKassaLocalTSPIoTTests : AppTest
    {
        private const string CodeBase64 = "MDEwNDYwMDQzOTkzMTI1NjIxNVFiYWchHTkzWmpxdw==";
        private const string Cis = "0104600439931256215Qbag!";

        /// <summary>
        /// TS PIoT on 127.0.0.1: one HTTPS connection, answered with one canned response
        /// </summary>
        private sealed class TsPiot : IDisposable
        {
            private static readonly X509Certificate2 Certificate = X509CertificateLoader.LoadPkcs12(
                new CertificateRequest("CN=127.0.0.1", ECDsa.Create(), HashAlgorithmName.SHA256)
                    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1))
                    .Export(X509ContentType.Pfx), null);

            /// <summary>
            /// Port 0 lets the OS choose a free port, which Client reads back from LocalEndpoint
            /// once Start has run.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Task<string> request;

            public TsPiot(int status, string answer)
            {
                listener.Start();
                // Serve runs until its first await during this call, so the listener has to be
                // started before it.
                request = Serve(status, answer);
            }

            /// <summary>
            /// Each access builds a new client, so a test that makes several calls keeps one in a
            /// local.
            /// </summary>
            public SyririoKassaLocalTSPIoT Client => new SyririoKassaLocalTSPIoT("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);

            /// <summary>
            /// Request line and body of the request received
            /// </summary>
            public (string Line, JObject Body) Request
            {
                get
                {
                    // Waits at most 10 seconds for the served request and throws instead of
                    // hanging if none completes.
                    var text = request.WaitAsync(TimeSpan.FromSeconds(10)).Result;
                    // For "POST /x HTTP/1.1\r\nHost: a\r\n\r\n{}" the line is "POST /x HTTP/1.1"
                    // and the body parsed is "{}"; everything after the blank line must be one
                    // JSON object.
                    return (text[..text.IndexOf("\r\n")], JObject.Parse(text[(text.IndexOf("\r\n\r\n") + 4)..]));
                }
            }

            private async Task<string> Serve(int status, string answer)
            {
                using var tcp = await listener.AcceptTcpClientAsync();
                using var ssl = new SslStream(tcp.GetStream());
                await ssl.AuthenticateAsServerAsync(Certificate);

                var read = new MemoryStream();
                var buffer = new byte[4096];
                string text;
                int end;
                do
                {
                    read.Write(buffer, 0, await ssl.ReadAsync(buffer));
                    text = Encoding.UTF8.GetString(read.ToArray());
                    end = text.IndexOf("\r\n\r\n");
                }
                while (end < 0 || read.Length < end + 4 + ContentLength(text[..end]));

                var body = Encoding.UTF8.GetBytes(answer);
                // Content-Length and Connection: close tell the client where the body ends.
                await ssl.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Canned\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await ssl.WriteAsync(body);
                return text;
            }

            private static int ContentLength(string head)
            {
                foreach (var line in head.Split("\r\n"))
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Skips the 15 characters of "Content-Length:", and int.Parse accepts the
                        // space before the number, so "Content-Length: 42" gives 42; without the
                        // header the request has no body.
                        return int.Parse(line[15..]);
                    }
                }

                return 0;
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }

        [Fact]
        public void Check_ReturnsTheResultRead()
        {
            using var piot = new TsPiot(200, "{\"codesResponse\":[{\"reqId\":\"q-1\",\"reqTimestamp\":1700000000000,\"codes\":[]}]}");

            var result = piot.Client.CheckMarkingCodeInLocalTSPIoT(CodeBase64);

            var (line, body) = piot.Request;
            Assert.Equal("POST /api/v3/codes/check HTTP/1.1", line);
            Assert.Equal(CodeBase64, (string)body["markCodes"][0]["code"]);
            Assert.Equal("ElriZa", (string)body["meta"]["appName"]);
            Assert.Equal(("q-1", 1700000000000L), (result.CodesResponse[0].ReqId, result.CodesResponse[0].ReqTimestamp));
        }

        [Theory]
        [InlineData(203, "{\"message\":\"Аварийный режим\"}", typeof(TSPIoTEmergencyModeException), "Аварийный режим")]
        [InlineData(403, "{}", typeof(SyririoKassaApiException), "Доступ к запрошенному ресурсу запрещён. Проверьте настройки локального ТС ПИОТ")]
        public async Task RefusedCheck_PublishesWhy(int status, string answer, Type error, string description)
        {
            // Subscribed before the call so a message published during it is not missed.
            var published = Expect<SyririoKassaMarkingCheckApiResponseMessage>();
            using var piot = new TsPiot(status, answer);

            // A refused check returns null rather than throwing; the reason only reaches the hub.
            Assert.Null(piot.Client.CheckMarkingCodeInLocalTSPIoT(CodeBase64));

            var message = await published;
            Assert.Equal(CodeBase64, message.MarkingCodeBase64);
            Assert.IsType(error, message.Error);
            Assert.Equal(description, ((SyririoKassaApiException)message.Error).Desctiption);
        }

        [Theory]
        [InlineData("sell")]
        [InlineData("return")]
        public void SellAndReturn_PostTheCis(string operation)
        {
            using var piot = new TsPiot(200, "{\"results\":[{\"success\":true}]}");
            var client = piot.Client;

            var result = operation == "sell" ? client.SellMakingCodeInLocalTSPIoT(Cis) : client.ReturnMakingCodeInLocalTSPIoT(Cis);

            var (line, body) = piot.Request;
            Assert.Equal($"POST /api/v3/cis/{operation} HTTP/1.1", line);
            Assert.Equal(new JArray(Cis), body["cises"]);
            Assert.True(Assert.Single(result.Results).Success);
        }
    }
}
