using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElriZa.DTO
{
    /// <summary>
    /// Ответ ТС ПИоТ на регистрацию продажи или возврата (cis/sell, cis/return)
    /// </summary>
    public class TSPIoTSellOrReturnResult
    {
        [JsonProperty("results")]
        public List<TSPIoTSellOrReturnItem> Results { get; set; } = new List<TSPIoTSellOrReturnItem>();
    }

    /// <summary>
    /// Результат по одному КИЗ
    /// </summary>
    public class TSPIoTSellOrReturnItem
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
    }
}
