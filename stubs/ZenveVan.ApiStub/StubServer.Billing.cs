// Stand-in for the product's API server (see README): balance, payments (a page that redirects back; unpaid
// until a test's stub-only hook marks them paid), subscriptions, the signed update feed and plain pages.
using System.Text;
using System.Xml.Linq;
using NSec.Cryptography;

namespace ZenveVan.ApiStub;

public static partial class StubServer
{
    static partial void MapBilling(WebApplication app)
    {
        var balance = app.MapUserGroup("/api/balance");
        balance.MapGet("", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return Results.Ok(new { balance = ctx.User().Balance });
        });
        balance.MapGet("/transactions", (int? limit, HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return Results.Ok(ctx.User().Transactions.AsEnumerable().Reverse().Take(Math.Clamp(limit ?? 50, 1, 200))
                    .Select(t => new { t.Id, t.Amount, t.Description, t.CreatedAt }).ToList());
        });

        var payment = app.MapUserGroup("/api/payment");
        payment.MapPost("/create", (BillingStub.PaymentRequest r, HttpContext ctx, StubStore store) =>
        {
            if (!StubStore.BallotPackages.Any(p => p.Ballots == r.Ballots && p.PriceRub == r.AmountRub))
                return StubAuth.Error("Такого пакета нет в прайс-листе.");
            lock (store.Gate)
            {
                var p = new StubPayment { UserId = ctx.User().Id, Ballots = r.Ballots, AmountRub = r.AmountRub };
                store.Payments[p.Id] = p;
                return Results.Ok(new { success = true, paymentUrl = BillingStub.PayPageUrl(ctx, p), errorMessage = (string?)null, paymentId = p.Id });
            }
        });
        payment.MapGet("/status/{id}", (string id, HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return store.Payments.TryGetValue(id, out var p) && p.UserId == ctx.User().Id
                    ? Results.Ok(new { status = p.Status })
                    : StubAuth.Error("Платёж не найден.", 404);
        });
        // The payment provider's page: goes straight back to the client's return URL; the payment stays unpaid.
        app.MapGet("/pay/{id}", (string id, string? return_url, StubStore store) =>
        {
            lock (store.Gate)
                if (!store.Payments.ContainsKey(id))
                    return StubAuth.Error("Платёж не найден.", 404);
            var target = string.IsNullOrEmpty(return_url) ? BillingStub.PaymentReturnUrl : return_url;
            return Results.Redirect(target + (target.Contains('?') ? "&" : "?") + "paymentId=" + id);
        });
        // Stub-only hook, called by tests alone: the provider confirms the payment.
        app.MapPost("/stub/payments/{id}/paid", (string id, StubStore store) =>
        {
            lock (store.Gate)
            {
                if (!store.Payments.TryGetValue(id, out var p))
                    return StubAuth.Error("Платёж не найден.", 404);
                store.MarkPaid(p);
                return Results.Ok(new { status = p.Status });
            }
        });

        // Stub-only hook, called by tests alone: sets a feature's runs in the current period (e.g. up to its limit).
        app.MapPost("/stub/users/{email}/usage/{featureKey}", (string email, string featureKey, int used, StubStore store) =>
        {
            lock (store.Gate)
            {
                if (!store.Users.TryGetValue(email, out var user))
                    return StubAuth.Error("Пользователь не найден.", 404);
                user.Usage[featureKey] = used;
                return Results.NoContent();
            }
        });

