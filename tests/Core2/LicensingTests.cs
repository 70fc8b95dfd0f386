/*
 * Licensing tests that run against Core2Host, where each test's handler answers every server URL
 * from one loopback port. They cover one-time-token login and refresh, silent activation that is
 * refused or returns a licence that fails validation, status derived from a stored licence,
 * machine binding followed by a datastore write, channel polling gated by revision, sync pacing,
 * and subscription sync. A test either starts SilentActivationService and then calls
 * Lifetime.Start, or calls a resolved service directly. It then checks the requests the server
 * recorded, the JSON kept in MemoryStorage, and the page awaited through RecordingMainUI.Shown
 * with a timeout.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using ATCore.Components.Licensing;
using ATCore.Components.SPOC;
using ATTray.Components;
using CLT.Defines;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Tests.Common;
using Xunit;

namespace Tests.Core2;

public class LicensingTests
{
    /// <summary>
    /// An unsigned token carrying the guid claim and exp as Unix seconds; passing an hour in the
    /// past makes it already expired.
    /// </summary>
    private static string IdentityToken(string guid, DateTimeOffset exp) =>
        Core2Host.UnsignedJwt(new JObject { ["SelsarexGUID"] = guid, ["exp"] = exp.ToUnixTimeSeconds() });

    /// <summary>
    /// Returns null for a missing key, so indexing into the result then throws rather than failing
    /// an assertion.
    /// </summary>
    private static JObject StoredJson(Core2Host host, string key) =>
        host.Global.Values.TryGetValue(key, out var v) ? JObject.Parse((string)v) : null;

    [Fact]
    public async Task NslAutoLogin_ThenRefresh_SavesIdentity()
    {
        // A refresh grant gets a token valid for an hour and r2. Any other grant, meaning the
        // first login, gets an already expired token and r1, so the later GetAccessToken has to
        // refresh.
        using var host = new Core2Host((req, resp) =>
        {
            var form = HttpUtility.ParseQueryString(req.Body);
            return form["grant_type"] == "refresh_token"
                ? new JObject { ["access_token"] = IdentityToken("guid1", DateTimeOffset.UtcNow.AddHours(1)), ["refresh_token"] = "r2", ["id_token"] = "i2", ["expires_in"] = 3600 }.ToString()
                : new JObject { ["access_token"] = IdentityToken("guid1", DateTimeOffset.UtcNow.AddHours(-1)), ["refresh_token"] = "r1", ["id_token"] = "i1", ["expires_in"] = 3600 }.ToString();
        }, new() { ["Licensing:NSL:OTTOKEN"] = "ott1" });

        // The service is started before Lifetime.Start fires ApplicationStarted, which is the
        // order a host would use.
        await host.Hosted<SilentActivationService>().StartAsync(CancellationToken.None);
        host.Lifetime.Start();
        // A successful login is expected to show the main UI with an empty page string.
        Assert.Equal("", await host.MainUI.Shown.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // Single: the login is the only token request made before GetAccessToken.
        var login = host.Server.To("/sso/oidc1/tokens").Single();
        var form = HttpUtility.ParseQueryString(login.Body);
        Assert.Equal("POST", login.Method);
        Assert.Equal("application/json", login.Headers["Accept"]);
        Assert.Equal("nsl-agent", login.Headers["User-Agent"]);
        Assert.Equal("urn:ietf:params:oauth:grant-type:token-exchange", form["grant_type"]);
        Assert.Equal("client1", form["client_id"]);
        Assert.Equal("openid email profile open_web_session", form["scope"]);
        Assert.Equal("ott1", form["subject_token"]);
        Assert.Equal("urn:ietf:params:oauth:token-type:auto_login_code", form["subject_token_type"]);
        // The guid claim from the access token is stored as accountguid in the Identity JSON.
        Assert.Equal("guid1", (string)StoredJson(host, "Identity")["accountguid"]);

        // The stored access token has expired, so asking for it refreshes the identity.
        var token = await host.Get<ISSOService>().GetAccessToken(CancellationToken.None);
        // The last token request is the refresh triggered by the expired token.
        var refresh = HttpUtility.ParseQueryString(host.Server.To("/sso/oidc1/tokens").Last().Body);
        Assert.Equal("refresh_token", refresh["grant_type"]);
        Assert.Equal("r1", refresh["refresh_token"]);
        Assert.Equal("https://redirect.test", refresh["redirect_uri"]);
        Assert.Null(refresh["client_id"]);
        Assert.Equal("r2", (string)StoredJson(host, "Identity")["oidctokens"]["refresh_token"]);
        // The token handed back is the refreshed one that is now stored.
        Assert.Equal(token, (string)StoredJson(host, "Identity")["oidctokens"]["access_token"]);
    }

    [Fact]
    public async Task NslAutoLogin_Refused_LeavesNoIdentity()
    {
        // Every request is refused with 400 and invalid_grant.
        using var host = new Core2Host((req, resp) => { resp.StatusCode = 400; return """{"error":"invalid_grant"}"""; },
            new() { ["Licensing:NSL:OTTOKEN"] = "ott1" });

        await host.Hosted<SilentActivationService>().StartAsync(CancellationToken.None);
        host.Lifetime.Start();

        Assert.Equal("license", await host.MainUI.Shown.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // A refused login must leave no Identity entry at all.
        Assert.False(host.Global.Values.ContainsKey("Identity"));
    }

    [Theory]
    [InlineData(403, "")]
    [InlineData(200, """{"data":{"Job":"PROCESSLICENSE"}}""")]
    public async Task SilentActivation_CctRefuses_NoLicenceAndLicensePage(int status, string reply)
    {
        // Both rows count as a refusal: a 403, and a 200 whose data is a single object rather than
        // the job array answered in the next test.
        using var host = new Core2Host((req, resp) => { resp.StatusCode = status; return reply; },
            new() { ["Licensing:CCT:CCTOKEN"] = "cct1" });
        // Seeded because the activation body is expected to carry it as Fingerprint.
        host.Global.setValue("Fingerprint", "fp1");

        await host.Hosted<SilentActivationService>().StartAsync(CancellationToken.None);
        host.Lifetime.Start();

        Assert.Equal("license", await host.MainUI.Shown.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // CCTUrl ends in /cloudconnect, so the activation path is appended to it.
        var request = host.Server.To("/cloudconnect/silent/v2/activate").Single();
        Assert.Equal("cct-agent", request.Headers["X-Syvenor-User-Agent"]);
        Assert.Equal("tenant1", request.Headers["X-LANVELIO-Tenant-ID"]);
        Assert.Equal("cct1", (string)JObject.Parse(request.Body)["ConnectToken"]);
        Assert.Equal("fp1", (string)JObject.Parse(request.Body)["Fingerprint"]);
        Assert.False(host.Global.Values.ContainsKey("LEAPLicense"));
    }

    /// <summary>The server publishes key "published"; the licence is unsigned or signed with another key.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task SilentActivation_LicenceJwtRejected_NotApplied(bool signedWithUnpublishedKey)
    {
        // Two independent P-256 keys. The signed licence gives kid k1, the same kid the JWKS
        // publishes, so it is refused by signature and not for a missing key.
        using var published = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = new JObject { ["subscription"] = new JObject { ["psn"] = "psn1", ["enabledState"] = "ENABLED" }, ["exp"] = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() };
        var licence = signedWithUnpublishedKey
            ? new JsonWebTokenHandler().CreateToken(payload.ToString(), new SigningCredentials(new ECDsaSecurityKey(other) { KeyId = "k1" }, SecurityAlgorithms.EcdsaSha256))
            : Core2Host.UnsignedJwt(payload);
        Core2Host host = null;
        // host is declared null first so the handler can capture it; it reads host.Server only
        // when a request arrives, which is after the constructor has returned.
        host = new Core2Host((req, resp) =>
        {
            // Both the issuer and jwks_uri are https loopback URLs, which LoopbackSchemeHandler
            // routes back to this handler.
            if (req.Url.StartsWith("/sso/oidc1/.well-known/openid-configuration"))
                return new JObject { ["issuer"] = host.Server.Https + "sso/oidc1", ["jwks_uri"] = host.Server.Https + "jwks" }.ToString();
            if (req.Url.StartsWith("/jwks"))
            {
                // false exports only the public point, whose X and Y become the base64url x and y
                // of the JWK.
                var p = published.ExportParameters(false);
                return new JObject { ["keys"] = new JArray(new JObject { ["kty"] = "EC", ["use"] = "sig", ["crv"] = "P-256", ["kid"] = "k1", ["x"] = Base64UrlEncoder.Encode(p.Q.X), ["y"] = Base64UrlEncoder.Encode(p.Q.Y) }) }.ToString();
            }
            // Every other request gets two jobs: a licence to process and a connect token for
            // binding.
            return new JObject
            {
                ["data"] = new JArray(
                    new JObject { ["Job"] = "PROCESSLICENSE", ["Data"] = new JObject { ["License"] = licence } },
                    new JObject { ["Job"] = "OXYGENBIND", ["Data"] = new JObject { ["ConnectToken"] = "ct1" } })
            }.ToString();
        }, new() { ["Licensing:CCT:CCTOKEN"] = "cct1" });
        // The declaration was split for the capture, so this using declaration still disposes host
        // when the test ends.
        using var _ = host;
        host.Global.setValue("Fingerprint", "fp1");

        await host.Hosted<SilentActivationService>().StartAsync(CancellationToken.None);
        host.Lifetime.Start();

        Assert.Equal("license", await host.MainUI.Shown.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.False(host.Global.Values.ContainsKey("LEAPLicense"));
        // The key set was fetched, and ExtractClaims yields no claims for the same licence.
        Assert.NotEmpty(host.Server.To("/jwks"));
        Assert.Empty(host.Get<JWTUtils.IJWTValidator>().ExtractClaims(licence));
    }

    /// <summary>
    /// Columns are name, enabledState (null means no licence is stored), licence service status,
    /// expected status and expected IsProductExpired. For example, the grace row has an endTime 10
    /// days past but an endTimeWithGrace 5 days ahead, giving Grace and expired true.
    /// </summary>
    public static TheoryData<string, string, HttpStatusCode, LicenseStatusType, bool> RefusedLicences => new()
    {
        { "none", null, HttpStatusCode.OK, LicenseStatusType.Unknown, false },
        { "expired", "ENABLED", HttpStatusCode.OK, LicenseStatusType.Expired, true },
        { "grace", "ENABLED", HttpStatusCode.OK, LicenseStatusType.Grace, true },
        { "disabled", "DISABLED", HttpStatusCode.OK, LicenseStatusType.Disabled, false },
        { "partner", "PARTNER_CANCELLED", HttpStatusCode.OK, LicenseStatusType.Cancelled, false },
        { "403", "ENABLED", HttpStatusCode.Forbidden, LicenseStatusType.Cancelled, false },
    };

    [Theory]
    [MemberData(nameof(RefusedLicences))]
    public void LicenseRules_StoredLicence_GivesStatus(string name, string enabledState, HttpStatusCode serviceStatus, LicenseStatusType expected, bool expired)
    {
        using var host = new Core2Host((req, resp) => "");
        if (enabledState != null)
        {
            var now = DateTime.UtcNow;
            // The licence was issued 40 days ago and ended 10 days ago; grace ends 3 days ago, or
            // 5 days ahead in the grace row.
            var licence = JObject.FromObject(new
            {
                issuedTime = now.AddDays(-40),
                subscription = new { psn = "psn1", enabledState, endTime = now.AddDays(-10), endTimeWithGrace = now.AddDays(name == "grace" ? 5 : -3) }
            });
            // The 403 row stores an ENABLED licence yet expects Cancelled, so the service status
            // takes part in the result.
            Assert.True(host.Get<ILicenseDataStore>().SetLEAPLicense(licence, serviceStatus));
        }

        var clt = host.Get<ICLTLite>();
        // The licence rules and ICLTLite must report the same status.
        Assert.Equal(expected, host.Get<ILicenseRules>().Status);
        Assert.Equal(expected, clt.LicenseStatus);
        Assert.Equal(expired, clt.IsProductExpired);
    }

    [Fact]
    public async Task OxygenBind_ThenSetState_SendsAndStores()
    {
        using var host = new Core2Host((req, resp) =>
        {
            // Only the POST bind gets an id, a machine key and the two headers; the later PUT gets
            // an empty 200.
            if (req.Method != "POST")
                return "";
            resp.Headers["X-Syvenor-SERS-Cookie"] = "cookie1";
            resp.Headers["X-Syvenor-SERS-Refresh-Token"] = "refresh1";
            return """{"id":"ep1","machine_key":"mk1"}""";
        });
        // The connect token and account guid seeded here reappear in the bind's Basic credentials
        // and in the naguid value.
        host.Get<ILicenseDataStore>().SetOxygen(new JObject { ["ConnectToken"] = "ct1" });
        host.Get<ILicenseDataStore>().SetIdentity(new JObject { ["accountguid"] = "guid1" });

        Assert.True(await host.Get<ISubscriptionHelper>().BindOxygenAsync(CancellationToken.None));
        Assert.True(await host.Get<IOxygen>().SetApplicationInstalledAsync(CancellationToken.None));

        // The first recorded request is the bind and the last is the PUT, so exactly these two
        // requests are expected.
        var bind = host.Server.Requests.First();
        Assert.Equal("/api/1/users/machines?rebind=True", bind.Url);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("connectToken:ct1")), bind.Headers["Authorization"]);
        Assert.Equal("mid1", bind.Headers["X-Syvenor-Machine-ID"]);
        Assert.Equal("mid1", bind.Headers["X-Syvenor-Origin"]);
        Assert.Equal("antitrack", bind.Headers["X-Syvenor-User-Agent"]);
        var machine = JObject.Parse(bind.Body);
        Assert.Equal("mid1", (string)machine["machine_guid"]);
        Assert.Equal("1.0", (string)machine["silo_version"]);
        // The stored bind response combines the body fields with the two response headers.
        var stored = StoredJson(host, "OxygenBindResponse");
        Assert.Equal("ep1", (string)stored["EndpointId"]);
        Assert.Equal("mk1", (string)stored["MachineKey"]);
        Assert.Equal("cookie1", (string)stored["SersCookie"]);
        Assert.Equal("refresh1", (string)stored["SersRefreshToken"]);

        var put = host.Server.Requests.Last();
        Assert.Equal("PUT", put.Method);
        Assert.Equal("/api/datastore/v2/ep1", put.Url);
        // The PUT authenticates with the endpoint id and machine key returned by the bind.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ep1:mk1")), put.Headers["X-Syvenor-Auth"]);
        var values = (JArray)JObject.Parse(put.Body)["nodes"][0]["values"];
        Assert.Equal("/45/antitrack", (string)JObject.Parse(put.Body)["nodes"][0]["path"]);
        Assert.Equal(1, (int)values.Single(v => (string)v["name"] == "setupstate")["data_uint32"]);
        Assert.Equal("mid1", (string)values.Single(v => (string)v["name"] == "mid")["data_string"]);
        Assert.Equal("guid1", (string)values.Single(v => (string)v["name"] == "naguid")["data_string"]);
    }

    [Fact]
    public async Task Spoc_HigherRevisionCallsDelegate_LowerDoesNot()
    {
        // Every poll gets the same list: old at revision 4 and ep1 at revision 6.
        using var host = new Core2Host((req, resp) =>
            """{"registration":[{"entity":"old","channel":2,"revision":4,"payload":"p-old"},{"entity":"ep1","channel":1,"revision":6,"payload":"p-new"}]}""");
        // Revision keys end with the executable name of the running test host.
        var exe = Path.GetFileName(Environment.ProcessPath);
        // Both entities start at stored revision 5, so only ep1's 6 is newer.
        host.Local.setValue($"SPOC_revision_ep1_1_{exe}", 5);
        host.Local.setValue($"SPOC_revision_old_2_{exe}", 5);
        var calls = new List<(string, int, string)>();
        var spoc = host.Get<ISPOCService>();
        spoc.Register("old", 2, (e, c, p) => calls.Add((e, c, p)));
        spoc.Register("ep1", 1, (e, c, p) => calls.Add((e, c, p)));

        spoc.Run();
        // Waits until ep1's new revision has been saved, which happens after its payload is
        // handled.
        await Wait.Until(() => host.Local.tryGetValue($"SPOC_revision_ep1_1_{exe}", -1) == 6);
        spoc.Stop();

        Assert.Equal(("ep1", 1, "p-new"), Assert.Single(calls));
        // Because old came at the lower revision 4, its delegate was not called and its stored 5
        // is unchanged.
        Assert.Equal(5, host.Local.tryGetValue($"SPOC_revision_old_2_{exe}", -1));
        var poll = host.Server.Requests.First();
        Assert.StartsWith("/rest/channel?dev=", poll.Url);
        Assert.Contains("&app=AntiTrackTest&appVer=1.0.0.1&lang=en-US", poll.Url);
        // The poll reports the stored revision 5 for ep1.
        Assert.Contains("<entity name=\"ep1\" channel=\"1\" revision=\"5\" />", poll.Body);
    }

    /// <summary>What the BindOxygen notification does after the bind: the bound machine polls SPOC and a push syncs the subscription.</summary>
    [Fact]
    public async Task SpocRegistration_OfBoundMachine_PushRunsSubscriptionSync()
    {
        // The channel offers ep1 at revision 1; every other request, including the licence
        // refresh, is refused with 403.
        using var host = new Core2Host((req, resp) =>
        {
            if (req.Url.StartsWith("/rest/channel"))
                return """{"registration":[{"entity":"ep1","channel":1,"revision":1,"payload":"p"}]}""";
            resp.StatusCode = 403;
            return "";
        });
        host.Global.setValue("Fingerprint", "fp1");
        // Gives the bound endpoint id ep1 that the polling registers under.
        host.Get<ILicenseDataStore>().SetOxygenBindResponse(new JObject { ["EndpointId"] = "ep1", ["MachineKey"] = "mk1" });
        var helper = host.Get<ISubscriptionHelper>();

        helper.RegisterForSPOCUpdates();
        // The 403 from the sync started by the push moves the status to Cancelled.
        await Wait.Until(() => host.Get<ICLTLite>().LicenseStatus == LicenseStatusType.Cancelled);
        helper.UnRegisterSPOCUpdates();

        // With no revision stored yet, ep1 is polled with revision -1.
        Assert.Contains("<entity name=\"ep1\" channel=\"1\" revision=\"-1\" />", host.Server.To("/rest/channel").First().Body);
        Assert.Single(host.Server.To("/licenseservice/api/license_refreshes"));
    }

    [Theory]
    [InlineData("", LicenseStatusType.Expired, 1e9, false)]
    [InlineData("psn1", LicenseStatusType.AutoRenew, 299, false)]
    [InlineData("psn1", LicenseStatusType.Expired, 60, true)]
    public void ShouldRunSubSync_PacedByStatus(string psn, LicenseStatusType status, double seconds, bool expected)
    {
        using var host = new Core2Host((req, resp) => "");
        Assert.Equal(expected, host.Get<ISubscriptionHelper>().ShouldRunSubSync(psn, status, seconds));
    }

    private static Core2Host SyncHost(Func<LoopbackRequest, HttpListenerResponse, string> licenceService)
    {
        // Only paths under /licenseservice/ reach the given handler; everything else gets 404.
        var host = new Core2Host((req, resp) =>
        {
            if (req.Url.StartsWith("/licenseservice/"))
                return licenceService(req, resp);
            resp.StatusCode = 404;
            return "";
        });
        host.Global.setValue("Fingerprint", "fp1");
        // The stored licence is ENABLED with its end and grace end in the past, and carries
        // callback token cb1 for the refresh request.
        var licence = JObject.FromObject(new
        {
            subscription = new { psn = "psn1", enabledState = "ENABLED", endTime = DateTime.UtcNow.AddDays(-10), endTimeWithGrace = DateTime.UtcNow.AddDays(-3) },
            tokens = new[] { new { type = "CALLBACK_TOKEN", token = "cb1" } },
        });
        host.Get<ILicenseDataStore>().SetLEAPLicense(licence, HttpStatusCode.OK);
        return host;
    }

    [Fact]
    public async Task SubscriptionSync_ServiceRefuses_StoresStatusOnce()
    {
        using var host = SyncHost((req, resp) => { resp.StatusCode = 403; return ""; });

        await host.Get<ISubscriptionHelper>().SubscriptionSyncAsync(CancellationToken.None);

        // The 403 is requested exactly once, with no retry.
        var request = Assert.Single(host.Server.To("/licenseservice/api/license_refreshes"));
        Assert.Equal("cb1", request.Headers["X-LANVELIO-Callback-Token"]);
        // The Accept type is built from VendorUrl vnd.test.
        Assert.Equal("application/vnd.test+jws", request.Headers["Accept"]);
        Assert.Equal("fp1", (string)JObject.Parse(request.Body)["Endpoint"]["Credential"]["credentialValue"]);
        Assert.Equal(LicenseStatusType.Cancelled, host.Get<ICLTLite>().LicenseStatus);
        // A refused sync still records the time of the last sync.
        Assert.True(host.Get<ILicenseDataStore>().GetLicenseObject<long>(LicenseDataKeyID.LastSubSyncEpoch) > 0);
        Assert.Contains("status-changed", host.Notifications.Posted);
    }

    [Fact]
    public async Task SubscriptionSync_RefreshedLicenceRejected_RetriedAndNotApplied()
    {
        using var host = SyncHost((req, resp) =>
            new JObject { ["license"] = Core2Host.UnsignedJwt(new JObject { ["subscription"] = new JObject { ["psn"] = "psn2" } }) }.ToString());

        await host.Get<ISubscriptionHelper>().SubscriptionSyncAsync(CancellationToken.None);

        // Two requests: the first attempt plus SubSyncMaxRetry 1.
        Assert.Equal(2, host.Server.To("/licenseservice/api/license_refreshes").Length);
        // The rejected licence leaves psn1 in place and no sync time is recorded.
        Assert.Equal("psn1", host.Get<ICLTLite>().Psn);
        Assert.Equal(0, host.Get<ILicenseDataStore>().GetLicenseObject<long>(LicenseDataKeyID.LastSubSyncEpoch));
    }
}
