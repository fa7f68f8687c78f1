using Newtonsoft.Json;

namespace ElriZa.DTO
{
    /// <summary>
    /// Ответ scanner/check-services: активен ли тариф сканера
    /// </summary>
    public class ScannerCheckServicesResult
    {
        [JsonProperty("is_active")]
        public bool IsActive { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
