// Stand-in for the local "TS PIoT" server (https://127.0.0.1:51401): code check, sale and return
// of CIS against an in-memory set of sold CIS; self-signed certificate made at start.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElriZa.Stubs.Server;

public static class LocalTsPiot
{
    /// <summary>
    /// Sold CIS, shared by the local and the cloud TS PIoT stand-ins.
    /// </summary>
    public static readonly ConcurrentDictionary<string, bool> Sold = new();

    public static WebApplication Build(StubConfig config, bool emergency)
    {
        var builder = Program.CreateBuilder();
        var certificate = CreateCertificate();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, config.TsPiotPort, o => o.UseHttps(certificate)));
        var app = builder.Build();

        app.MapPost("/api/v3/codes/check", async (HttpRequest request) =>
        {
            var body = await ReadJson(request);
            if (body?["markCodes"] is not JsonArray marks || marks.Count == 0)
            {
                return Error("В запросе нет списка markCodes");
            }
            if (emergency)
            {
                return Results.Json(new JsonObject { ["message"] = "ТС ПИоТ работает в аварийном режиме: коды маркировки не проверяются" }, statusCode: 203);
            }
            var item = CheckItem(config, marks.Select(m => m?["code"]?.GetValueKind() == JsonValueKind.String ? (string?)m["code"] : null));
            return Results.Json(new JsonObject { ["codesResponse"] = new JsonArray(item) });
        });
        app.MapPost("/api/v3/cis/sell", (HttpRequest request) => SellOrReturn(request, true));
        app.MapPost("/api/v3/cis/return", (HttpRequest request) => SellOrReturn(request, false));
        return app;
    }

    /// <summary>
    /// One codesResponse item as the TS PIoT answers a check, worked out from the Base64 codes.
    /// </summary>
    public static JsonObject CheckItem(StubConfig config, IEnumerable<string?> base64Codes)
    {
        var codes = new JsonArray();
        foreach (var base64 in base64Codes)
        {
            var info = MarkingCode.FromBase64(base64);
            codes.Add(new JsonObject
            {
                ["cis"] = info.Cis,
                ["valid"] = info.IsValid,
                ["found"] = info.IsValid,
                ["sold"] = Sold.ContainsKey(info.Cis)
            });
        }
        return new JsonObject
        {
            ["code"] = 0,
            ["description"] = "ok",
            ["codes"] = codes,
            ["reqId"] = Guid.NewGuid().ToString(),
            ["reqTimestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["version"] = "1",
            ["inst"] = config.Instance
        };
    }

    private static async Task<IResult> SellOrReturn(HttpRequest request, bool sell)
    {
        var body = await ReadJson(request);
        if (body?["cises"] is not JsonArray cises || cises.Count == 0)
        {
            return Error("В запросе нет списка cises");
        }
        var results = new JsonArray();
        foreach (var node in cises)
        {
            var cis = node?.GetValueKind() == JsonValueKind.String ? (string)node! : "";
            var success = cis.Length > 0 && (sell ? Sold.TryAdd(cis, true) : Sold.TryRemove(cis, out _));
            var result = new JsonObject { ["cis"] = cis, ["success"] = success };
            if (!success)
            {
                result["description"] = sell ? "КИЗ уже продан" : "КИЗ не был продан, возврат невозможен";
            }
            results.Add(result);
        }
        return Results.Json(new JsonObject { ["results"] = results });
    }

    private static async Task<JsonObject?> ReadJson(HttpRequest request)
    {
        try
        {
            return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult Error(string text)
    {
        return Results.Json(new JsonObject { ["errorDescription"] = "Некорректный запрос: " + text }, statusCode: 400);
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
