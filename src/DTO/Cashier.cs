using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElriZa.DTO
{
    /// <summary>
    /// Кассир магазина из ответа scanner/cashiers
    /// </summary>
    public class Cashier
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Вошедший кассир вместе с паролем, под которым он вошёл
    /// </summary>
    public class CashierWithPassword : Cashier
    {
        public string Password { get; set; }
    }

    /// <summary>
    /// Ответ scanner/cashiers
    /// </summary>
    public class CashiersResult
    {
        [JsonProperty("cashiers")]
        public List<Cashier> Cashiers { get; set; } = new List<Cashier>();
    }
}
