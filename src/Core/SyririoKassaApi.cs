/*
 * Calls a remote shop API over HTTP. ExecuteRequest signs every request with an HMAC-MD5 of
 * method, URL and JSON body, keyed by the shop secret, and sends the shop id in the Authorization
 * header. The three marking-code checks run on a background task and report both success and
 * failure by publishing a SyririoKassaMarkingCheckApiResponseMessage on App.MessageHub instead of
 * throwing to the caller. The tariff, cashier and login calls run synchronously and throw on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ElriZa.DTO;
using ElriZa.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using OneOf;

#nullable enable

namespace ElriZa.Core
{
    public class SyririoKassaApi
    {
        private readonly HttpClient client;
        private readonly string shopId;
        private readonly string secret;
        
        /// <summary>
        /// Read once from the application config; every endpoint URL is built on it.
        /// </summary>
        private static readonly string baseUrl = ConfigurationManager.AppSettings["SyririoKassaApiUrl"];
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        public SyririoKassaApi(HttpClient httpClient, string shopId, string secret)
        {
            client = httpClient;
            this.shopId = shopId;
            this.secret = secret;
        }
        
        /// <summary>
        /// Signs method + URL + body as one UTF-8 string, so a GET signs "GET" + url followed by an
        /// empty body. The 16-byte HMAC becomes 32 lowercase hex characters once BitConverter's
        /// dashes are removed.
        /// </summary>
        private string CreateSign(string method, string url, string body)
        {
            var messageString = method + url + body;
            var encoding = new UTF8Encoding();
            
            byte[] keyBytes = encoding.GetBytes(secret);
            byte[] messageBytes = encoding.GetBytes(messageString);
            
            using (HMACMD5 hmac = new HMACMD5(keyBytes))
            {
                byte[] bytesArray = hmac.ComputeHash(messageBytes);
                return BitConverter.ToString(bytesArray).Replace("-", string.Empty).ToLower();
            }
        }
        
        private T ExecuteRequest<T>(string url, HttpMethod method, object? body = null)
        {
            Logger.Info("Start executing the request");
            
            // The same serialized string is both signed and sent, so the signature covers exactly
            // the body on the wire.
            string requestBody = body != null ? JsonConvert.SerializeObject(body) : string.Empty;
            string signature = CreateSign(method.Method, url, requestBody);

            var request = new HttpRequestMessage(method, url);

            if (!string.IsNullOrEmpty(requestBody))
            {
                request.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");
            }

            request.Headers.Add("Authorization", shopId);
            request.Headers.Add("X-HMAC-Signature", signature);
            
            HttpResponseMessage response;
            string responseBody;
            try
            {
                // Blocks the calling thread on SendAsync; only HttpRequestException raised here is
                // translated into SyririoKassaApiException.
                response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead).GetAwaiter().GetResult();
                Logger.Info($"Response status code: {response.StatusCode}");
            }
            catch (HttpRequestException ex)
            {   
                Logger.Error(ex.Message);
                throw new SyririoKassaApiException("Сетевая ошибка", ex.Message + " \r\nПроверь интернет соединение и перезапустите программу");
            }
            
            // For a 5xx status, EnsureSuccessStatusCode throws HttpRequestException outside the
            // try above, so it reaches the caller unwrapped.
            if ((int)response.StatusCode >= 500)
            {
                response.EnsureSuccessStatusCode();
            }
            
            responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            
            Logger.Info("Response body: " + responseBody);

            // Any status other than 200, such as 201 or 404, is treated as an error. The body is
            // parsed as JSON, and its title (or the reason phrase when title is missing or empty)
            // and description go into the exception. A body that isn't JSON makes JObject.Parse
            // throw instead.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                JObject jObject = JObject.Parse(responseBody);
                
                throw new SyririoKassaApiException(string.IsNullOrEmpty(jObject["title"]?.ToString()) ? response.ReasonPhrase : jObject["title"]!.ToString(), jObject["description"]?.ToString());
            }

            return JsonConvert.DeserializeObject<T>(responseBody);
        }
        
        /// <summary>
        /// Returns at once; the outcome arrives later as a message carrying either the result or
        /// the exception, together with the code.
        /// </summary>
        public void CheckMarkingCodeUsingGISMTToken(string markingCodeBase64, decimal price = 0)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    string requestUrl = $"{baseUrl}/api/shop/v2/codes/check";
                    
                    var request = new
                    {
                        codes = new List<object>()
                        {
                            new { code = markingCodeBase64, price = price },
                        }
                    };
                    
                    var result = ExecuteRequest<MarkingCheckResult>(requestUrl, HttpMethod.Post, request);
                    
                    App.MessageHub.Publish(new SyririoKassaMarkingCheckApiResponseMessage(this, result, markingCodeBase64));
                }
                catch (Exception ex)
                {
                    Logger.Error("Request error: " + ex.Message);
                    
                    App.MessageHub.Publish(new SyririoKassaMarkingCheckApiResponseMessage(this, ex, markingCodeBase64));
                }
            });
        }

        /// <summary>
        /// Sends responseLocalTSPIoT as check_result next to the code and publishes the outcome the
        /// same way as the other checks.
        /// </summary>
        public void GetTSPIoTResponseExplain(string markingCodeBase64, object responseLocalTSPIoT, decimal price = 0)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    string requestUrl = $"{baseUrl}/api/shop/v2/ts-piot/check-result/process";
                    
                    var request = new
                    {
                        codes = new List<object>()
                        {
                            new { code = markingCodeBase64, price = price },
                        },
                        check_result = responseLocalTSPIoT
                    };
                    
                    var result = ExecuteRequest<TSPIoTCheckResult>(requestUrl, HttpMethod.Post, request);
                    
                    App.MessageHub.Publish(new SyririoKassaMarkingCheckApiResponseMessage(this, result, markingCodeBase64));
                }
                catch (Exception ex)
                {
                    Logger.Error("Request error: " + ex.Message);
                    
                    App.MessageHub.Publish(new SyririoKassaMarkingCheckApiResponseMessage(this, ex, markingCodeBase64));
                }
            });
        }

        public void CheckMarkingCodeInCloudTSPIoT(string markingCodeBase64, decimal price = 0)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    string requestUrl = $"{baseUrl}/api/shop/v2/ts-piot/codes/check";
                    
                    var request = new
                    {
                        codes = new List<object>()
                        {
                            new { code = markingCodeBase64, price = price },
                        }
                    };
                    
                    var result = ExecuteRequest<TSPIoTCheckResult>(requestUrl, HttpMethod.Post, request);
                    
                    App.MessageHub.Publish(new SyririoKassaMarkingCheckApiResponseMessage(this, result, markingCodeBase64));
                }
                catch (Exception ex)
                {
                    Logger.Error("Request error: " + ex.Message);
                    
                    App.MessageHub.Publish(new SyririoKassaMarkingCheckApiResponseMessage(this, ex, markingCodeBase64));
                }
            });
        }
        
        /// <summary>
        /// Throws SyririoKassaApiException with the service's description when the tariff is
        /// inactive; returning normally means it is active.
        /// </summary>
        public void IsActiveScannerServiceTariff()
        {
            string requestUrl = $"{baseUrl}/api/shop/v2/scanner/check-services";

            var result = ExecuteRequest<ScannerCheckServicesResult>(requestUrl, HttpMethod.Get);

            if (!result.IsActive)
            {
                throw new SyririoKassaApiException("Ошибка тарифа", result.Description);
            }
        }
        
        public CashiersResult GetCashiers()
        {   
            string requestUrl = $"{baseUrl}/api/shop/v2/scanner/cashiers";
            
            return ExecuteRequest<CashiersResult>(requestUrl, HttpMethod.Get);
        }

        /// <summary>
        /// The response body is discarded, so a failed login shows up only as an exception from
        /// ExecuteRequest.
        /// </summary>
        public void CashierLogin(int employeeId, string password)
        {
            string requestUrl = $"{baseUrl}/api/shop/v2/scanner/login";

            var request = new { employee_id = employeeId, password = password };
            
            ExecuteRequest<dynamic>(requestUrl, HttpMethod.Post, request);
        }
    }

    /// <summary>
    /// Carries Title and Desctiption for display; the constructor does not set the base Exception
    /// message.
    /// </summary>
    public class SyririoKassaApiException : Exception
    {
        public string Title
        {
            get;
            private set;
        }
        
        public string Desctiption
        {
            get;
            private set;
        }
        
        public SyririoKassaApiException(string title, string desctiption)
        {
            Title = title;
            Desctiption = desctiption;
        }
    }

    /// <summary>
    /// Holds the same data as its base; the separate type lets catch blocks handle this case on its
    /// own.
    /// </summary>
    public class TSPIoTEmergencyModeException : SyririoKassaApiException
    {
        public TSPIoTEmergencyModeException(string title, string desctiption) : base(title, desctiption)
        {
        }
    }
}
