// Stand-in settings for both fake servers: shop credentials, cashiers, update feed and ports,
// read from stub-config.json (replaces the real services' own account data).
using System.Text.Json;

namespace ElriZa.Stubs.Server;

public sealed class StubCashier
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public string Password { get; set; } = "";
}

public sealed class StubUpdate
{
    public string Version { get; set; } = "99.0.0.0";

    public string Changelog { get; set; } = "";
}

public sealed class StubConfig
{
    public string ShopId { get; set; } = "";

    public string ShopSecret { get; set; } = "";

    public string Instance { get; set; } = Environment.MachineName;

    public int CashDeskPort { get; set; } = 5080;

    public int TsPiotPort { get; set; } = 51401;

    public List<StubCashier> Cashiers { get; set; } = new();

    public StubUpdate Update { get; set; } = new();

    public static StubConfig Load(string path)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        return JsonSerializer.Deserialize<StubConfig>(File.ReadAllText(path), options)
            ?? throw new InvalidDataException($"Пустой файл настроек: {path}");
    }
}
