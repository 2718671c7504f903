// Stand-in for the back office's server, so that the client can be run without it. It serves
// only the requests that the client makes, computes every answer from data.json and keeps each
// change in memory until it stops. Start: dotnet run --project stubs/CidBackend -- --urls http://127.0.0.1:5080
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Elvalio.CidClient;
using Elvalio.CidClient.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var data = JsonConvert.DeserializeObject<StubData>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"), Encoding.UTF8));
var calls = new List<(string PhoneRaw, string PhoneNorm, DateTimeOffset StartedAt, CidRecentCall Call)>();
var drafts = new List<(CidQuickOrderRequest Request, CidQuickOrderDraftDto Draft)>();
var sync = new object();

var app = WebApplication.CreateBuilder(args).Build();

// Her /api/cid/* isteği cihaz token'ı ister
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/api/cid") &&
        ctx.Request.Headers.Authorization.ToString() != "Bearer " + data.DeviceToken)
    {
        await Json(new { ok = false, message = "Geçersiz veya eksik cihaz token'ı." }, 401).ExecuteAsync(ctx);
        return;
    }

    await next();
});

app.MapPost("/api/cid/log", async (HttpRequest req) =>
{
    var body = await ReadAsync<JObject>(req);
    var phone = (string)body["phone"] ?? "";
    if (string.IsNullOrWhiteSpace(phone))
        return Json(new { ok = false, message = "Telefon numarası boş olamaz." }, 422);

    if (!DateTimeOffset.TryParse((string)body["call_started_at"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var startedAt))
        startedAt = DateTimeOffset.UtcNow;

    lock (sync)
    {
        var call = new CidRecentCall
        {
            Id = calls.Count + 1,
            Direction = (string)body["direction"] ?? "",
            Status = (string)body["status"] ?? "",
            CallStartedAtRaw = startedAt.ToString("o"),
            Note = (string)body["note"] ?? ""
        };
        var norm = Norm(phone);
        calls.Add((phone, norm, startedAt, call));

        return Json(new CidLogCreatedResponse
        {
            Id = (int)call.Id,
            PhoneRaw = phone,
            PhoneNorm = norm,
            Direction = call.Direction,
            Status = call.Status,
            CreatedAt = DateTime.UtcNow
        }, 201);
    }
});

app.MapGet("/api/cid/lookup", (HttpRequest req) =>
{
    var raw = req.Query["phone"].ToString();
    var norm = Norm(raw);

    lock (sync)
    {
        var own = calls.Where(c => c.PhoneNorm == norm)
            .OrderByDescending(c => c.StartedAt).ThenByDescending(c => c.Call.Id).ToList();
        var durations = own.Where(c => c.Call.DurationSec.HasValue).Select(c => c.Call.DurationSec.Value).ToList();

        return Json(new CidLookupResponse
        {
            PhoneRaw = raw,
            PhoneNorm = norm,
            Matches = data.Customers
                .Where(c => norm != "" && c.Phones.Any(p => Norm(p.PhoneNumber) == norm))
                .Select(ToMatch).ToList(),
            RecentCalls = own.Take(5).Select(c => c.Call).ToList(),
            Stats = new CidLookupStats
            {
                TotalCalls = own.Count,
                TotalInbound = own.Count(c => c.Call.Direction == "inbound"),
                TotalOutbound = own.Count(c => c.Call.Direction == "outbound"),
                Answered = own.Count(c => c.Call.Status == "answered"),
                Missed = own.Count(c => c.Call.Status == "missed"),
                Rejected = own.Count(c => c.Call.Status == "rejected"),
                Busy = own.Count(c => c.Call.Status == "busy"),
                FirstCallAtRaw = own.Count == 0 ? "" : own.Min(c => c.StartedAt).ToString("o"),
                LastCallAtRaw = own.Count == 0 ? "" : own[0].StartedAt.ToString("o"),
                AvgDurationSec = durations.Count == 0 ? null : (int)Math.Round(durations.Average()),
                LastStatus = own.Count == 0 ? "" : own[0].Call.Status
            }
        });
    }
});

app.MapGet("/api/cid/personels", () => Json(new CidPersonelListResponse { Dealers = data.Dealers }));

app.MapPost("/api/cid/search-customer", async (HttpRequest req) =>
{
    var query = await ReadAsync<JObject>(req);
    var name = (string)query["name"];
    var phone = Digits((string)query["phone"]);
    var mahalle = (string)query["mahalle"];
    var street = (string)query["street"];
    var building = (string)query["building"];
    var addressAsked = !new[] { mahalle, street, building }.All(string.IsNullOrWhiteSpace);

    if (string.IsNullOrWhiteSpace(name) && phone == "" && !addressAsked)
        return Json(new { ok = false, message = "En az bir arama alanı doldurulmalı." }, 422);

    lock (sync)
    {
        var results = data.Customers
            .Where(c => Within(c.Customer.FullName, name)
                && (phone == "" || c.Phones.Any(p => Digits(p.PhoneNumber).Contains(phone) || Norm(p.PhoneNumber).Contains(phone)))
                && (!addressAsked || c.Addresses.Any(a =>
                    Within(a.Neighborhood, mahalle) && Within(a.Street, street) && Within(a.DoorNumber, building))))
            .Select(c => new
            {
                id = c.Customer.Id,
                full_name = c.Customer.FullName,
                address_line = (c.Addresses.FirstOrDefault(a => a.IsDefault) ?? c.Addresses.FirstOrDefault())?.FullAddress,
                phone = (c.Phones.FirstOrDefault(p => p.IsDefault) ?? c.Phones.FirstOrDefault())?.PhoneNumber
            })
            .ToList();

        return Json(new { ok = true, count = results.Count, results });
    }
});

app.MapGet("/api/cid/customer-orders", (HttpRequest req) =>
{
    int.TryParse(req.Query["customer_id"], out var customerId);

    lock (sync)
    {
        var customer = data.Customers.FirstOrDefault(c => c.Customer.Id == customerId);
        if (customer == null)
            return Json(new { ok = false, message = "Müşteri bulunamadı." }, 404);

        return Json(new CidCustomerOrdersResponse
        {
            Ok = true,
            Customer = customer.Customer,
            Orders = customer.Orders.OrderByDescending(o => o.DeliveredAt).Select(o => ToRow(customer, o)).ToList()
        });
    }
});

app.MapPost("/api/cid/link-phone", async (HttpRequest req) =>
{
    var body = await ReadAsync<JObject>(req);
    var customerId = (int?)body["customerId"] ?? 0;
    var phone = (string)body["phone"] ?? "";

    lock (sync)
    {
        var customer = data.Customers.FirstOrDefault(c => c.Customer.Id == customerId);
        if (customer == null)
            return Json(new { ok = false, message = "Müşteri bulunamadı." }, 404);
        if (string.IsNullOrWhiteSpace(phone))
            return Json(new { ok = false, message = "Telefon numarası boş olamaz." }, 422);

        var norm = Norm(phone);
        var linked = customer.Phones.FirstOrDefault(p => Norm(p.PhoneNumber) == norm);
        if (linked == null)
        {
            linked = new CidPhoneSummary
            {
                Id = NextId(data.Customers.SelectMany(c => c.Phones).Select(p => p.Id)),
                Phone = phone,
                PhoneNorm = norm,
                PhoneType = (string)body["label"] ?? ""
            };
            customer.Phones.Add(linked);
        }

        if ((bool?)body["makePrimary"] == true)
        {
            foreach (var p in customer.Phones)
                p.IsDefault = p == linked;
        }

        return Json(new { ok = true, message = "Numara müşteriye bağlandı." });
    }
});

app.MapPost("/api/cid/quick-order", async (HttpRequest req) =>
{
    var order = await ReadAsync<CidQuickOrderRequest>(req);

    lock (sync)
    {
        if (!data.Customers.Any(c => c.Addresses.Any(a => a.Id == order.AddressId)))
            return Json(new { ok = false, message = "Adres bulunamadı." }, 422);
        if (order.Items == null || order.Items.Count == 0)
            return Json(new { ok = false, message = "En az bir ürün seçilmeli." }, 422);

        var invalid = order.Items.FirstOrDefault(i => Product(i.ProductId) == null || i.Qty <= 0);
        if (invalid != null)
            return Json(new { ok = false, message = $"Geçersiz ürün veya adet (ürün {invalid.ProductId})." }, 422);

        var draft = new CidQuickOrderDraftDto
        {
            Id = drafts.Count + 1,
            Uuid = Guid.NewGuid().ToString(),
            Status = "draft",
            SalesChannel = order.Meta?.Source ?? ""
        };
        drafts.Add((order, draft));

        return Json(new CidQuickOrderResponse { Ok = true, Message = "Sipariş taslağı oluşturuldu.", Draft = draft });
    }
});

// "Yeni Müşteri" butonunun tarayıcıda açtığı form
app.MapGet("/customers/create", (HttpRequest req) => Results.Content($"""
    <!DOCTYPE html>
    <html><head><meta charset="utf-8"><title>Yeni Müşteri</title></head><body>
    <form method="post" action="/customers">
    <p><label>Ad Soyad <input name="full_name"></label></p>
    <p><label>Mahalle <input name="neighborhood"></label></p>
    <p><label>Sokak <input name="street"></label></p>
    <p><label>Kapı No <input name="door_number"></label></p>
    <p><label>Telefon <input name="phone" value="{WebUtility.HtmlEncode(req.Query["phone"].ToString())}"></label></p>
    <p><button type="submit">Kaydet</button></p>
    </form></body></html>
    """, "text/html", Encoding.UTF8));

app.MapPost("/customers", async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    var name = form["full_name"].ToString().Trim();
    var phone = form["phone"].ToString().Trim();
    if (name == "" || phone == "")
        return Results.Content("Ad soyad ve telefon zorunludur.", "text/plain", Encoding.UTF8, 422);

    var mahalle = form["neighborhood"].ToString().Trim();
    var street = form["street"].ToString().Trim();
    var door = form["door_number"].ToString().Trim();
    var nameParts = name.Split(' ', 2);

    lock (sync)
    {
        var id = NextId(data.Customers.Select(c => c.Customer.Id));
        data.Customers.Add(new StubCustomer
        {
            Customer = new CidCustomerSummary
            {
                Id = id,
                CustomerCode = $"M-{id:0000}",
                FirstName = nameParts[0],
                LastName = nameParts.Length > 1 ? nameParts[1] : "",
                FullName = name
            },
            Phones =
            {
                new CidPhoneSummary
                {
                    Id = NextId(data.Customers.SelectMany(c => c.Phones).Select(p => p.Id)),
                    Phone = phone,
                    PhoneNorm = Norm(phone),
                    IsDefault = true
                }
            },
            Addresses =
            {
                new CidAddressSummary
                {
                    Id = NextId(data.Customers.SelectMany(c => c.Addresses).Select(a => a.Id)),
                    IsDefault = true,
                    IsActive = true,
                    Neighborhood = mahalle,
                    Street = street,
                    DoorNumber = door,
                    FullAddress = string.Join(" ", new[] { mahalle, street, door }.Where(s => s != ""))
                }
            },
            Wallet = new CidWalletSummary { BalanceKr = 0, Balance = 0 }
        });

        return Results.Content($"Müşteri kaydedildi: #{id} {name}", "text/plain", Encoding.UTF8);
    }
});