        var sub = app.MapUserGroup("/api/subscriptions");
        sub.MapGet("/plans", () => Results.Ok(StubStore.Plans.Select(p => new
        {
            p.PlanId, p.Title, p.Badge, p.PriceRub, p.BonusBallots, p.Features
        })));
        sub.MapGet("/current", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return Results.Ok(BillingStub.Current(store, ctx.User()));
        });
        sub.MapGet("/usage", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return Results.Ok(BillingStub.Usage(ctx.User()));
        });
        sub.MapGet("/refresh", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return Results.Ok(new { current = BillingStub.Current(store, ctx.User()), usage = BillingStub.Usage(ctx.User()) });
        });
        sub.MapGet("/transactions", (int? page, int? pageSize, HttpContext ctx, StubStore store) =>
        {
            var size = Math.Clamp(pageSize ?? 50, 1, 200);
            lock (store.Gate)
                return Results.Ok(store.SubscriptionEvents.Where(e => e.UserId == ctx.User().Id).Reverse()
                    .Skip((Math.Max(1, page ?? 1) - 1) * size).Take(size)
                    .Select(e => new { e.Id, e.Type, e.Details, e.AmountRub, e.CreatedAt }).ToList());
        });
        sub.MapPost("/purchase", (BillingStub.PurchaseRequest r, HttpContext ctx, StubStore store) =>
        {
            var plan = StubStore.Plans.FirstOrDefault(p => p.PlanId == r.PlanId);
            if (plan is null || !store.Configuration.GetValue("Stub:SubscriptionsEnabled", true))
                return Results.Ok(new { success = false, errorMessage = plan is null ? "Тариф не найден." : "Подписки отключены." });
            var user = ctx.User();
            var key = $"{user.Id}:{r.IdempotencyKey}";
            lock (store.Gate)
            {
                if (string.IsNullOrEmpty(r.IdempotencyKey) || !store.PaymentsByIdempotencyKey.TryGetValue(key, out var p))
                {
                    p = new StubPayment { UserId = user.Id, Ballots = plan.BonusBallots, AmountRub = plan.PriceRub, PlanId = plan.PlanId };
                    store.Payments[p.Id] = p;
                    if (!string.IsNullOrEmpty(r.IdempotencyKey))
                        store.PaymentsByIdempotencyKey[key] = p;
                }
                return Results.Ok(new { success = true, paymentUrl = BillingStub.PayPageUrl(ctx, p), internalPaymentId = p.Id });
            }
        });
        sub.MapPost("/cancel", (HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
            {
                if (!StubStore.HasActivePlan(user))
                    return Results.Ok(new { success = false, errorMessage = "Нет активной подписки." });
                if (!user.CancelAtPeriodEnd)
                {
                    user.CancelAtPeriodEnd = true;
                    store.AddSubscriptionEvent(user, "cancelled", $"Доступ до {user.PlanPeriodEnd:dd.MM.yyyy}");
                }
                return Results.Ok(new { success = true, cancelAtPeriodEnd = true, accessUntil = user.PlanPeriodEnd });
            }
        });
        sub.MapGet("/access/{taskType}", (string taskType, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
            {
                var refusal = store.AssistantAccessError(user, taskType);
                var plan = BillingStub.ActivePlan(user);
                int? limit = plan is { MonthlyLimit: > 0 } ? plan.MonthlyLimit : null;
                int? used = limit is null ? null : user.Usage.GetValueOrDefault(StubStore.FeatureKey(taskType));
                return Results.Ok(new
                {
                    allowed = refusal is null, reason = refusal, planLabel = plan?.Badge, limit, used,
                    remainingQuota = limit - used, renewDate = plan is null ? null : user.PlanPeriodEnd
                });
            }
        });

        app.MapGet("/appcast.xml", (HttpContext ctx, StubStore store) =>
            Results.Content(BillingStub.Appcast(ctx, store).ToString(), "application/xml; charset=utf-8"));
        app.MapGet("/legal/offer", () => BillingStub.Page("Публичная оферта ZenveVan",
            "Условия покупки баллов и подписок ZenveVan. Баллы списываются за выполненные задачи; подписка действует 30 дней."));
        app.MapGet("/legal/privacy", () => BillingStub.Page("Политика обработки персональных данных",
            "ZenveVan хранит email, имя и историю операций только для работы сервиса и удаляет их по запросу."));
        app.MapGet("/download", (StubStore store) => BillingStub.Page("Загрузка ZenveVan",
            $"Актуальная версия: {store.Configuration["Stub:AppVersion"]}. Установочный файл выдаётся на сервере продукта."));
    }
}

/// <summary>Request shapes and helpers of the billing stand-in.</summary>
public static class BillingStub
{
    public sealed record PaymentRequest(int Ballots, decimal AmountRub);
    public sealed record PurchaseRequest(string PlanId, string? IdempotencyKey);

