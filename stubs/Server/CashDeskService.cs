// Stand-in for the cash-desk cloud service: HMAC-MD5 signed /api/shop/v2/ API (cashiers, login,
// tariff, code checks, cloud TS PIoT) plus the program's unsigned update feed.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElriZa.Stubs.Server;

public static class CashDeskService
{
    private const string BodyKey = "stub.body";

    public static WebApplication Build(StubConfig config)
    {
        var builder = Program.CreateBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, config.CashDeskPort));
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api/shop/v2"))
            {
                await next(context);
                return;
            }
            var body = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
            context.Items[BodyKey] = body;
            var request = context.Request;
            if (request.Headers.Authorization.ToString() != config.ShopId)
            {
                await Error("Магазин не найден", "Неверный идентификатор магазина", 401).ExecuteAsync(context);
                return;
            }
            var url = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{request.QueryString}";
            var expected = Encoding.ASCII.GetBytes(Sign(config.ShopSecret, request.Method + url + body));
            var given = Encoding.ASCII.GetBytes(request.Headers["X-HMAC-Signature"].ToString());
            if (!CryptographicOperations.FixedTimeEquals(expected, given))
            {
                await Error("Ошибка подписи", "Подпись запроса неверна: проверьте секретный ключ магазина", 403).ExecuteAsync(context);
                return;
            }
            await next(context);
        });

        var api = app.MapGroup("/api/shop/v2");
        api.MapGet("/scanner/cashiers", () => Results.Json(new JsonObject
        {
            ["cashiers"] = new JsonArray(config.Cashiers.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["name"] = c.Name }).ToArray())
        }));
        api.MapPost("/scanner/login", (HttpContext context) =>
        {
            var body = ReadBody(context);
            var id = Number(body?["employee_id"]);
            var password = body?["password"]?.GetValueKind() == JsonValueKind.String ? (string?)body["password"] : null;
            var cashier = config.Cashiers.FirstOrDefault(c => c.Id == id);
            if (cashier is null)
            {
                return Error("Ошибка входа", "Кассир не найден", 401);
            }
            if (cashier.Password != password)
            {
                return Error("Ошибка входа", "Неверный пароль кассира", 401);
            }
            return Results.Json(new JsonObject());
        });
        api.MapGet("/scanner/check-services", () => Results.Json(new JsonObject
        {
            ["is_active"] = false,
            ["description"] = "Тариф «Сканер» не оплачен: услуга сканера для магазина не активна"
        }));
        api.MapPost("/codes/check", (HttpContext context) =>
        {
            var code = FirstCode(ReadBody(context));
            if (code is null)
            {
                return NoCodes();
            }
            var result = Judge(MarkingCode.FromBase64(code), null);
            result["req_id"] = Guid.NewGuid().ToString();
            result["req_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            result["version"] = "1";
            result["inst"] = config.Instance;
            return Results.Json(result);
        });
        api.MapPost("/ts-piot/codes/check", (HttpContext context) =>
        {
            var code = FirstCode(ReadBody(context));
            if (code is null)
            {
                return NoCodes();
            }
            var item = LocalTsPiot.CheckItem(config, new[] { code });
            var result = Judge(MarkingCode.FromBase64(code), item);
            result["codesResponse"] = new JsonArray(item);
            return Results.Json(result);
        });
        api.MapPost("/ts-piot/check-result/process", (HttpContext context) =>
        {
            var body = ReadBody(context);
            var code = FirstCode(body);
            if (code is null || body?["check_result"] is not JsonObject checkResult)
            {
                return Error("Некорректный запрос", "В теле запроса нет кода маркировки или ответа ТС ПИоТ (check_result)", 400);
            }
            if (checkResult["codesResponse"] is not JsonArray responses || responses.FirstOrDefault() is not JsonObject item)
            {
                return Error("Некорректный ответ ТС ПИоТ", "В ответе ТС ПИоТ нет результатов проверки (codesResponse)", 400);
            }
            var result = (JsonObject)checkResult.DeepClone();
            foreach (var pair in Judge(MarkingCode.FromBase64(code), item))
            {
                result[pair.Key] = pair.Value?.DeepClone();
            }
            return Results.Json(result);
        });

        app.MapGet("/update/feed.json", (HttpRequest request) => Results.Json(new JsonObject
        {
            ["version"] = config.Update.Version,
            ["changelog"] = config.Update.Changelog,
            ["url"] = $"{request.Scheme}://{request.Host}{request.PathBase}/update/ElriZa-update.cmd"
        }));
        app.MapGet("/update/ElriZa-update.cmd", () => Results.Bytes(
            Encoding.UTF8.GetBytes("@echo off\r\nchcp 65001 >nul\r\necho Это заглушка обновления ElriZa: настоящего обновления нет.\r\npause\r\n"),
            "application/octet-stream",
            "ElriZa-update.cmd"));
        return app;
    }

    /// <summary>
    /// Lower-case hex HMAC-MD5 of the message, keyed with the UTF-8 secret, as the client signs.
    /// </summary>
    public static string Sign(string secret, string message)
    {
        return Convert.ToHexStringLower(HMACMD5.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(message)));
    }

    /// <summary>
    /// is_valid, is_can_be_sold and reason from the code's structure, a TS PIoT answer item if given,
    /// and whether the TS PIoT stand-in holds the code as sold.
    /// </summary>
    private static JsonObject Judge(MarkingInfo info, JsonObject? item)
    {
        bool valid = info.IsValid;
        bool canBeSold = info.IsValid;
        string? reason = info.Problem;
        if (valid && item is not null)
        {
            var entries = (item["codes"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
            var entry = entries.FirstOrDefault(e => (string?)e["cis"] == info.Cis);
            (valid, canBeSold, reason) = (Number(item["code"]), entry) switch
            {
                (not 0.0, _) => (false, false, $"ТС ПИоТ вернул ошибку: {item["description"]}"),
                (_, null) => (false, false, "ТС ПИоТ не вернул сведений о коде"),
                _ when !Bool(entry["found"]) => (false, false, "Код не найден в ТС ПИоТ"),
                _ when !Bool(entry["valid"]) => (false, false, "ТС ПИоТ признал код недействительным"),
                _ => (true, true, (string?)null)
            };
        }
        if (valid && LocalTsPiot.Sold.ContainsKey(info.Cis))
        {
            (valid, canBeSold, reason) = (false, false, "Товар с этим кодом уже продан; возможен только возврат");
        }
        return new JsonObject { ["is_valid"] = valid, ["is_can_be_sold"] = canBeSold, ["reason"] = reason };
    }

    private static bool Bool(JsonNode? node)
    {
        return node?.GetValueKind() == JsonValueKind.True;
    }

    private static double? Number(JsonNode? node)
    {
        return node?.GetValueKind() == JsonValueKind.Number
            && double.TryParse(node.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static JsonObject? ReadBody(HttpContext context)
    {
        try
        {
            return JsonNode.Parse((string)context.Items[BodyKey]!) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? FirstCode(JsonObject? body)
    {
        var code = body?["codes"] is JsonArray codes && codes.Count > 0 ? codes[0]?["code"] : null;
        return code?.GetValueKind() == JsonValueKind.String ? (string)code! : null;
    }

    private static IResult NoCodes()
    {
        return Error("Некорректный запрос", "В теле запроса нет списка codes с кодом маркировки", 400);
    }

    private static IResult Error(string title, string description, int status)
    {
        return Results.Json(new JsonObject { ["title"] = title, ["description"] = description }, statusCode: status);
    }
}
