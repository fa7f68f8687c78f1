using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElriZa.DTO
{
    /// <summary>
    /// Ответ ТС ПИоТ на проверку кода маркировки. Поля is_valid, is_can_be_sold и reason добавляет
    /// облачный сервис; все прочие поля ответа сохраняются, чтобы передать его сервису целиком.
    /// </summary>
    public class TSPIoTCheckResult
    {
        [JsonProperty("is_valid")]
        public bool IsValid { get; set; }

        [JsonProperty("is_can_be_sold")]
        public bool IsCanBeSold { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("codesResponse")]
        public List<TSPIoTCodesResponse> CodesResponse { get; set; } = new List<TSPIoTCodesResponse>();

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    /// <summary>
    /// Результат проверки в ответе ТС ПИоТ
    /// </summary>
    public class TSPIoTCodesResponse
    {
        [JsonProperty("reqId")]
        public string ReqId { get; set; }

        [JsonProperty("reqTimestamp")]
        public long? ReqTimestamp { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("inst")]
        public string Inst { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }
}
