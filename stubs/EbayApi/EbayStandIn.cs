// Stand-in for eBay's REST APIs and OAuth pages (for tests and local runs): the web application, request
// plumbing, authorization of the calls, call limits and eBay's error bodies.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

public static class EbayStandIn
{
    /// <summary>Builds the stand-in. Settings: SeedFile (default stubs/EbayApi/seed.json under the current folder or
    /// the content root, else seed.json next to the assembly), PublicUrl (base of Location headers and hrefs;
    /// default: the address the request came to).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var seed = app.Configuration["SeedFile"] ?? Path.Combine("stubs", "EbayApi", "seed.json");
        var file = new[] { Path.GetFullPath(seed), Path.Combine(app.Environment.ContentRootPath, seed), Path.Combine(AppContext.BaseDirectory, seed),
                Path.Combine(AppContext.BaseDirectory, "seed.json") }.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("eBay stand-in seed not found", seed);
        var st = State.Load(file);
        st.PublicUrl = app.Configuration["PublicUrl"]?.TrimEnd('/');

        app.Use((ctx, next) =>
        {
            ctx.Response.Headers["x-ebay-request-id"] = Guid.NewGuid().ToString("N");
            return next();
        });
        app.UseRouting();
        var api = new Api(app, st);
        Auth.Map(api);
        Account.Map(api);
        Inventory.Map(api);
        Orders.Map(api);
        app.MapGet("/__standin/state", () => { lock (st) return Api.Json(st.Dump()); });
        app.MapFallback((HttpContext c) => Api.NotFound(c));
        return app;
    }
}

internal enum Access { Open, User, App, Any, PostOrder }

/// <summary>An eBay error answer, thrown from inside a handler.</summary>
internal sealed class Fail(int status, JsonNode body) : Exception(body.ToJsonString())
{
    public int Status => status;
    public JsonNode Body => body;
}

/// <summary>One call: the raw body, the caller (application, seller) and helpers to read it.</summary>
internal sealed class Req
{
    public HttpContext Http;
    public byte[] Raw;
    public State St;
    public App App;
    public Seller Seller;
    public bool PostOrder;
    JsonObject body;

    public string Route(string name) => Http.Request.RouteValues[name]?.ToString();
    public string Q(string name) => Http.Request.Query[name].ToString().Blank();
    public string H(string name) => Http.Request.Headers[name].ToString().Blank();
    public string BaseUrl => St.PublicUrl ?? $"{Http.Request.Scheme}://{Http.Request.Host}";

    /// <summary>The body as a JSON object; 400 when it is missing or not JSON.</summary>
    public JsonObject Obj()
    {
        try { return body ??= JsonNode.Parse(Raw) as JsonObject ?? throw Fail(400, 2004, "A JSON object body is required."); }
        catch (JsonException e) { throw Fail(400, 2004, "The request body is not valid JSON: " + e.Message); }
    }

    /// <summary>An eBay error; the domain follows the API of the path (ACCESS for 401/403/429).</summary>
    public Fail Fail(int status, long id, string message, params (string, string)[] ps)
    {
        var seg = Http.Request.Path.Value!.Split('/');
        var domain = status is 401 or 403 or 429 ? "ACCESS" : PostOrder ? "API_POSTORDER" : seg[1] == "__standin" ? "STANDIN" : "API_" + seg[2].ToUpperInvariant();
        return new(status, Api.Errors(PostOrder, Api.Error(id, domain, message, null, PostOrder, ps)));
    }
}

internal sealed class Api(WebApplication app, State st)
{
    public State St => st;
    public WebApplication WebApp => app;

    public static IResult Json(JsonNode node, int status = 200) => Results.Content(node.Text(), "application/json", null, status);
    public static IResult Empty(int status) => Results.StatusCode(status);

    public static JsonObject Error(long id, string domain, string message, string longMessage = null, bool postOrder = false, params (string Name, string Value)[] ps)
    {
        var e = new JsonObject { ["errorId"] = id, ["domain"] = domain, ["category"] = "REQUEST", ["message"] = message, ["longMessage"] = longMessage ?? message };
        if (ps.Length > 0)
            e[postOrder ? "parameter" : "parameters"] = new JsonArray(ps.Select(p => (JsonNode)new JsonObject { ["name"] = p.Name, ["value"] = p.Value }).ToArray());
        return e;
    }

    public static JsonObject Errors(bool postOrder, params JsonObject[] errors) => new() { [postOrder ? "error" : "errors"] = new JsonArray(errors) };

    public static IResult NotFound(HttpContext c) => Json(Errors(false, Error(2002, "ACCESS", "Resource not found", $"No resource for {c.Request.Method} {c.Request.Path} on {Host(c)}.")), 404);

