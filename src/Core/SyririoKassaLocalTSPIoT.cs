/*
 * Client for a local TS PIoT service over HTTPS with JSON bodies, addressed by the host and port
 * given to the constructor. Check, sell and return each post to their own path under /api/v3
 * through ExecuteRequest, which waits for the response and maps its status code to a deserialized
 * result or an exception. Each public method runs that request on a task and waits for it, turning
 * any exception into a null result. The check also publishes the error as
 * SyririoKassaMarkingCheckApiResponseMessage.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ElriZa.DTO;
using ElriZa.Helpers;
using ElriZa.Messages;
using ElriZa.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElriZa.Core
{
    public class SyririoKassaLocalTSPIoT
    {
        #region private variable
        /// <summary>
        /// One HttpClient per instance, reused by all three operations.
        /// </summary>
        private readonly HttpClient client;
        private readonly string localTSPIoTIpAdress;
        private readonly int localTSPIoTPort;

        /// <summary>
        /// ИС, благодаря которой стала возможна подача данной заявки. Каждая ИС может быть сертифицирована и отлажена ответственными сотрудниками.
        /// </summary>
        private const string PMSRID = "YOUR_PMSR_APP_ID";

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        /// <summary>
        /// Builds the client and stores the address; no request is sent here.
        /// </summary>
        public SyririoKassaLocalTSPIoT(string localTSPIoTIpAdress = "127.0.0.1", int localTSPIoTPort = 51401)
        {
            #region Обход проверки SSL сертификата
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => true
            };
            #endregion

            this.client = new HttpClient(handler);
            this.localTSPIoTIpAdress = localTSPIoTIpAdress;
            this.localTSPIoTPort = localTSPIoTPort;
        }

        /// <summary>
        /// API Клиент
        /// </summary>
        private T ExecuteRequest<T>(string url, HttpMethod method, object body = null)
        {
            Logger.Info("Start executing the request");

            var message = "Ошибка обращения к локальному ТС ПИоТ";
            // Json.NET serializes the body. A null body gives an empty string, and the request is
            // then sent without content.
            string requestContent = body != null ? JsonConvert.SerializeObject(body) : string.Empty;

            var request = new HttpRequestMessage(method, url);
            if (!string.IsNullOrEmpty(requestContent))
            {
                request.Content = new StringContent(requestContent, Encoding.UTF8, "application/json");
            }

            // The call returns only after the body is buffered, and the calling thread blocks
            // meanwhile.
            var response = this.client.SendAsync(request, HttpCompletionOption.ResponseContentRead).GetAwaiter().GetResult();
            Logger.Info($"Response status code: {response.StatusCode}");

            var responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            Logger.Info("Response body: " + responseContent);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    // Only status 200 deserializes into T; invalid JSON makes Json.NET throw.
                    return JsonConvert.DeserializeObject<T>(responseContent);
                
                // настроен аварийный режим
                case HttpStatusCode.NonAuthoritativeInformation:
                {
                    // Status 203: the body's message field goes into TSPIoTEmergencyModeException,
                    // and a missing field gives null.
                    var jObject = JObject.Parse(responseContent);
                    throw new TSPIoTEmergencyModeException("Продажа товара разрешена без проверки, действуют ограничения аварийного режима", jObject["message"]?.ToString());
                }
                
                case HttpStatusCode.Forbidden:
                    // Status 403 uses a fixed description and ignores the body.
                    throw new SyririoKassaApiException(message, "Доступ к запрошенному ресурсу запрещён. Проверьте настройки локального ТС ПИОТ");

                default:
                {
                    if ((int)response.StatusCode >= 500)
                    {
                        // For 5xx codes EnsureSuccessStatusCode throws HttpRequestException, so
                        // callers receive that exception rather than the errorDescription text.
                        response.EnsureSuccessStatusCode();
                        var jObject = JObject.Parse(responseContent);
                        throw new SyririoKassaApiException(message, jObject["errorDescription"]?.ToString());
                    }

                    {
                        // Every other code, including 2xx codes other than 200 and 203, reads
                        // errorDescription from the body. For example, 404 with
                        // {"errorDescription":"x"} throws SyririoKassaApiException carrying x. A
                        // body that is not a JSON object makes JObject.Parse throw instead.
                        var jObject = JObject.Parse(responseContent);
                        throw new SyririoKassaApiException(message, jObject["errorDescription"]?.ToString());
                    }
                }
            }
        }


        /// <summary>
        /// Проверить код маркировки в локальном ТСПИОТ
        /// </summary>
        /// <returns>Результат проверки кода в локальном ТСПИОТе</returns>
        public TSPIoTCheckResult CheckMarkingCodeInLocalTSPIoT(string markingCodeBase64)
        {
            Logger.Info("Start checking marking code in the local TS PIot");

            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    var url = $"https://{localTSPIoTIpAdress}:{localTSPIoTPort}/api/v3/codes/check";
                    // Sends one code in markCodes, with app name, version, the app id constant and
                    // the program's SHA-256 hash as meta.
                    var body = new
                    {
                        markCodes = new List<object>
                        {
                            new
                            {
                                code = markingCodeBase64
                            }
                        },
                        meta = new
                        {
                            appName = Resources.AppName,
                            appVersion = AppVersion.GetVersion(),
                            appId = PMSRID,
                            appHash = AppVersion.GetSHA256Program()
                        }
                    };

                    return ExecuteRequest<TSPIoTCheckResult>(url, HttpMethod.Post, body);
                }
                catch(Exception ex)
                {
                    Logger.Error("Request error: " + ex.Message);
                    // Published from the task thread, before the null result reaches the caller.
                    App.MessageHub.Publish(new SyririoKassaMarkingCheckApiResponseMessage(this, ex, markingCodeBase64));
                    return null;
                }
            });
            // Result blocks the caller until the task finishes. The lambda catches every
            // exception, so Result returns null rather than throwing.
            return task.Result;
        }

        /// <summary>
        /// ТСПИОТ: продажа товара
        /// </summary>
        /// <returns>Результат продажи товара</returns>
        public TSPIoTSellOrReturnResult SellMakingCodeInLocalTSPIoT(string cis)
        {
            Logger.Info("Start sell marking code in the local TS PIot");

            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    var url = $"https://{localTSPIoTIpAdress}:{localTSPIoTPort}/api/v3/cis/sell";
                    // One-element cises list holding the given code.
                    var body = new
                    {
                        cises = new List<string> { cis }
                    };

                    return ExecuteRequest<TSPIoTSellOrReturnResult>(url, HttpMethod.Post, body);
                }
                catch(Exception ex)
                {
                    Logger.Error("Request error: " + ex.Message);
                    // Sale failures are only logged; unlike the check, nothing is published.
                    return null;
                }
            });

            return task.Result;
        }

        /// <summary>
        /// ТСПИОТ: возврат товара
        /// </summary>
        public TSPIoTSellOrReturnResult ReturnMakingCodeInLocalTSPIoT(string cis)
        {
            Logger.Info("Start return marking code in the local TS PIot");

            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    var url = $"https://{localTSPIoTIpAdress}:{localTSPIoTPort}/api/v3/cis/return";
                    var body = new
                    {
                        cises = new List<string> { cis }
                    };

                    return ExecuteRequest<TSPIoTSellOrReturnResult>(url, HttpMethod.Post, body);
                }
                catch(Exception ex)
                {
                    Logger.Error("Request error: " + ex.Message);
                    // Handled as in the sale: the failure is logged and null is returned.
                    return null;
                }
            });

            return task.Result;
        }
    }
}