app.Run();

CidProductSummary Product(int productId) => data.Products.FirstOrDefault(p => p.ProductId == productId);

CidLookupMatch ToMatch(StubCustomer c)
{
    var last = c.Orders.Where(o => o.Status == "delivered").OrderByDescending(o => o.DeliveredAt).FirstOrDefault();

    return new CidLookupMatch
    {
        Customer = c.Customer,
        Phones = c.Phones,
        Addresses = c.Addresses,
        Wallet = c.Wallet,
        DepositSummary = c.DepositSummary,
        LastOrder = last == null ? null : new CidLastOrderSummary
        {
            Id = last.Id,
            DeliveredAt = last.DeliveredAt?.ToString("o") ?? "",
            Status = last.Status,
            SaleType = last.SaleType,
            PaymentType = last.PaymentType,
            Total = Total(last),
            Discount = last.Discount,
            Paid = last.Paid,
            Balance = Balance(last),
            Note = last.Note ?? "",
            Items = last.Items.Select(i => new CidLastOrderItem
            {
                ProductId = i.ProductId,
                ProductName = Product(i.ProductId)?.Name ?? "",
                Quantity = i.Qty,
                UnitPrice = i.UnitPrice,
                LineTotal = i.Qty * i.UnitPrice
            }).ToList()
        },
        PreferredProducts = new CidPreferredProductsDto
        {
            Tube = Preferred(c.PreferredProducts?.Tube),
            Picnic = Preferred(c.PreferredProducts?.Picnic),
            Water = Preferred(c.PreferredProducts?.Water)
        }
    };
}

