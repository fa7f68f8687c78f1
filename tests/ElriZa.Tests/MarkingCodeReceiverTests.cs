/*
 * Runs the receiver's HTTP endpoint on a free loopback port and calls it with HttpClient. Each
 * posted code goes on through the hub as ComDeviceRecievedMessage. A subscription made in the
 * constructor records that code and answers with SyririoKassaMarkingCodeReceiverResponseMessage,
 * built from answerResult and answerError. xUnit builds a new instance per test, so each test gets
 * its own port, receiver and client, all ended in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ElriZa.Core;
using ElriZa.Messages;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElriZa.Tests
{
    [Collection(AppCollection.Name)]
    public class MarkingCodeReceiverTests : AppTest, IDisposable
    {
        /// <summary>
        /// Contains a GS character. CodeBase64 must stay its Base64 form, because the tests post
        /// CodeBase64 and expect exactly this text on the hub.
        /// </summary>
        private const string Code = "0104600439931256215Qbag!\u001d93Zjqw";
        private const string CodeBase64 = "MDEwNDYwMDQzOTkzMTI1NjIxNVFiYWchHTkzWmpxdw==";

        private readonly MarkingCodeReceiver receiver;
        private readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private readonly List<string> received = new List<string>();
        private readonly string address;
        private string answerResult;
        private string answerError;
        /// <summary>
        /// Once set, the answer comes from a task of the check, as the service's checks answer, when it completes
        /// </summary>
        private TaskCompletionSource answerLater;

        public MarkingCodeReceiverTests()
        {
            // Listening on port 0 lets the system pick a free port. The listener is stopped right
            // after, so the receiver can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            address = $"http://127.0.0.1:{port}";

            // answers as MainViewModel does once the code is checked
            App.MessageHub.Subscribe<ComDeviceRecievedMessage>(message =>
            {
                received.Add(message.Recieved);
                var answer = new SyririoKassaMarkingCodeReceiverResponseMessage(this, answerResult, answerError);
                // Without answerLater, the answer is published during delivery of the received
                // message. With answerLater, a pool task holds the answer until the test completes
                // it, which keeps the check open.
                if (answerLater == null)
                {
                    App.MessageHub.Publish(answer);
                }
                else
                {
                    Task.Run(async () => { await answerLater.Task; App.MessageHub.Publish(answer); });
                }
            });

            receiver = new MarkingCodeReceiver(port);
            receiver.SubscribeToHub();
            receiver.Start();
        }

        public void Dispose()
        {
            receiver.Stop();
            client.Dispose();
        }

        /// <summary>
        /// A null body sends no content, as the GET case needs. The reply is parsed as JSON
        /// whatever its status, so every reply, errors included, must be a JSON object.
        /// </summary>
        private async Task<(HttpStatusCode Status, JObject Body)> Send(string method, string path, string body)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), address + path);
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            using var response = await client.SendAsync(request);
            return (response.StatusCode, JObject.Parse(await response.Content.ReadAsStringAsync()));
        }

        /// <summary>
        /// An answer that is already Base64 comes back unchanged, while the raw Code comes back as
        /// CodeBase64. In both cases the hub must have seen the decoded Code exactly once.
        /// </summary>
        [Theory]
        [InlineData("eyJjb2RlIjoiMDEwNDYwIn0=", "eyJjb2RlIjoiMDEwNDYwIn0=")]
        [InlineData(Code, CodeBase64)]
        public async Task CheckedCode_ComesBackBase64(string answer, string code)
        {
            answerResult = answer;

            var (status, body) = await Send("POST", "/check/code", $"{{\"code\":\"{CodeBase64}\"}}");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(code, (string)body["code"]);
            Assert.Equal(new[] { Code }, received);
        }

        [Fact]
        public async Task AnswerWithError_Is400WithIt()
        {
            // Only an error is set, so the answer carries a null result and the reply must be 400
            // with that error as its description.
            answerError = "Товар заблокирован: продан";

            var (status, body) = await Send("POST", "/check/code", $"{{\"code\":\"{CodeBase64}\"}}");

            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(answerError, (string)body["description"]);
        }

        [Fact]
        public async Task WhileACheckRuns_AnotherRequestIsBusyAndAnotherAnswerIsNotItsOwn()
        {
            answerResult = "eyJjb2RlIjoiMDEwNDYwIn0=";
            answerLater = new TaskCompletionSource();
            var handedOn = Expect<ComDeviceRecievedMessage>();
            var pending = Send("POST", "/check/code", $"{{\"code\":\"{CodeBase64}\"}}");
            // Waiting for the code to reach the hub makes sure the first check is underway before
            // the second request is sent.
            await handedOn;

            var (status, _) = await Send("POST", "/check/code", $"{{\"code\":\"{CodeBase64}\"}}");
            // an answer from outside this request's check: a scan's, or a timed-out request's
            App.MessageHub.Publish(new SyririoKassaMarkingCodeReceiverResponseMessage(this, "c3RhbGU=", null));
            // The held answer is released only after the stray one was published, so the first
            // request must pick its own answer out of two.
            answerLater.SetResult();

            Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
            Assert.Equal((HttpStatusCode.OK, answerResult), ((await pending).Status, (string)(await pending).Body["code"]));
        }

        /// <summary>
        /// An empty body gives 400. Cut-off JSON, a body without code, and a code containing '*',
        /// which Base64 does not use, give 422. A wrong method or path gives 404. Every refusal
        /// must carry a description and leave received empty.
        /// </summary>
        [Theory]
        [InlineData("POST", "/check/code", "", 400)]
        [InlineData("POST", "/check/code", "{\"code\":", 422)]
        [InlineData("POST", "/check/code", "{\"barcode\":\"MDEw\"}", 422)]
        [InlineData("POST", "/check/code", "{\"code\":\"01046*\"}", 422)]
        [InlineData("GET", "/check/code", null, 404)]
        [InlineData("POST", "/check/codes", "{\"code\":\"MDEw\"}", 404)]
        public async Task BadRequest_IsRefusedUnchecked(string method, string path, string body, int expected)
        {
            var (status, answer) = await Send(method, path, body);

            Assert.Equal(expected, (int)status);
            Assert.NotNull(answer["description"]);
            Assert.Empty(received);
        }
    }
}