    /// <summary>The eBay host the call was sent to (kept by the host's redirect in X-Forwarded-Host), else the stand-in's own.</summary>
    static string Host(HttpContext c) => c.Request.Headers["X-Forwarded-Host"].ToString().Blank() ?? c.Request.Host.Host;

    /// <summary>Whether the eBay host serves the path, as eBay's do: Identity and Key Management on apiz, the consent page on
    /// auth, the other APIs on api. Calls made to the stand-in's own address are served.</summary>
    static bool Serves(HttpContext c)
    {
        var (host, path) = (Host(c), c.Request.Path.Value!);
        if (!host.EndsWith(".ebay.com", StringComparison.OrdinalIgnoreCase)) return true;
        var prefix = path.StartsWith("/commerce/identity/") || path.StartsWith("/developer/key_management/") ? "apiz." : path == "/oauth2/authorize" ? "auth." : "api.";
        return host.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The scopes of which a user token needs one for the call (null when the API asks for no more than the base scope).</summary>
    static string[] NeededScopes(HttpContext c)
    {
        const string Scope = "https://api.ebay.com/oauth/api_scope/";
        var path = c.Request.Path.Value!;
        if (path.StartsWith("/commerce/identity/")) return [Scope + "commerce.identity.readonly"];
        if (path.Split('/') is not [_, "sell", var api, ..] || api is not ("account" or "inventory" or "fulfillment")) return null;
        return HttpMethods.IsGet(c.Request.Method) ? [Scope + "sell." + api, Scope + "sell." + api + ".readonly"] : [Scope + "sell." + api];
    }

    /// <summary>Maps a route whose handler runs under the state lock after the caller is authorized.</summary>
    public void On(string verb, string pattern, Access access, Func<Req, IResult> handler) =>
        app.MapMethods(pattern, [verb], async (HttpContext c) =>
        {
            using var ms = new MemoryStream();
            await c.Request.Body.CopyToAsync(ms);
            var r = new Req { Http = c, Raw = ms.ToArray(), St = st, PostOrder = access == Access.PostOrder };
            if (!Serves(c)) return NotFound(c);
            lock (st)
                try
                {
                    Authorize(r, access);
                    return handler(r);
                }
                catch (Fail f) { return Json(f.Body, f.Status); }
        });

    void Authorize(Req r, Access access)
    {
        if (access == Access.Open) return;
        var auth = r.H("Authorization") ?? "";
        var value = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..]
            : access == Access.PostOrder && auth.StartsWith("IAF ", StringComparison.OrdinalIgnoreCase) ? auth[4..] : null;
        if (value == null || !st.Tokens.TryGetValue(value.Trim(), out var t) || t.Kind is not ("user" or "app") || t.Expires < DateTime.UtcNow)
            throw r.Fail(401, 1001, "Invalid access token");
        r.App = st.Apps[t.ClientId];
        Count(r);
        var user = t.Kind == "user";
        if (access is Access.User or Access.PostOrder && !user || access == Access.App && user)
            throw r.Fail(403, 1100, $"Insufficient permissions: this call needs {(user ? "an application" : "a user")} access token.");
        if (user) r.Seller = st.Sellers[t.UserId];
        if (user && NeededScopes(r.Http) is { } scopes && !scopes.Intersect(t.Scope.Split(' ')).Any())
            throw new Fail(403, Errors(r.PostOrder, Error(1100, "ACCESS", "Access denied", "Insufficient permissions to fulfill the request.")));
        if (access != Access.PostOrder) return;
        if (r.H("X-EBAY-C-MARKETPLACE-ID") == null) throw r.Fail(400, 1702, "The X-EBAY-C-MARKETPLACE-ID header is required.");
        Auth.VerifySignature(r);
    }

    /// <summary>Counts a call of the application against its call limit (429 past it).</summary>
    public static void Count(Req r)
    {
        var a = r.App;
        if (a.CallLimit is not int limit) return;
        var now = DateTime.UtcNow;
        if (now >= a.WindowStart.AddSeconds(a.WindowSeconds)) (a.WindowStart, a.Calls) = (now, 0);
        if (++a.Calls <= limit) return;
        r.Http.Response.Headers.RetryAfter = Math.Max(1, (int)Math.Ceiling((a.WindowStart.AddSeconds(a.WindowSeconds) - now).TotalSeconds)).ToString(J.Inv);
        throw r.Fail(429, 2001, $"Too many requests: the application's call limit ({limit} per {a.WindowSeconds} s) is reached.");
    }

    /// <summary>The request target exactly as it arrived (path and query), for signatures.</summary>
    public static string RawTarget(HttpContext c) => c.Features.Get<IHttpRequestFeature>()?.RawTarget ?? c.Request.Path + c.Request.QueryString;
}