CidProductSummary Preferred(CidProductSummary slot) => slot == null ? null : Product(slot.ProductId);

CidCustomerOrderRow ToRow(StubCustomer c, StubOrder o)
{
    var personel = data.Dealers.SelectMany(d => d.Personels).FirstOrDefault(p => p.Id == o.PersonelId);
    var dealerId = personel?.DealerId ?? c.Customer.DealerId;

    return new CidCustomerOrderRow
    {
        Id = o.Id,
        OrderNo = o.OrderNo,
        DeliveredAt = o.DeliveredAt?.UtcDateTime,
        DeliveredAtText = o.DeliveredAt?.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) ?? "",
        ProductsText = string.Join(", ", o.Items.Select(i =>
            $"{Product(i.ProductId)?.Name} × {i.Qty.ToString("0.##", CultureInfo.InvariantCulture)}")),
        TotalQty = (int)o.Items.Sum(i => i.Qty),
        PaymentTypeLabel = o.PaymentType,
        SaleTypeLabel = o.SaleType,
        Total = Total(o),
        Discount = o.Discount,
        Paid = o.Paid,
        Balance = Balance(o),
        AddressText = c.Addresses.FirstOrDefault(a => a.Id == o.AddressId)?.FullAddress,
        Note = o.Note,
        PersonelName = personel?.Name,
        DealerName = data.Dealers.FirstOrDefault(d => d.Id == dealerId)?.Name
    };
}

static decimal Total(StubOrder o) => o.Items.Sum(i => i.Qty * i.UnitPrice);

static decimal Balance(StubOrder o) => Total(o) - o.Discount - o.Paid;

static IResult Json(object body, int status = 200) =>
    Results.Content(JsonConvert.SerializeObject(body), "application/json", Encoding.UTF8, status);

static async Task<T> ReadAsync<T>(HttpRequest req)
{
    using var reader = new StreamReader(req.Body, Encoding.UTF8);
    return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync(),
        new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
}

static string Norm(string phone) => PhoneNormalizer.NormalizeToE164ForTurkey(phone);

static string Digits(string text) => new string((text ?? "").Where(char.IsDigit).ToArray());

static bool Within(string text, string part) =>
    string.IsNullOrWhiteSpace(part) || (text ?? "").Contains(part.Trim(), StringComparison.OrdinalIgnoreCase);

static int NextId(IEnumerable<int> ids) => ids.DefaultIfEmpty(0).Max() + 1;
