// Stand-in for the Butler authorization server, which can't be had here: discovery, a key set and a
// token endpoint for the client credentials and token exchange grants, with JWTs signed by a key made
// at start. Settings: --ClientId, --ClientSecret, --TokenLifetimeSeconds (3600 when not given), --urls.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var clientId = app.Configuration["ClientId"];
var clientSecret = app.Configuration["ClientSecret"];
var lifetime = app.Configuration.GetValue("TokenLifetimeSeconds", 3600);
const string TokenExchange = "urn:ietf:params:oauth:grant-type:token-exchange", AccessTokenType = "urn:ietf:params:oauth:token-type:access_token";
using var key = RSA.Create(2048);

string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}/";
IResult Error(int status, string error, string description) => Results.Json(new { error, error_description = description }, statusCode: status);
string Sign(JsonObject claims)
{
    var content = Base64Url.EncodeToString("""{"alg":"RS256","typ":"JWT","kid":"butler"}"""u8) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
    return content + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(content), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
}
// The claims of an unexpired JWT, or null; with signed set, only of one that this server signed.
JsonNode? Read(string? token, bool signed)
{
    if (token?.Split('.') is not [var header, var payload, var signature]) return null;
    try
    {
        if (signed && !key.VerifyData(Encoding.ASCII.GetBytes(header + "." + payload), Base64Url.DecodeFromChars(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;
        var claims = JsonNode.Parse(Base64Url.DecodeFromChars(payload));
        return claims?["exp"]?.GetValue<long>() > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
    }
    catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException) { return null; }
}

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new Dictionary<string, object>
{
    ["issuer"] = Issuer(request),
    ["token_endpoint"] = Issuer(request) + "token",
    ["jwks_uri"] = Issuer(request) + "jwks",
    ["grant_types_supported"] = new[] { "client_credentials", TokenExchange },
    ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post" },
}));
app.MapGet("/jwks", () =>
{
    var parameters = key.ExportParameters(false);
    return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = "butler", n = Base64Url.EncodeToString(parameters.Modulus), e = Base64Url.EncodeToString(parameters.Exponent) } } });
});
app.MapPost("/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["client_id"] != clientId || form["client_secret"] != clientSecret) return Error(401, "invalid_client", "Unknown client or wrong secret.");
    var claims = new JsonObject
    {
        ["iss"] = Issuer(request), ["client_id"] = clientId, ["jti"] = Guid.NewGuid().ToString("N"),
        ["exp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + lifetime,
    };
    switch (form["grant_type"].ToString())
    {
        case "client_credentials":
            claims["sub"] = clientId;
            claims["scope"] = form["scope"].ToString();
            if (form.TryGetValue("legacy_audience", out var legacyAudience)) claims["aud"] = legacyAudience.ToString();
            return Results.Json(new { access_token = Sign(claims), token_type = "Bearer", expires_in = lifetime });
        case TokenExchange:
            if (Read(form["actor_token"], signed: true) is null) return Error(400, "invalid_grant", "The actor token is not a live token of this server.");
            if (Read(form["subject_token"], signed: false) is not { } subject) return Error(400, "invalid_grant", "The subject token is expired or not a JWT.");
            claims["sub"] = subject["sub"]?.DeepClone();
            claims["aud"] = form["audience"].ToString();
            claims["act"] = new JsonObject { ["sub"] = clientId };
            return Results.Json(new { access_token = Sign(claims), issued_token_type = AccessTokenType, token_type = "Bearer", expires_in = lifetime });
        default:
            return Error(400, "unsupported_grant_type", $"Grant type '{form["grant_type"]}' is not supported.");
    }
});
app.Run();
