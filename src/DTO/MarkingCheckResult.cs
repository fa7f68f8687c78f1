/*
 * Holds the cloud service's answer to a marking-code check, mapped by Newtonsoft.Json through the
 * JsonProperty names. Absent booleans stay false, and an absent or null req_timestamp stays null
 * because ReqTimestamp is nullable.
 */
using Newtonsoft.Json;

namespace ElriZa.DTO
{
    /// <summary>
    /// Ответ облачного сервиса на проверку кода маркировки (codes/check)
    /// </summary>
    public class MarkingCheckResult
    {
        [JsonProperty("is_valid")]
        public bool IsValid { get; set; }

        [JsonProperty("is_can_be_sold")]
        public bool IsCanBeSold { get; set; }

        [JsonProperty("reason")]
        public string Reason { get; set; }

        [JsonProperty("req_id")]
        public string ReqId { get; set; }

        [JsonProperty("req_timestamp")]
        public long? ReqTimestamp { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("inst")]
        public string Inst { get; set; }
    }
}
