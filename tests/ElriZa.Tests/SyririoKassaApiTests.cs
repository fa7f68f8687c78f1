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
using ElriZa.Messages;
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
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                test.requests.Add((request, request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
                return new HttpResponseMessage(status) { Content = new StringContent(answer) };
            }
        }

        private SyririoKassaApi Api(HttpStatusCode status, string answer)
        {
            return new SyririoKassaApi(new HttpClient(new Service(this, status, answer)), ShopId, Secret);
        }

        private static string Sign(string message)
        {
            return Convert.ToHexStringLower(HMACMD5.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(message)));
        }

        private void AssertSigned(string method, string path, string body)
        {
            var (request, sent) = Assert.Single(requests);
            Assert.Equal(method, request.Method.Method);
            Assert.Equal(BaseUrl + path, request.RequestUri.AbsoluteUri);
            Assert.Equal(body, sent);
            Assert.Equal(ShopId, request.Headers.GetValues("Authorization").Single());
            Assert.Equal(Sign(method + BaseUrl + path + body), request.Headers.GetValues("X-HMAC-Signature").Single());
        }

        [Fact]
        public void Cashiers_AreAskedSignedAtTheConfiguredAddress()
        {
            Assert.StartsWith("https://", BaseUrl);
            var api = Api(HttpStatusCode.OK, "{\"cashiers\":[{\"id\":3,\"name\":\"Анна\"}]}");

            var cashier = Assert.Single(api.GetCashiers().Cashiers);

            AssertSigned("GET", "/api/shop/v2/scanner/cashiers", "");
            Assert.Equal((3, "Анна"), (cashier.Id, cashier.Name));
        }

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

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Tariff_ThrowsOnlyWhenInactive(bool active)
        {
            var api = Api(HttpStatusCode.OK, $"{{\"is_active\":{(active ? "true" : "false")},\"description\":\"Тариф не оплачен\"}}");

            var error = Record.Exception(api.IsActiveScannerServiceTariff);

            AssertSigned("GET", "/api/shop/v2/scanner/check-services", "");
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

            api.CheckMarkingCodeUsingGISMTToken(CodeBase64, 12.5m);
            var message = await published;

            AssertSigned("POST", "/api/shop/v2/codes/check", $"{{\"codes\":[{{\"code\":\"{CodeBase64}\",\"price\":12.5}}]}}");
            Assert.True(message.IsSuccess);
            Assert.Equal((CodeBase64, true, false, "Продан", "r-1"), (message.MarkingCodeBase64, message.IsValid, message.IsCanBeSold, message.Reason, message.ReqId));
        }

        [Fact]
        public async Task FailedCodeCheck_PublishesTheException()
        {
            var published = Expect<SyririoKassaMarkingCheckApiResponseMessage>();
            var api = Api(HttpStatusCode.BadRequest, "{\"title\":\"Некорректный запрос\",\"description\":\"Нет кода\"}");

            api.CheckMarkingCodeUsingGISMTToken(CodeBase64);
            var message = await published;

            Assert.False(message.IsSuccess);
            Assert.Equal(CodeBase64, message.MarkingCodeBase64);
            Assert.Equal("Некорректный запрос", Assert.IsType<SyririoKassaApiException>(message.Error).Title);
        }
    }
}
