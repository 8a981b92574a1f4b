// Stand-in for the GetMeNotified backend server: the four calls the app makes (register a device
// token, link a device by link code, a customer's history by API key, one request's detail), over
// an in-memory state loaded at start from seed.json.
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace GetMeNotified.Backend;

public static class BackendServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

        var app = builder.Build();
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), Json)!;
        var devices = new Devices();

        app.MapPost("api/devices/register", (TokenRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.FcmToken))
            {
                return Error(400, "missing_token", "Es wurde kein FCM-Token übermittelt.");
            }

            return Results.Ok(new { ok = true, device_token_id = devices.TokenId(request.FcmToken) });
        });

        app.MapPost("api/devices/link", (LinkRequest request) =>
        {
            var customer = seed.Customers.FirstOrDefault(x => x.LinkCodes.Contains(request.LinkCode?.Trim()));

            if (customer is null)
            {
                return Error(404, "invalid_link_code", "Der Link-Code ist ungültig.", linked: false);
            }

            if (string.IsNullOrWhiteSpace(request.FcmToken))
            {
                return Error(400, "missing_token", "Es wurde kein FCM-Token übermittelt.", linked: false);
            }

            var (tokenId, customerDeviceId, displayName) = devices.Link(customer.Id, request.FcmToken, request.DisplayName);

            return Results.Ok(new
            {
                ok = true,
                linked = true,
                customer_id = customer.Id,
                customer_device_id = customerDeviceId,
                device_token_id = tokenId,
                display_name = displayName,
                server_time_utc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            });
        });

        app.MapGet("api/history", ([FromHeader(Name = "X-Api-Key")] string? apiKey, int? limit, int? offset) =>
        {
            var customer = seed.Customers.FirstOrDefault(x => apiKey is not null && x.ApiKey == apiKey);

            if (customer is null)
            {
                return Error(401, "invalid_api_key", "Der API-Key ist ungültig.");
            }

            var items = customer.Requests
                .OrderByDescending(x => x.AcceptedAt)
                .Skip(offset ?? 0)
                .Take(limit ?? 50)
                .Select(x => ToItem(x, withDeliveries: false));

            return Results.Ok(new { ok = true, total = customer.Requests.Count, items });
        });

        app.MapGet("api/history/{requestUid}", ([FromHeader(Name = "X-Api-Key")] string? apiKey, string requestUid) =>
        {
            var customer = seed.Customers.FirstOrDefault(x => apiKey is not null && x.ApiKey == apiKey);

            if (customer is null)
            {
                return Error(401, "invalid_api_key", "Der API-Key ist ungültig.");
            }

            var request = customer.Requests.FirstOrDefault(x => x.RequestUid == requestUid);

            return request is null
                ? Error(404, "not_found", "Der Eintrag wurde nicht gefunden.")
                : Results.Ok(new { ok = true, item = ToItem(request, withDeliveries: true) });
        });

        return app;
    }

    private static IResult Error(int status, string error, string message, bool? linked = null) =>
        linked is null
            ? Results.Json(new { ok = false, error, message }, statusCode: status)
            : Results.Json(new { ok = false, linked, error, message }, statusCode: status);

    /// <summary>
    /// The delivery counts are counted from the request's deliveries: "sent" and "delivered" count
    /// as success, "failed" as failure.
    /// </summary>
    private static Dictionary<string, object?> ToItem(PushRequest request, bool withDeliveries)
    {
        var item = new Dictionary<string, object?>
        {
            ["request_id"] = request.RequestId,
            ["request_uid"] = request.RequestUid,
            ["external_id"] = request.ExternalId,
            ["title"] = request.Title,
            ["message"] = request.Message,
            ["source"] = request.Source,
            ["type"] = request.Type,
            ["status"] = request.Status,
            ["target_type"] = request.TargetType,
            ["delivery_count"] = request.Deliveries.Count,
            ["success_count"] = request.Deliveries.Count(x => x.Status is "sent" or "delivered"),
            ["failure_count"] = request.Deliveries.Count(x => x.Status == "failed"),
            ["accepted_at"] = request.AcceptedAt,
            ["processed_at"] = request.ProcessedAt,
            ["data"] = request.Data
        };

        if (withDeliveries)
        {
            item["deliveries"] = request.Deliveries;
        }

        return item;
    }

    /// <summary>
    /// Device tokens and their links to customers. A new token gets the next id; linking a token
    /// again keeps its ids and takes the new display name.
    /// </summary>
    private sealed class Devices
    {
        private readonly Dictionary<string, int> _tokenIds = [];
        private readonly Dictionary<(int CustomerId, int TokenId), (int Id, string? DisplayName)> _customerDevices = [];

        public int TokenId(string token)
        {
            lock (this)
            {
                if (!_tokenIds.TryGetValue(token, out var id))
                {
                    id = _tokenIds.Count + 1;
                    _tokenIds[token] = id;
                }

                return id;
            }
        }

        public (int TokenId, int CustomerDeviceId, string? DisplayName) Link(int customerId, string token, string? displayName)
        {
            lock (this)
            {
                var tokenId = TokenId(token);
                var id = _customerDevices.TryGetValue((customerId, tokenId), out var device) ? device.Id : _customerDevices.Count + 1;
                _customerDevices[(customerId, tokenId)] = (id, displayName);
                return (tokenId, id, displayName);
            }
        }
    }

    private sealed record TokenRequest(string? FcmToken);

    private sealed record LinkRequest(string? LinkCode, string? DisplayName, string? FcmToken);

    private sealed record Seed(List<Customer> Customers);

    private sealed record Customer(int Id, string Name, string ApiKey, List<string?> LinkCodes, List<PushRequest> Requests);

    private sealed record PushRequest(
        long RequestId, string RequestUid, string? ExternalId, string Title, string Message, string? Source,
        string? Type, string? Status, string? TargetType, string AcceptedAt, string? ProcessedAt,
        Dictionary<string, string> Data, List<Delivery> Deliveries);

    private sealed record Delivery(string Status, string Platform, string? SentAt, int? DeviceTokenId);
}
