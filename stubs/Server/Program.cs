// Stand-in for the services the ElriZa tray app talks to (cash-desk cloud, local TS PIoT) and for
// its serial barcode scanner: "serve" runs the fake servers, "scan" types a code into a serial port.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace ElriZa.Stubs.Server;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        try
        {
            switch (args.FirstOrDefault())
            {
                case "serve":
                    await Serve(args.Skip(1).ToArray());
                    return 0;
                case "scan":
                    return SerialScan.Run(args.Skip(1).ToArray());
                default:
                    Console.Error.WriteLine("Использование:");
                    Console.Error.WriteLine("  serve [--emergency]");
                    Console.Error.WriteLine("  scan ПОРТ КОД [--ending HEX] [--baud N]   (\\x1d в КОДЕ = символ GS)");
                    return 2;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or InvalidDataException or JsonException)
        {
            Console.Error.WriteLine("Ошибка: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// A web application builder without command-line configuration, with readable (unescaped) Cyrillic JSON.
    /// </summary>
    public static WebApplicationBuilder CreateBuilder()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All));
        return builder;
    }

    private static async Task Serve(string[] args)
    {
        var emergency = false;
        foreach (var arg in args)
        {
            if (arg == "--emergency")
            {
                emergency = true;
            }
            else
            {
                throw new ArgumentException($"Неизвестный параметр: {arg}");
            }
        }

        var config = StubConfig.Load(Path.Combine(AppContext.BaseDirectory, "stub-config.json"));
        var cashDesk = CashDeskService.Build(config);
        var tsPiot = LocalTsPiot.Build(config, emergency);
        Console.WriteLine($"Облачный сервис: http://127.0.0.1:{config.CashDeskPort}, магазин {config.ShopId}");
        Console.WriteLine($"Локальный ТС ПИоТ: https://127.0.0.1:{config.TsPiotPort}{(emergency ? " (аварийный режим)" : "")}");
        await Task.WhenAll(cashDesk.RunAsync(), tsPiot.RunAsync());
    }
}
