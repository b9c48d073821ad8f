/*
 * Runs two real loopback hosts from WebHosts, shared by every WebTests case through a class
 * fixture, and calls them over HTTP and SignalR. Both hosts trust the same P-521 public key. The
 * server looks it up through IDataService by key id, and the agent reads the X and Y coordinates
 * from configuration. Tokens minted by WebHosts.Token vary the key id, signing key, lifetime and
 * role. The server host also carries the chat and voice hubs, a role-protected controller, and a
 * PNG endpoint and a text endpoint for ImageConverter.
 */
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using MeltaVel.Core;
using MeltaVel.Core.Attributes;
using MeltaVel.Core.Helpers;
using MeltaVel.Core.Hubs;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using SkiaSharp;
using Xunit;

namespace MeltaVel.Tests.CoreSuite;

/// <summary>
/// Two loopback hosts: the central server (ServerSideJwtBearerEvents, hubs, an [AuthorizeAdminOr] action, an image)
/// and the agent (CustomJwtBearerEvents with the key from Storage's settings).
/// </summary>
public sealed class WebHosts : IAsyncLifetime
{
    public const string Kid = "k1";
    /// <summary>
    /// Key signs the valid tokens and is the key both hosts trust; OtherKey signs tokens that must
    /// fail verification.
    /// </summary>
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP521), OtherKey = ECDsa.Create(ECCurve.NamedCurves.nistP521);
    public static readonly byte[] Png = MakePng();
    public WebApplication Server = null!, Agent = null!;

    public async Task InitializeAsync()
    {
        Server = await Start(typeof(ServerSideJwtBearerEvents));
        Agent = await Start(typeof(CustomJwtBearerEvents));
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        await Agent.DisposeAsync();
    }

    private async Task<WebApplication> Start(Type events)
    {
        // The public point's coordinates are base64url-encoded, the form used both in the JWK and
        // in the Storage configuration keys.
        var q = Key.ExportParameters(false).Q;
        var (x, y) = (Base64UrlEncoder.Encode(q.X), Base64UrlEncoder.Encode(q.Y));
        var b = WebApplication.CreateBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:0");
        b.Configuration["Storage:EcdsaPublicKey:X"] = x;
        b.Configuration["Storage:EcdsaPublicKey:Y"] = y;
        // DispatchProxy builds an IDataService whose every call lands in KeyStore.Invoke; the JWK
        // JSON is set on the proxy afterwards.
        var data = DispatchProxy.Create<IDataService, KeyStore>();
        ((KeyStore)(object)data).Json = JsonSerializer.Serialize(new { kty = "EC", crv = "P-521", x, y });
        // The events type is registered so the JWT handler can resolve EventsType from the
        // container.
        b.Services.AddSingleton(data).AddSingleton<Storage>().AddSingleton(events);
        b.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
        {
            // The events check signature and lifetime themselves: the handler only reads the token.
            o.EventsType = events;
            o.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = false, ValidateAudience = false, ValidateLifetime = false,
                ValidateIssuerSigningKey = false, SignatureValidator = (t, _) => new JsonWebToken(t)
            };
        });
        b.Services.AddAuthorization();
        b.Services.AddControllers().AddApplicationPart(typeof(WebHosts).Assembly);
        b.Services.AddSignalR();
        var app = b.Build();
        app.UseAuthentication();
        app.UseAuthorization();
        // Returns the identity name, which the tests expect to be the token's "name" claim.
        app.MapGet("/me", (ClaimsPrincipal u) => u.Identity!.Name).RequireAuthorization();
        app.MapGet("/img.png", () => Results.Bytes(Png, "image/png"));
        app.MapGet("/text", () => "pas une image");
        app.MapControllers();
        app.MapHub<ChatHub>("/chat");
        app.MapHub<VoiceHub>("/voice");
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Issued-at and not-before are both 30 minutes before expiry. With the default of 10 minutes,
    /// the token was issued 20 minutes ago and is valid for 10 more. With -10, it was issued 40
    /// minutes ago and expired 10 minutes ago. A null kid leaves the key id out of the header.
    /// </summary>
    public string Token(string name = "alice", string role = "user", string? kid = Kid, ECDsa? key = null, int minutes = 10) =>
        new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Claims = new Dictionary<string, object> { ["name"] = name, ["role"] = role, ["id"] = "id-" + name },
            IssuedAt = DateTime.UtcNow.AddMinutes(minutes - 30), NotBefore = DateTime.UtcNow.AddMinutes(minutes - 30),
            Expires = DateTime.UtcNow.AddMinutes(minutes),
            SigningCredentials = new SigningCredentials(new ECDsaSecurityKey(key ?? Key) { KeyId = kid }, SecurityAlgorithms.EcdsaSha512)
        });

    /// <summary>
    /// A 3 by 2 red image with one blue pixel at (2, 1), so a re-encoded copy can be checked pixel
    /// by pixel.
    /// </summary>
    private static byte[] MakePng()
    {
        using var bmp = new SKBitmap(3, 2);
        bmp.Erase(SKColors.Red);
        bmp.SetPixel(2, 1, SKColors.Blue);
        return bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>The server's key table: answers GetPublicKey for kid k1 only.</summary>
    public class KeyStore : DispatchProxy
    {
        public string Json = "";

        /// <summary>
        /// Only kid "k1" yields the JWK; any other kid yields a pair of nulls, and any other
        /// interface method throws NotSupportedException.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name == nameof(IDataService.GetPublicKey)
            ? (a![0] as string == Kid ? (Json, Kid) : ((string)null!, (string)null!))
            : throw new NotSupportedException(m.Name);
    }
}

