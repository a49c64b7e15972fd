/*
 * Covers licence tokens, offline evaluation of a stored licence at a fixed instant, and the
 * manager's activate and refresh calls. Tokens are built locally: the payload is serialized as
 * web-style JSON and signed with a throwaway P-256 key in fixed-width form, and both parts are
 * base64url-encoded and joined by a dot. The network tests run a local HttpListener that refuses
 * every request, and they keep the store file in a temporary directory that is deleted afterwards.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalvaNo.Core.Licensing;

namespace RalvaNo.Core.Tests;

public class LicensingTests
{
    // The program's own public key (RalvaNo.App/src/Services/LicensePublicKey.cs).
    private const string ProgramPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEC+CjJHeSw+DFGiXiOkPUdRbSUVzB\r\n" +
        "t+ZBEylS+VYnpZYXcBo4zdLWPb3iIprUXxXtBsiARoO96A18tIiYOYrbvw==\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// A fixed instant, so the time arithmetic in Evaluate gives the same result on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit makes a new instance per test, so each test signs with its own key.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private string Token(LicensePayload p, ECDsa? signer = null)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(p, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var sig = (signer ?? _key).SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Base64Url.EncodeToString(data) + "." + Base64Url.EncodeToString(sig);
    }

    /// <summary>
    /// By default the licence is valid 5 days past Now and is bound to "M1", the machine id the
    /// tests pass to Evaluate.
    /// </summary>
    private static LicensePayload Payload(double validDays = 5, double? expiresDays = null, string machine = "M1") => new()
    {
        LicenseKey = "KEY-1", Customer = "Cliente", MachineId = machine,
        ValidUntil = Now.AddDays(validDays),
        LicenseExpiresAt = expiresDays is { } d ? Now.AddDays(d) : null,
    };

    [Theory]
    [InlineData("none", LicenseState.NotActivated, "não está ativado")]
    [InlineData("otherkey", LicenseState.Invalid, "inválido")]
    [InlineData("othermachine", LicenseState.Invalid, "outro computador")]
    [InlineData("clockback", LicenseState.Invalid, "Relógio")]
    [InlineData("licenceexpired", LicenseState.LicenseExpired, "expirou")]
    [InlineData("offlineexpired", LicenseState.Expired, "Prazo offline")]
    [InlineData("fresh", LicenseState.Valid, "validada online")]
    [InlineData("grace", LicenseState.OfflineGrace, "faltam 3 dias")]
    [InlineData("lastday", LicenseState.OfflineGrace, "menos de 24 horas")]
    public void EvaluatorBranches(string scenario, LicenseState state, string message)
    {
        // The last online check was one hour ago; "grace" uses 13 hours and "lastday" has no check
        // at all.
        var fresh = Now.AddHours(-1);
        var stored = scenario switch
        {
            "none" => new StoredLicense(),
            "otherkey" => new StoredLicense { Token = Token(Payload(), ECDsa.Create(ECCurve.NamedCurves.nistP256)) },
            "othermachine" => new StoredLicense { Token = Token(Payload(machine: "m1")) },
            "clockback" => new StoredLicense { Token = Token(Payload()), LastOnlineCheck = fresh, LastSeen = Now.AddHours(7) },
            // the end date wins even with offline time left
            "licenceexpired" => new StoredLicense { Token = Token(Payload(expiresDays: 0)), LastOnlineCheck = fresh },
            "offlineexpired" => new StoredLicense { Token = Token(Payload(validDays: -0.01)), LastOnlineCheck = fresh },
            "fresh" => new StoredLicense { Token = Token(Payload()), LastOnlineCheck = fresh },
            "grace" => new StoredLicense { Token = Token(Payload(validDays: 2.2)), LastOnlineCheck = Now.AddHours(-13) },
            _ => new StoredLicense { Token = Token(Payload(validDays: 0.8)) },
        };

        var status = LicenseEvaluator.Evaluate(stored, "M1", _key, Now);

        Assert.Equal(state, status.State);
        Assert.Contains(message, status.Message);
        // Only Valid and OfflineGrace allow use.
        Assert.Equal(state is LicenseState.Valid or LicenseState.OfflineGrace, status.AllowsUse);
        Assert.Equal(scenario == "lastday", status.IsCritical);
    }

    [Theory]
    [InlineData("abc")]
    [InlineData("!!.!!")]
    public void MalformedTokensAreRefusedWithoutThrowing(string token)
        => Assert.Null(LicenseTokenCodec.Verify(token, _key));

    [Fact]
    public void ATokenSignedByAnotherKeyIsRefusedUnderTheProgramKey()
    {
        var token = Token(Payload());
        Assert.NotNull(LicenseTokenCodec.Verify(token, _key));
        // The same token verifies under _key but not under the key loaded from ProgramPem, and
        // evaluating it under that key gives Invalid.
        using var program = LicenseTokenCodec.LoadPublicKey(ProgramPem);
        Assert.Null(LicenseTokenCodec.Verify(token, program));
        Assert.Equal(LicenseState.Invalid,
            LicenseEvaluator.Evaluate(new StoredLicense { Token = token }, "M1", program, Now).State);
    }

    /// <summary>
    /// Returns the fixed id "M1", which the test payloads are bound to.
    /// </summary>
    private sealed class Machine : IMachineIdProvider
    {
        public string GetMachineId() => "M1";
        public string GetMachineName() => "PC";
    }

    /// <summary>A licence server on 127.0.0.1 that refuses every request with a fixed JSON error.</summary>
    private sealed class RefusingServer : IDisposable
    {
        private readonly HttpListener _http = new();
        public List<(string Path, string Body)> Requests { get; } = [];
        public Uri Url { get; }

        public RefusingServer(string code)
        {
            // Binds port 0 to let the OS pick a free port, then releases it so that HttpListener
            // can listen on that number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = new Uri($"http://127.0.0.1:{port}/");
            _http.Prefixes.Add(Url.ToString());
            _http.Start();
            // Runs in the background: it records each path and body under a lock, because the test
            // thread reads Requests, and answers 403 with a JSON error carrying the given code.
            _ = Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once Dispose has closed the listener, which ends the
                    // loop.
                    try { ctx = await _http.GetContextAsync(); } catch { return; }
                    using (var reader = new StreamReader(ctx.Request.InputStream))
                        lock (Requests) Requests.Add((ctx.Request.Url!.AbsolutePath, reader.ReadToEnd()));
                    var body = Encoding.UTF8.GetBytes($"{{\"success\":false,\"error\":\"Recusado.\",\"code\":\"{code}\"}}");
                    ctx.Response.StatusCode = 403;
                    ctx.Response.ContentType = "application/json";
                    ctx.Response.OutputStream.Write(body);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _http.Close();
    }

    [Fact]
    public async Task ActivationRefusedByTheServerLeavesTheMachineNotActivated()
    {
        var dir = Directory.CreateTempSubdirectory("ralvano-lic-");
        try
        {
            using var server = new RefusingServer(LicenseErrorCodes.NotFound);
            var store = new LicenseStore(Path.Combine(dir.FullName, "license.json"));
            using var program = LicenseTokenCodec.LoadPublicKey(ProgramPem);
            var manager = new LicenseManager(store, new LicenseClient(new HttpClient(), server.Url), new Machine(), program, "1.0");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            // The request body holds "KEY-9" without the surrounding spaces, so the key is trimmed
            // before it is sent.
            var response = await manager.ActivateAsync("  KEY-9  ", cts.Token);

            Assert.False(response.Success);
            Assert.Equal("Recusado.", response.Error);
            Assert.Equal(LicenseErrorCodes.NotFound, response.Code);
            Assert.Equal(LicenseState.NotActivated, manager.Current.State);
            // A refused activation leaves no token in the store.
            Assert.Null(store.Load().Token);
            var (path, body) = Assert.Single(server.Requests);
            Assert.Equal("/api/v1/activate", path);
            Assert.Contains("\"KEY-9\"", body);
            Assert.Contains("\"M1\"", body);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public async Task ARevokedLicenceIsRemovedOnRefresh()
    {
        var dir = Directory.CreateTempSubdirectory("ralvano-lic-");
        try
        {
            using var server = new RefusingServer(LicenseErrorCodes.Revoked);
            var store = new LicenseStore(Path.Combine(dir.FullName, "license.json"));
            var payload = Payload();
            // The manager reads the real clock, so the payload is set relative to UtcNow, not Now.
            payload.ValidUntil = DateTimeOffset.UtcNow.AddDays(5);
            store.Save(new StoredLicense { Token = Token(payload), LastOnlineCheck = DateTimeOffset.UtcNow.AddDays(-1) });
            var manager = new LicenseManager(store, new LicenseClient(new HttpClient(), server.Url), new Machine(), _key, "1.0");
            // A last check one day ago puts the licence in grace and makes a refresh due.
            Assert.Equal(LicenseState.OfflineGrace, manager.Current.State);
            Assert.True(manager.ShouldRefresh());
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

            // A Revoked answer makes the refresh fail, clears the stored token and leaves the
            // state NotActivated.
            Assert.False(await manager.TryRefreshAsync(cts.Token));

            Assert.Equal("/api/v1/refresh", Assert.Single(server.Requests).Path);
            Assert.Equal(LicenseState.NotActivated, manager.Current.State);
            Assert.Null(store.Load().Token);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void EvaluateNeverMovesLastSeenBack()
    {
        var dir = Directory.CreateTempSubdirectory("ralvano-lic-");
        try
        {
            var store = new LicenseStore(Path.Combine(dir.FullName, "license.json"));
            // LastSeen is two hours ahead of the real clock; after Evaluate with no client the
            // store must still hold that later value.
            var ahead = DateTimeOffset.UtcNow.AddHours(2);
            store.Save(new StoredLicense { Token = Token(Payload()), LastSeen = ahead });
            new LicenseManager(store, null, new Machine(), _key, "1.0").Evaluate();
            Assert.Equal(ahead, store.Load().LastSeen);
        }
        finally { dir.Delete(true); }
    }
}
