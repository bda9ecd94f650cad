// Stand-in for the product's API server (see README): bearer-token check for the user endpoints.
namespace ZenveVan.ApiStub;

public static class StubAuth
{
    private const string UserKey = "stub.user";
    private const string SessionKey = "stub.session";

    /// <summary>A group whose endpoints answer 401 without a known bearer token.</summary>
    public static RouteGroupBuilder MapUserGroup(this IEndpointRouteBuilder app, string prefix) =>
        app.MapGroup(prefix).AddEndpointFilter(async (ctx, next) =>
        {
            var store = ctx.HttpContext.RequestServices.GetRequiredService<StubStore>();
            var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
            lock (store.Gate)
            {
                var session = store.Sessions.FirstOrDefault(s => s.AccessToken == token);
                var user = session is null ? null : store.FindUser(session.UserId);
                if (session is null || user is null)
                    return Results.Json(new { message = "Сессия истекла. Войдите снова." }, statusCode: 401);
                session.LastSeenAt = DateTime.UtcNow;
                ctx.HttpContext.Items[UserKey] = user;
                ctx.HttpContext.Items[SessionKey] = session;
            }
            return await next(ctx);
        });

    public static StubUser User(this HttpContext ctx) => (StubUser)ctx.Items[UserKey]!;

    public static StubSession Session(this HttpContext ctx) => (StubSession)ctx.Items[SessionKey]!;

    public static IResult Error(string message, int status = 400) =>
        Results.Json(new { message }, statusCode: status);
}