[ApiController]
[Route("admin-or")]
public class AdminOrController : ControllerBase
{
    /// <summary>
    /// Admin passes without being listed, and the listed roles still match even though they are
    /// written with a space after the comma.
    /// </summary>
    [HttpGet]
    [AuthorizeAdminOr(Roles = "editor, moderator")]
    public string Get() => "ok";
}

public class WebTests(WebHosts hosts) : IClassFixture<WebHosts>
{
    /// <summary>
    /// The cookie is sent as "token=&lt;value&gt;", the name the JWT events read it from.
    /// </summary>
    private static async Task<HttpStatusCode> Get(WebApplication app, string path, string? bearer = null, string? cookie = null)
    {
        using var http = new HttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, app.Urls.First() + path);
        if (bearer != null) req.Headers.Add("Authorization", "Bearer " + bearer);
        if (cookie != null) req.Headers.Add("Cookie", "token=" + cookie);
        return (await http.SendAsync(req)).StatusCode;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task JwtEvents_AcceptOnlyAValidP521Token(bool serverSide)
    {
        var app = serverSide ? hosts.Server : hosts.Agent;
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + hosts.Token());
        Assert.Equal("alice", await http.GetStringAsync(app.Urls.First() + "/me"));

        Assert.Equal(HttpStatusCode.Unauthorized, await Get(app, "/me", hosts.Token(kid: null)));
        Assert.Equal(HttpStatusCode.Unauthorized, await Get(app, "/me", hosts.Token(key: hosts.OtherKey)));
        Assert.Equal(HttpStatusCode.Unauthorized, await Get(app, "/me", hosts.Token(minutes: -10)));
        // A correctly signed token with an unknown kid is refused by the server, whose key lookup
        // returns nulls. The agent accepts it because it checks against its configured key
        // whatever the kid.
        Assert.Equal(serverSide ? HttpStatusCode.Unauthorized : HttpStatusCode.OK, await Get(app, "/me", hosts.Token(kid: "k2")));
        // The cookie wins over the header, whichever of the two is the bad one.
        Assert.Equal(HttpStatusCode.OK, await Get(app, "/me", "abc", hosts.Token()));
        Assert.Equal(HttpStatusCode.Unauthorized, await Get(app, "/me", hosts.Token(), hosts.Token(key: hosts.OtherKey)));
    }

    [Theory]
    [InlineData(null, HttpStatusCode.Unauthorized)]
    [InlineData("user", HttpStatusCode.Forbidden)]
    [InlineData("admin", HttpStatusCode.OK)]
    [InlineData("moderator", HttpStatusCode.OK)]
    public async Task AuthorizeAdminOr_AdminOrListedRole(string? role, HttpStatusCode expected)
    {
        // No token gives 401, a token with an unlisted role gives 403, and admin or a listed role
        // gives 200.
        Assert.Equal(expected, await Get(hosts.Server, "/admin-or", role == null ? null : hosts.Token(role: role)));
    }

    private async Task<HubConnection> Connect(string hub, string name)
    {
        // Each connection gets a fresh token for its own user name, which SignalR sends when
        // connecting.
        var c = new HubConnectionBuilder()
            .WithUrl(hosts.Server.Urls.First() + hub, o => o.AccessTokenProvider = () => Task.FromResult<string?>(hosts.Token(name)))
            .Build();
        await c.StartAsync();
        return c;
    }

    private static Task<T> Next<T>(HubConnection c, string method, Func<object?[], T> map)
    {
        // Continuations run asynchronously, so the awaiting test code does not run inside the
        // SignalR receive callback.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler takes two arguments of any type, and only the first call counts because
        // TrySetResult ignores later ones. It is registered before any invoke, so no message is
        // missed.
        c.On(method, [typeof(object), typeof(object)], a => { tcs.TrySetResult(map(a)); return Task.CompletedTask; });
        // The ten-second bound makes a message that never arrives fail the test instead of hanging
        // it.
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ChatHub_RelaysBetweenTwoClients()
    {
        await using var a = await Connect("/chat", "alice");
        await using var b = await Connect("/chat", "bob");
        var joined = Next(a, "UserJoined", x => $"{x[0]}:{x[1]}");
        var message = Next(b, "ReceiveMessage", x => $"{x[0]}:{x[1]}");
        var offer = Next(b, "ReceiveOffer", x => $"{x[0]}:{x[1]}");
        var answer = Next(a, "ReceiveAnswer", x => $"{x[0]}:{x[1]}");
        var speaking = Next(b, "ReceiveSpeakingStatus", x => $"{x[0]}:{x[1]}");

        await a.InvokeAsync("JoinChannel", "c1");
        await b.InvokeAsync("JoinChannel", "c1");
        // The joined message carries bob's "id" claim and his connection id.
        Assert.Equal("id-bob:" + b.ConnectionId, await joined);
        await a.InvokeAsync("SendMessage", "c1", "salut");
        Assert.Equal("id-alice:salut", await message);
        await a.InvokeAsync("SendOffer", b.ConnectionId, "sdp-offer");
        // Offers and answers are addressed to one connection by id and carry the sender's
        // connection id.
        Assert.Equal(a.ConnectionId + ":sdp-offer", await offer);
        await b.InvokeAsync("SendAnswer", a.ConnectionId, "sdp-answer");
        Assert.Equal(b.ConnectionId + ":sdp-answer", await answer);
        await a.InvokeAsync("SendSpeakingStatus", "c1", true);
        Assert.Equal("id-alice:True", await speaking);
    }

    [Fact]
    public async Task VoiceHub_RelaysToOthersInChannel()
    {
        await using var a = await Connect("/voice", "alice");
        await using var b = await Connect("/voice", "bob");
        var joined = Next(a, "UserJoined", x => $"{x[0]}:{x[1]}");
        var producer = Next(b, "ReceiveProducerId", x => $"{x[0]}:{x[1]}");

        await a.InvokeAsync("JoinChannel", "v1", "u-alice");
        await b.InvokeAsync("JoinChannel", "v1", "u-bob");
        // The joined message carries the user id passed to JoinChannel together with the fixed
        // text asserted here. The producer message carries the sender's token name.
        Assert.Equal("u-bob:UserNickname", await joined);
        await a.InvokeAsync("SendProducerId", "v1", "p-42");
        Assert.Equal("alice:p-42", await producer);
    }

    [Fact]
    public async Task ImageConverter_ReencodesServedImage()
    {
        var url = hosts.Server.Urls.First();
        var base64 = await ImageConverter.ConvertImageUrlToBase64Async(url + "/img.png");
        // Default output decodes back to the same size and the same pixels.
        using var bmp = SKBitmap.Decode(Convert.FromBase64String(base64));
        Assert.Equal((3, 2, SKColors.Red, SKColors.Blue), (bmp.Width, bmp.Height, bmp.GetPixel(0, 0), bmp.GetPixel(2, 1)));
        var jpeg = await ImageConverter.ConvertImageUrlToBase64Async(url + "/img.png", SKEncodedImageFormat.Jpeg);
        // With the JPEG format requested, only the first two bytes of the output are checked.
        Assert.Equal([0xFF, 0xD8], Convert.FromBase64String(jpeg)[..2]);
        // A text body and a 404 both fail with a plain Exception; the text case also checks the
        // start of the message.
        var e = await Assert.ThrowsAsync<Exception>(() => ImageConverter.ConvertImageUrlToBase64Async(url + "/text"));
        Assert.StartsWith("Erreur lors de la conversion", e.Message);
        await Assert.ThrowsAsync<Exception>(() => ImageConverter.ConvertImageUrlToBase64Async(url + "/missing.png"));
    }
}