    /// <summary>The client's loopback listener (fixed by MacBallotUiService and MacSubscriptionUiService).</summary>
    public const string PaymentReturnUrl = "http://localhost:7891/signin-payment";

    private static readonly (string Key, string Name)[] Features =
    [
        ("DocumentAnalysis", "Анализ документов"), ("DefensePrep", "Подготовка к защите"), ("Practice", "Практика"),
        ("Exam", "Экзамен"), ("Resume", "Резюме"), ("Interview", "Собеседование"), ("Presentation", "Презентации"),
        ("KnowledgeBase", "База знаний"), ("Mentor", "Наставник")
    ];

    public static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    public static string PayPageUrl(HttpContext ctx, StubPayment p) =>
        $"{BaseUrl(ctx)}/pay/{p.Id}?return_url={Uri.EscapeDataString(PaymentReturnUrl)}";

    public static StubPlan? ActivePlan(StubUser user) =>
        StubStore.HasActivePlan(user) ? StubStore.Plans.First(p => p.PlanId == user.PlanId) : null;

    public static object Current(StubStore store, StubUser user)
    {
        var plan = ActivePlan(user);
        return new
        {
            subscriptionsEnabled = store.Configuration.GetValue("Stub:SubscriptionsEnabled", true),
            assistantRequireSubscription = store.Configuration.GetValue("Stub:AssistantRequireSubscription", true),
            isActive = plan is not null,
            displayName = plan?.Title ?? "",
            badgeLabel = plan?.Badge ?? "",
            currentPeriodEnd = plan is null ? null : user.PlanPeriodEnd,
            nextBillingAt = plan is null || user.CancelAtPeriodEnd ? null : user.PlanPeriodEnd,
            cancelAtPeriodEnd = plan is not null && user.CancelAtPeriodEnd
        };
    }

    /// <summary>Runs of each assistant feature in the plan's period; empty without a plan.</summary>
    public static object Usage(StubUser user)
    {
        var plan = ActivePlan(user);
        return new
        {
            items = plan is null
                ? []
                : Features.Select(f => new
                {
                    featureKey = f.Key, displayName = f.Name, used = user.Usage.GetValueOrDefault(f.Key), limit = plan.MonthlyLimit
                }).ToArray()
        };
    }

    /// <summary>
    /// Sparkle feed with one item: version from Stub:AppVersion, the enclosure URL signed with
    /// Ed25519 (seed Stub:SparkleSigningSeed) over its UTF-8 bytes, as the client verifies it.
    /// </summary>
    public static XDocument Appcast(HttpContext ctx, StubStore store)
    {
        XNamespace sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        var version = store.Configuration["Stub:AppVersion"] ?? "1.0.0";
        var url = BaseUrl(ctx) + "/download";
        var seed = Convert.FromBase64String(store.Configuration["Stub:SparkleSigningSeed"] ?? "");
        using var key = Key.Import(SignatureAlgorithm.Ed25519, seed, KeyBlobFormat.RawPrivateKey);
        // Sparkle itself puts in sparkle:edSignature an Ed25519 signature of the downloaded
        // archive's bytes, while this stub signs the enclosure URL string, so only a client that
        // checks the URL accepts this feed.
        var signature = Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(key, Encoding.UTF8.GetBytes(url)));
        return new XDocument(new XElement("rss",
            new XAttribute("version", "2.0"),
            new XAttribute(XNamespace.Xmlns + "sparkle", sparkle.NamespaceName),
            new XElement("channel",
                new XElement("title", "ZenveVan"),
                new XElement("item",
                    new XElement("title", "ZenveVan " + version),
                    new XElement(sparkle + "version", version),
                    new XElement(sparkle + "shortVersionString", version),
                    new XElement("enclosure",
                        new XAttribute("url", url),
                        new XAttribute(sparkle + "edSignature", signature),
                        new XAttribute("type", "application/octet-stream"))))));
    }

    public static IResult Page(string title, string text) => Results.Content(
        $"<!DOCTYPE html><html lang=\"ru\"><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
        $"<body><h1>{title}</h1><p>{text}</p></body></html>", "text/html; charset=utf-8");
}
