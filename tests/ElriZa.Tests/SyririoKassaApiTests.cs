/*
 * Tests the cloud API client against Service, an in-memory handler that records each request with
 * its body and returns one fixed status and text. AssertSigned checks several things: that a
 * single request went to the configured address, that Authorization holds the shop id, and that
 * X-HMAC-Signature holds a lowercase hex HMAC-MD5 of method, URL and body. Error answers must
 * become SyririoKassaApiException with the answer's title and description. The three code checks
 * report through the hub as SyririoKassaMarkingCheckApiResponseMessage, so those tests start
 * Expect before the call and await the message afterwards.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElriZa.Core;
using ElriZa.DTO;
using ElriZa.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElriZa.Tests
{
    [Collection(AppCollection.Name)]
    public class SyririoKassaApiTests : AppTest
    {
        private const string ShopId = "shop-7";
        private const string Secret = "s3cret";
        private const string CodeBase64 = "MDEwNDYwMDQzOTkzMTI1NjIxNVFiYWchHTkzWmpxdw==";

        private static readonly string BaseUrl = ConfigurationManager.AppSettings["SyririoKassaApiUrl"];

        private readonly List<(HttpRequestMessage Request, string Body)> requests = new List<(HttpRequestMessage, string)>();

        /// <summary>
        /// The service: records each request and gives the one answer
        /// </summary>
        private sealed class Service(SyririoKassaApiTests test, HttpStatusCode status, string answer) : HttpMessageHandler
        {
            /// <summary>
            /// The body is read while the request is being sent and kept beside it. A request
            /// without content is recorded as an empty string, which is what the GET assertions
            /// expect.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                test.requests.Add((request, request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
                return new HttpResponseMessage(status) { Content = new StringContent(answer) };
            }
        }

        private SyririoKassaApi Api(HttpStatusCode status, string answer)
        {
            // Each call builds a fresh client and handler, but all of them record into this test's
            // requests list.
            return new SyririoKassaApi(new HttpClient(new Service(this, status, answer)), ShopId, Secret);
        }

        /// <summary>
        /// The key is the secret. For the cashier list, the message is "GET" + BaseUrl +
        /// "/api/shop/v2/scanner/cashiers" with an empty body. The 16-byte MD5 digest becomes 32
        /// lowercase hex characters.
        /// </summary>
        private static string Sign(string message)
        {
            return Convert.ToHexStringLower(HMACMD5.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(message)));
        }

        private void AssertSigned(string method, string path, string body)
        {
            // Assert.Single fails if the client sent no request or more than one.
            var (request, sent) = Assert.Single(requests);
            Assert.Equal(method, request.Method.Method);
            Assert.Equal(BaseUrl + path, request.RequestUri.AbsoluteUri);
            Assert.Equal(body, sent);
            Assert.Equal(ShopId, request.Headers.GetValues("Authorization").Single());
            // The parts are joined with no separators, so method, full URL and body must match the
            // sent request exactly for the digests to agree.
            Assert.Equal(Sign(method + BaseUrl + path + body), request.Headers.GetValues("X-HMAC-Signature").Single());
        }

        [Fact]
        public void Cashiers_AreAskedSignedAtTheConfiguredAddress()
        {
            var api = Api(HttpStatusCode.OK, "{\"cashiers\":[{\"id\":3,\"name\":\"Анна\"}]}");

            var cashier = Assert.Single(api.GetCashiers().Cashiers);

            AssertSigned("GET", "/api/shop/v2/scanner/cashiers", "");
            Assert.Equal((3, "Анна"), (cashier.Id, cashier.Name));
        }

        /// <summary>
        /// When the title is missing it falls back to "Unauthorized", the text of the 401 status.
        /// The description is taken from the answer in both cases.
        /// </summary>
        [Theory]
        [InlineData("{\"title\":\"Магазин не найден\",\"description\":\"Неверный идентификатор\"}", "Магазин не найден")]
        [InlineData("{\"description\":\"Неверный идентификатор\"}", "Unauthorized")]
        public void ErrorAnswer_IsApiExceptionWithItsText(string answer, string title)
        {
            var api = Api(HttpStatusCode.Unauthorized, answer);

            var error = Assert.Throws<SyririoKassaApiException>(() => api.GetCashiers());

            Assert.Equal(title, error.Title);
            Assert.Equal("Неверный идентификатор", error.Desctiption);
        }

        [Fact]
        public void CashierLogin_SendsTheIdAndPasswordAndRaisesARefusal()
        {
            Api(HttpStatusCode.OK, "{}").CashierLogin(3, "1111");

            // The exact compact JSON text of the login body is what gets signed, so any change in
            // its field names or spacing breaks this assertion.
            AssertSigned("POST", "/api/shop/v2/scanner/login", "{\"employee_id\":3,\"password\":\"1111\"}");
            var refused = Api(HttpStatusCode.Unauthorized, "{\"title\":\"Ошибка входа\",\"description\":\"Неверный пароль кассира\"}");
            var error = Assert.Throws<SyririoKassaApiException>(() => refused.CashierLogin(3, "0000"));
            Assert.Equal("Неверный пароль кассира", error.Desctiption);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Tariff_ThrowsOnlyWhenInactive(bool active)
        {
            var api = Api(HttpStatusCode.OK, $"{{\"is_active\":{(active ? "true" : "false")},\"description\":\"Тариф не оплачен\"}}");

            // Record.Exception takes the method as an action and returns what it throws, or null
            // if it throws nothing.
            var error = Record.Exception(api.IsActiveScannerServiceTariff);

            if (active)
            {
                Assert.Null(error);
            }
            else
            {
                Assert.Equal("Тариф не оплачен", Assert.IsType<SyririoKassaApiException>(error).Desctiption);
            }
        }

        [Fact]
        public async Task CodeCheck_PublishesTheResultRead()
        {
            var published = Expect<SyririoKassaMarkingCheckApiResponseMessage>();
            var api = Api(HttpStatusCode.OK, "{\"is_valid\":true,\"is_can_be_sold\":false,\"reason\":\"Продан\",\"req_id\":\"r-1\"}");

            // The result comes back through the hub, not as a return value. The price 12.5m is
            // written in the body as 12.5.
            api.CheckMarkingCodeUsingGISMTToken(CodeBase64, 12.5m);
            var message = await published;

            AssertSigned("POST", "/api/shop/v2/codes/check", $"{{\"codes\":[{{\"code\":\"{CodeBase64}\",\"price\":12.5}}]}}");
            Assert.True(message.IsSuccess);
            // These fields come from is_valid, is_can_be_sold, reason and req_id. An answer of not
            // sellable, with a reason, still counts as a successful check.
            Assert.Equal((CodeBase64, true, false, "Продан", "r-1"), (message.MarkingCodeBase64, message.IsValid, message.IsCanBeSold, message.Reason, message.ReqId));
        }

        [Fact]
        public async Task CloudTSPIoTCheck_PublishesTheResultReadFromTheTSPIoTPart()
        {
            var published = Expect<SyririoKassaMarkingCheckApiResponseMessage>();
            // Here the request id, timestamp and instance sit in the first codesResponse item
            // rather than at the top level.
            var api = Api(HttpStatusCode.OK, "{\"is_valid\":true,\"is_can_be_sold\":false,\"reason\":\"Продан\",\"codesResponse\":[{\"reqId\":\"r-2\",\"reqTimestamp\":17,\"inst\":\"i-1\"}]}");

            api.CheckMarkingCodeInCloudTSPIoT(CodeBase64, 12.5m);
            var message = await published;

            AssertSigned("POST", "/api/shop/v2/ts-piot/codes/check", $"{{\"codes\":[{{\"code\":\"{CodeBase64}\",\"price\":12.5}}]}}");
            // The cloud TS PIoT answer is expected in the result's T1 alternative, and
            // ReqTimestamp is read as a long.
            Assert.True(message.Result.IsT1);
            Assert.Equal((true, false, "Продан", "r-2", 17L, "i-1"), (message.IsValid, message.IsCanBeSold, message.Reason, message.ReqId, message.ReqTimestamp, message.Inst));
        }

        [Fact]
        public async Task TSPIoTCheckResult_IsSentForProcessingAndTheResultPublished()
        {
            var published = Expect<SyririoKassaMarkingCheckApiResponseMessage>();
            var tsPiotAnswer = JsonConvert.DeserializeObject<TSPIoTCheckResult>("{\"codesResponse\":[{\"code\":0,\"codes\":[{\"cis\":\"0104600439931256215Qbag!\",\"sold\":false}],\"reqId\":\"r-3\"}]}");
            var api = Api(HttpStatusCode.OK, "{\"is_valid\":true,\"is_can_be_sold\":true,\"codesResponse\":[{\"reqId\":\"r-3\"}]}");

            api.GetTSPIoTResponseExplain(CodeBase64, tsPiotAnswer, 12.5m);
            var message = await published;

            // The body is compared with itself because only its fields are fixed, not its exact
            // text; the signature still has to match it.
            AssertSigned("POST", "/api/shop/v2/ts-piot/check-result/process", requests[0].Body);
            var sent = JObject.Parse(requests[0].Body);
            // The code and price go under codes, and the local answer is forwarded under
            // check_result with its cis and reqId intact.
            Assert.Equal((CodeBase64, 12.5m), ((string)sent["codes"][0]["code"], (decimal)sent["codes"][0]["price"]));
            Assert.Equal(("0104600439931256215Qbag!", "r-3"), ((string)sent["check_result"]["codesResponse"][0]["codes"][0]["cis"], (string)sent["check_result"]["codesResponse"][0]["reqId"]));
            Assert.Equal((true, true, "r-3"), (message.IsValid, message.IsCanBeSold, message.ReqId));
        }

        [Fact]
        public async Task FailedCodeCheck_PublishesTheException()
        {
            var published = Expect<SyririoKassaMarkingCheckApiResponseMessage>();
            var api = Api(HttpStatusCode.BadRequest, "{\"title\":\"Некорректный запрос\",\"description\":\"Нет кода\"}");

            // Called without a price. A 400 answer is not thrown; it is published with IsSuccess
            // false, the code, and the exception as Error.
            api.CheckMarkingCodeUsingGISMTToken(CodeBase64);
            var message = await published;

            Assert.False(message.IsSuccess);
            Assert.Equal(CodeBase64, message.MarkingCodeBase64);
            Assert.Equal("Некорректный запрос", Assert.IsType<SyririoKassaApiException>(message.Error).Title);
        }
    }
}
