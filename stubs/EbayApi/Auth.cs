// Stand-in for eBay's REST APIs and OAuth pages (for tests and local runs): consent page, token grants,
// signing keys and the check of signed requests, the notification key and a signed account-deletion notification.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;

internal static class Auth
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    static string NewToken(string prefix) => prefix + Base64UrlTextEncoder.Encode(RandomNumberGenerator.GetBytes(36));

    static IResult Page(string message) => Results.Content($"<!DOCTYPE html><html><body><h1>Invalid request</h1><p>{WebUtility.HtmlEncode(message)}</p></body></html>", "text/html", Encoding.UTF8, 400);

    static IResult OAuthError(int status, string error, string description) => Api.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, status);

    static string Issue(State st, string kind, string clientId, string userId, string scope, int seconds = 7200)
    {
        var token = NewToken($"v^1.1#{kind[0]}^1#");
        st.Tokens[token] = new Token { Kind = kind, ClientId = clientId, UserId = userId, Scope = scope, Expires = DateTime.UtcNow.AddSeconds(seconds) };
        return token;
    }

    public static void Map(Api api)
    {
        var st = api.St;

        // consent: the app's consenting seller grants at once, then back to the accept URL of the RuName
        api.On("GET", "/oauth2/authorize", Access.Open, r =>
        {
            if (r.Q("client_id") is not { } id || !st.Apps.TryGetValue(id, out var a)) return Page("Unknown client_id.");
            if (r.Q("redirect_uri") != a.RuName) return Page("The redirect_uri is not the RuName of this application.");
            if (r.Q("response_type") != "code") return Page("response_type must be 'code'.");
            if (a.ConsentUserId == null || !st.Sellers.ContainsKey(a.ConsentUserId)) return Page("No seller consents to this application.");
            var code = Issue(st, "code", id, a.ConsentUserId, r.Q("scope") ?? "", 300);
            st.Tokens[code].RedirectUri = a.RuName;
            var query = new Dictionary<string, string> { ["state"] = r.Q("state"), ["code"] = code, ["expires_in"] = "299" };
            return Results.Redirect(QueryHelpers.AddQueryString(a.AcceptUrl, query.Where(p => p.Value != null)));
        });

        api.On("POST", "/identity/v1/oauth2/token", Access.Open, r =>
        {
            var basic = r.H("Authorization") ?? "";
            string[] pair = null;
            if (basic.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..].Trim())).Split(':', 2); } catch (FormatException) { }
            if (pair is not { Length: 2 } || !st.Apps.TryGetValue(pair[0], out var a) || a.ClientSecret != pair[1])
                return OAuthError(401, "invalid_client", "client authentication failed");
            r.App = a;
            Api.Count(r);
            var form = QueryHelpers.ParseQuery(Encoding.UTF8.GetString(r.Raw));
            string F(string k) => form.TryGetValue(k, out var v) ? v.ToString().Blank() : null;
            Token t = null;
            bool Valid(string value, string kind) => value != null && st.Tokens.TryGetValue(value, out t) && t.Kind == kind && !t.Used
                && t.ClientId == a.ClientId && t.Expires > DateTime.UtcNow;
            switch (F("grant_type"))
            {
                case "authorization_code":
                    if (!Valid(F("code"), "code") || t.RedirectUri != F("redirect_uri"))
                        return OAuthError(400, "invalid_grant", "the provided authorization grant code is invalid or was issued to another client");
                    t.Used = true;
                    return Api.Json(new JsonObject
                    {
                        ["access_token"] = Issue(st, "user", a.ClientId, t.UserId, t.Scope), ["expires_in"] = 7200,
                        ["refresh_token"] = Issue(st, "refresh", a.ClientId, t.UserId, t.Scope, 47304000), ["refresh_token_expires_in"] = 47304000,
                        ["token_type"] = "User Access Token"
                    });
                case "refresh_token":
                    if (!Valid(F("refresh_token"), "refresh"))
                        return OAuthError(400, "invalid_grant", "the provided authorization refresh token is invalid or was issued to another client");
                    return Api.Json(new JsonObject { ["access_token"] = Issue(st, "user", a.ClientId, t.UserId, F("scope") ?? t.Scope), ["expires_in"] = 7200, ["token_type"] = "User Access Token" });
                case "client_credentials":
                    return Api.Json(new JsonObject { ["access_token"] = Issue(st, "app", a.ClientId, null, F("scope") ?? ""), ["expires_in"] = 7200, ["token_type"] = "Application Access Token" });
                default:
                    return OAuthError(400, "unsupported_grant_type", "grant type in request is not supported by the authorization server");
            }
        });

        api.On("POST", "/developer/key_management/v1/signing_key", Access.App, r =>
        {
            var cipher = r.Obj().S("signingKeyCipher");
            // Only RSA is accepted in this stub, while eBay's Key Management API also creates
            // signing keys with the ED25519 cipher.
            if (!"RSA".Equals(cipher, StringComparison.OrdinalIgnoreCase))
                throw r.Fail(400, 195001, $"The signing key cipher '{cipher}' is not supported; use RSA.", ("signingKeyCipher", cipher));
            using var rsa = RSA.Create(2048);
            var now = DateTimeOffset.UtcNow;
            var key = new SigningKey { Id = Guid.NewGuid().ToString("N"), ClientId = r.App.ClientId, PublicKey = rsa.ExportSubjectPublicKeyInfo(), Created = now.ToUnixTimeSeconds(), Expires = now.AddYears(3).ToUnixTimeSeconds() };
            // The jwe here is random text that serves only as the lookup key into the signing keys
            // held in state, unlike eBay, whose jwe carries the key material in encrypted form.
            key.Jwe = NewToken("eyJ") + "." + NewToken(""); // opaque to callers
            st.SigningKeys[key.Jwe] = key;
            return Api.Json(new JsonObject
            {
                ["signingKeyId"] = key.Id, ["signingKeyCipher"] = "RSA", ["publicKey"] = Convert.ToBase64String(key.PublicKey),
                ["privateKey"] = Convert.ToBase64String(rsa.ExportPkcs8PrivateKey()), ["jwe"] = key.Jwe, ["creationTime"] = key.Created, ["expirationTime"] = key.Expires
            });
        });

        api.On("GET", "/commerce/notification/v1/public_key/{publicKeyId}", Access.App, r => r.Route("publicKeyId") != st.NotificationKeyId
            ? throw r.Fail(404, 195000, "Public key not found.", ("public_key_id", r.Route("publicKeyId")))
            : Api.Json(new JsonObject
            {
                ["algorithm"] = "ECDSA", ["digest"] = "SHA1",
                ["key"] = "-----BEGIN PUBLIC KEY-----" + Convert.ToBase64String(st.NotificationKey.ExportSubjectPublicKeyInfo()) + "-----END PUBLIC KEY-----"
            }));

        api.On("POST", "/__standin/apps/{clientId}/call-limit", Access.Open, r =>
        {
            var a = st.Apps.GetValueOrDefault(r.Route("clientId")) ?? throw r.Fail(404, 2002, "Unknown application.");
            a.CallLimit = J.Int(r.Obj()["limit"]);
            a.WindowSeconds = J.Dec(r.Obj().S("windowSeconds")) is > 0 and var w ? (double)w : 1;
            (a.Calls, a.WindowStart) = (0, default);
            return Api.Json(J.O(new { a.ClientId, limit = a.CallLimit, a.WindowSeconds }));
        });

        // builds, signs and (when a url is given) delivers eBay's MARKETPLACE_ACCOUNT_DELETION notification
        api.WebApp.MapPost("/__standin/notifications/account-deletion", async (HttpContext c) =>
        {
            var req = await JsonNode.ParseAsync(c.Request.Body);
            string body, header;
            lock (st)
            {
                var username = req.S("username") ?? "";
                var userId = req.S("userId") ?? st.Sellers.Values.FirstOrDefault(s => s.Username == username)?.UserId ?? "u" + st.Next();
                var now = J.Now();
                body = J.O(new
                {
                    metadata = new { topic = "MARKETPLACE_ACCOUNT_DELETION", schemaVersion = "1.0", deprecated = false },
                    notification = new
                    {
                        notificationId = Guid.NewGuid().ToString(), eventDate = now, publishDate = now, publishAttemptCount = 1,
                        data = new { username, userId, eiasToken = Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(userId))) }
                    }
                }).Text();
                var signature = st.NotificationKey.SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.SHA1, DSASignatureFormat.Rfc3279DerSequence);
                header = Convert.ToBase64String(Encoding.UTF8.GetBytes(J.O(new { alg = "ECDSA", kid = st.NotificationKeyId, signature = Convert.ToBase64String(signature), digest = "SHA1" }).Text()));
            }
            int? status = null;
            string error = null;
            if (req.S("url") is { } url)
                try
                {
                    using var msg = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
                    msg.Headers.TryAddWithoutValidation("x-ebay-signature", header);
                    status = (int)(await Http.SendAsync(msg)).StatusCode;
                }
                catch (Exception e) { error = e.Message; }
            return Api.Json(J.O(new { body, signature = header, status, error }));
        });
    }

    /// <summary>Checks the signature headers of a Post-Order call (required for EU/UK sellers, else only when present),
    /// rebuilding the signature base the way the plugin's EbaySigner.Sign builds it.</summary>
    public static void VerifySignature(Req r)
    {
        string jwe = r.H("x-ebay-signature-key"), input = r.H("Signature-Input"), signature = r.H("Signature");
        Fail Bad(string why) => r.Fail(401, 215003, "The signature is invalid: " + why);
        if (jwe == null || input == null || signature == null)
        {
            if (!r.Seller.MustSign && jwe == null && input == null && signature == null) return;
            throw r.Fail(401, 215001, $"The signature is missing: x-ebay-signature-key, Signature-Input, Signature (and Content-Digest on bodies) are required{(r.Seller.MustSign ? " for sellers registered on " + r.Seller.Marketplace : "")}.");
        }
        if (!r.St.SigningKeys.TryGetValue(jwe, out var key) || key.ClientId != r.App.ClientId || key.Expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw r.Fail(401, 215002, "The signature is invalid: the x-ebay-signature-key was not issued to this application or has expired.");
        var parameters = input[(input.IndexOf('=') + 1)..].Trim();
        var m = Regex.Match(parameters, @"^\(([^)]*)\).*;created=(\d+)");
        if (!m.Success) throw Bad("Signature-Input cannot be read.");
        // the Signature's value is found by the label its Signature-Input gives
        var label = input.Split('=')[0].Trim();
        if (!signature.TrimStart().StartsWith(label + "=", StringComparison.Ordinal)) throw Bad($"Signature has no value labelled '{label}' as in Signature-Input.");
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - long.Parse(m.Groups[2].Value)) > 300) throw Bad("'created' is more than 5 minutes from now.");
        var components = Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\"").Select(x => x.Groups[1].Value).ToList();
        var needed = new List<string> { "x-ebay-signature-key", "@method", "@path", "@authority" };
        if (r.Raw.Length > 0)
        {
            needed.Add("content-digest");
            if (r.H("Content-Digest") != "sha-256=:" + Convert.ToBase64String(SHA256.HashData(r.Raw)) + ":") throw Bad("Content-Digest is missing or does not match the body.");
        }
        // component names are lower-case, as RFC 9421 and eBay's examples give them
        if (needed.FirstOrDefault(n => !components.Contains(n)) is { } missing) throw Bad($"\"{missing}\" is not signed.");
        byte[] sig;
        try { sig = Convert.FromBase64String(signature[(signature.IndexOf('=') + 1)..].Trim().Trim(':')); }
        catch (FormatException) { throw Bad("Signature is not base64."); }
        // The stored key is always imported as RSA and checked with PKCS#1 v1.5 padding over
        // SHA-256, so this stub verifies no ED25519 signatures, unlike eBay, which accepts
        // signatures made with ED25519 keys.
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(key.PublicKey, out _);
        // @authority: the host the plugin called (X-Forwarded-Host when the host's handler rewrote it), else Host
        foreach (var authority in new[] { r.H("X-Forwarded-Host"), r.Http.Request.Host.Value }.Where(a => a != null).Distinct())
        {
            var lines = components.Select(name => $"\"{name}\": " + (name.ToLowerInvariant() switch
            {
                "@method" => r.Http.Request.Method.ToUpperInvariant(),
                "@path" => Api.RawTarget(r.Http),
                "@authority" => authority,
                _ => r.H(name) ?? ""
            })).Append("\"@signature-params\": " + parameters);
            if (rsa.VerifyData(Encoding.UTF8.GetBytes(string.Join("\n", lines)), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return;
        }
        throw Bad("it does not verify with the public key of the x-ebay-signature-key.");
    }
}
