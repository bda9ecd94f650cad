// Stand-in for the product's API server (see README): accounts, tokens, sessions, Yandex sign-in.
namespace ZenveVan.ApiStub;

public sealed record RegisterRequest(string Email, string Password, string? FullName);
public sealed record LoginRequest(string Email, string Password);
public sealed record RefreshRequest(string RefreshToken);
public sealed record EmailRequest(string Email);
public sealed record YandexCodeRequest(string Code);
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
public sealed record PasswordRequest(string Password);

public static class AccountEndpoints
{
    private static readonly Dictionary<string, string> YandexCodes = new();

    public static void MapAccount(this WebApplication app)
    {
        app.MapPost("/api/auth/register", (RegisterRequest r, StubStore store) =>
        {
            if (string.IsNullOrWhiteSpace(r.Email) || !r.Email.Contains('@') || (r.Password ?? "").Length < 6)
                return StubAuth.Error("Некорректный email или слишком короткий пароль.");
            lock (store.Gate)
            {
                if (store.Users.ContainsKey(r.Email))
                    return StubAuth.Error("Пользователь с таким email уже зарегистрирован.", 409);
                store.Users[r.Email] = new StubUser
                {
                    Email = r.Email.Trim(),
                    PasswordHash = StubStore.Hash(r.Password!),
                    FullName = string.IsNullOrWhiteSpace(r.FullName) ? r.Email : r.FullName.Trim()
                };
            }
            return Results.Ok(new { message = "Аккаунт создан. Подтвердите email." });
        });

        app.MapPost("/api/auth/login", (LoginRequest r, StubStore store) =>
        {
            lock (store.Gate)
            {
                if (!store.Users.TryGetValue(r.Email ?? "", out var user) || user.PasswordHash != StubStore.Hash(r.Password ?? ""))
                    return StubAuth.Error("Неверный email или пароль.", 401);
                return Results.Ok(AuthResponse(user, store.OpenSession(user)));
            }
        });

        app.MapPost("/api/auth/refresh", (RefreshRequest r, StubStore store) =>
        {
            lock (store.Gate)
            {
                var session = store.Sessions.FirstOrDefault(s => s.RefreshToken == r.RefreshToken);
                var user = session is null ? null : store.FindUser(session.UserId);
                if (session is null || user is null)
                    return StubAuth.Error("Сессия истекла. Войдите снова.", 401);
                session.AccessToken = StubStore.NewToken();
                session.RefreshToken = StubStore.NewToken();
                return Results.Ok(AuthResponse(user, session));
            }
        });

        // Neutral answer whether or not the address is known; nothing is sent.
        app.MapPost("/api/auth/forgot-password", (EmailRequest _) =>
            Results.Ok(new { message = "Если email зарегистрирован, на него отправлено письмо." }));

        // Yandex sign-in stand-in: the "authorize page" redirects straight back with a one-time code.
        app.MapGet("/oauth/yandex/authorize", (string redirect_uri, string? state) =>
        {
            // Yandex's real authorize page requires a client_id, asks the user to sign in and
            // approve the app, and only then redirects. This stub takes no client_id, redirects at
            // once, and binds every code to one fixed email, so every Yandex sign-in lands on the
            // same account.
            var code = StubStore.NewToken();
            lock (YandexCodes)
                YandexCodes[code] = "yandex-user@yandex.ru";
            var query = $"code={code}" + (state is null ? "" : $"&state={Uri.EscapeDataString(state)}");
            return Results.Redirect(redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") + query);
        });

        app.MapPost("/api/auth/yandex", (YandexCodeRequest r, StubStore store) =>
        {
            string? email;
            lock (YandexCodes)
            {
                if (!YandexCodes.Remove(r.Code ?? "", out email))
                    return StubAuth.Error("Код авторизации Яндекса недействителен.", 401);
            }
            lock (store.Gate)
            {
                if (!store.Users.TryGetValue(email, out var user))
                {
                    user = new StubUser { Email = email, PasswordHash = "", FullName = "Пользователь Яндекса", EmailConfirmed = true };
                    store.Users[email] = user;
                }
                return Results.Ok(AuthResponse(user, store.OpenSession(user, "ZenveVan (Яндекс)")));
            }
        });

        var account = app.MapUserGroup("/api/account");
        account.MapGet("/me", (HttpContext ctx) => Results.Ok(Profile(ctx.User())));
        account.MapPost("/logout", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                store.Sessions.Remove(ctx.Session());
            return Results.NoContent();
        });
        account.MapPost("/logout-all", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                store.Sessions.RemoveAll(s => s.UserId == ctx.User().Id);
            return Results.NoContent();
        });
        account.MapGet("/sessions", (HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return Results.Ok(store.Sessions.Where(s => s.UserId == ctx.User().Id).Select(s => new
                {
                    s.Id, s.DeviceName, s.IpAddress, s.LastSeenAt, IsCurrent = s == ctx.Session()
                }).ToList());
        });
        account.MapDelete("/sessions/{id:guid}", (Guid id, HttpContext ctx, StubStore store) =>
        {
            lock (store.Gate)
                return store.Sessions.RemoveAll(s => s.Id == id && s.UserId == ctx.User().Id) > 0
                    ? Results.NoContent()
                    : StubAuth.Error("Сессия не найдена.", 404);
        });
        account.MapPost("/change-password", (ChangePasswordRequest r, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            if ((r.NewPassword ?? "").Length < 6)
                return StubAuth.Error("Новый пароль слишком короткий.");
            lock (store.Gate)
            {
                if (user.PasswordHash != StubStore.Hash(r.CurrentPassword ?? ""))
                    return StubAuth.Error("Текущий пароль неверен.");
                user.PasswordHash = StubStore.Hash(r.NewPassword!);
            }
            return Results.NoContent();
        });
        account.MapPost("/resend-verification", () => Results.NoContent());
        account.MapGet("/export", (HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
                return Results.Ok(new { profile = Profile(user), transactions = user.Transactions.ToList() });
        });
        account.MapPost("/delete-request", (PasswordRequest r, HttpContext ctx, StubStore store) =>
        {
            var user = ctx.User();
            lock (store.Gate)
            {
                if (user.PasswordHash != StubStore.Hash(r.Password ?? ""))
                    return StubAuth.Error("Неверный пароль.");
                user.DeletionRequested = true;
            }
            return Results.NoContent();
        });
    }

    private static object Profile(StubUser u) => new
    {
        u.Id, u.Email, u.FullName, u.EmailConfirmed, BallotBalance = u.Balance
    };

    private static object AuthResponse(StubUser user, StubSession session) => new
    {
        session.AccessToken, session.RefreshToken, User = Profile(user)
    };
}
