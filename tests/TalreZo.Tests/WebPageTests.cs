// The Razor pages served by the API host (W1-W11), driven as a browser would: GET the page for its
// antiforgery token, post the form, read the rendered HTML.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using OtpNet;
using Xunit;

namespace TalreZo.Tests;

[Collection("app")]
public sealed class WebPageTests(TalreZoApp app)
{
    /// <summary>
    /// The antiforgery token is taken from HTML the client already holds rather than reloading the
    /// page. This lets a post continue from a rendered step such as the MFA or enrolment form.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient c, string url, string html, Dictionary<string, string> form)
    {
        form["__RequestVerificationToken"] = TalreZoApp.AntiforgeryToken(html);
        return c.PostAsync(url, new FormUrlEncodedContent(form));
    }

    /// <summary>
    /// A 200 means the page was re-rendered rather than redirected. The HTML is decoded so
    /// assertions can match plain text such as paths and quoted messages.
    /// </summary>
    private static async Task<string> PostPage(HttpClient c, string page, string? handler, Dictionary<string, string> form)
    {
        var resp = await TalreZoApp.PostFormAsync(c, page, form, handler);
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        return WebUtility.HtmlDecode(await resp.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// First throws if no account has the admin email. Tests change this account's MFA fields and
    /// reset them in finally, so later tests in the shared fixture still sign in with a password
    /// alone.
    /// </summary>
    private Stubs.StubAccount Admin => app.Stub.Accounts.Values.First(a => a.Email == TalreZoApp.AdminEmail);

    [Fact]
    public async Task Pages_open_only_after_sign_in_and_logout_ends_the_session()
    {
        // With auto-redirect off, the 302 and its Location header can be checked directly instead
        // of following them to the login page.
        var anon = app.CreateClient(new() { AllowAutoRedirect = false });
        var denied = await anon.GetAsync("/Dashboard");
        Assert.Equal(HttpStatusCode.Redirect, denied.StatusCode);
        Assert.StartsWith("/Login", denied.Headers.Location!.PathAndQuery);

        var client = await app.SignedInClientAsync();
        foreach (var page in new[] { "/Dashboard", "/Firewall", "/HostScan", "/IpsIndex", "/Report", "/Settings", "/Traffic", "/Whitelist", "/Admin/WebsiteSettings" })
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(page)).StatusCode);

        // Logout posts only the antiforgery token. The redirect and the following Dashboard
        // redirect show the same client's cookie no longer grants access.
        var logout = await TalreZoApp.PostFormAsync(client, "/Logout", new());
        Assert.Equal(HttpStatusCode.Redirect, logout.StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Dashboard")).StatusCode);
    }

    [Fact]
    public async Task Login_refuses_a_wrong_password()
    {
        var client = app.CreateClient(new() { AllowAutoRedirect = false });
        // PostPage asserts 200, so a wrong password re-renders the login page instead of
        // redirecting.
        var html = await PostPage(client, "/Login", null, TalreZoApp.CredentialsForm("wrong"));
        Assert.Contains("Invalid credentials.", html);
    }

    [Fact]
    public async Task Login_asks_for_the_mfa_code_and_signs_in_with_it()
    {
        // Base32 encodes 20 random bytes (160 bits) into 32 characters, five bits each.
        var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        Admin.MfaSecret = secret;
        try
        {
            var client = app.CreateClient(new() { AllowAutoRedirect = false });
            var step = await PostPage(client, "/Login", null, TalreZoApp.CredentialsForm(TalreZoApp.AdminPassword));
            Assert.Contains("Authenticator MFA is required", step);

            // The wrong code is posted with the token from the MFA step page just rendered.
            var bad = await Post(client, "/Login?handler=Mfa", step, new() { ["Step"] = "mfa", ["MfaCode"] = "000000" });
            var retry = await bad.Content.ReadAsStringAsync();
            Assert.Contains("Invalid or expired code.", retry);
            // The stand-in spends the ticket on a wrong code, so sign in again for the right one.
            step = await PostPage(client, "/Login", null, TalreZoApp.CredentialsForm(TalreZoApp.AdminPassword));
            // ComputeTotp uses the current time with the library defaults, so the code matches the
            // secret set on the account.
            var ok = await Post(client, "/Login?handler=Mfa", step, new() { ["Step"] = "mfa", ["MfaCode"] = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp() });
            Assert.Equal(HttpStatusCode.Redirect, ok.StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Dashboard")).StatusCode);
        }
        finally { Admin.MfaSecret = null; }
    }

    [Fact]
    public async Task Login_enrols_an_authenticator_when_required()
    {
        Admin.MfaEnrollmentRequired = true;
        try
        {
            var client = app.CreateClient(new() { AllowAutoRedirect = false });
            var step = await PostPage(client, "/Login", null, TalreZoApp.CredentialsForm(TalreZoApp.AdminPassword));
            // The regex captures only Base32 characters (A-Z and 2-7) from the manual key shown on
            // the enrolment step.
            var key = Regex.Match(step, "Manual key: <code>([A-Z2-7]+)</code>").Groups[1].Value;
            Assert.NotEmpty(key);
            var ok = await Post(client, "/Login?handler=Enroll", step, new() { ["Step"] = "enroll", ["MfaCode"] = new Totp(Base32Encoding.ToBytes(key)).ComputeTotp() });
            Assert.Equal(HttpStatusCode.Redirect, ok.StatusCode);
            // Successful enrolment stores the displayed key as the account's MFA secret.
            Assert.Equal(key, Admin.MfaSecret);
        }
        finally { Admin.MfaSecret = null; Admin.MfaEnrollmentRequired = false; }
    }

    [Fact]
    public async Task Register_creates_an_account_once()
    {
        var client = app.CreateClient();
        // A fresh dictionary is built for each post, because PostFormAsync writes the token key
        // into the dictionary it is given.
        var form = () => new Dictionary<string, string>
        {
            ["RealName"] = "Web User", ["UserName"] = "webuser", ["Email"] = "web@talrezo.local", ["Mobile"] = "+10000000",
            ["Password"] = "Passw0rd!long", ["ConfirmPassword"] = "Passw0rd!long",
            ["AcceptTos"] = "true", ["AcceptRefund"] = "true", ["AcceptPrivacy"] = "true",
        };
        await PostPage(client, "/Register", null, form());
        Assert.Contains(app.Stub.Accounts.Values, a => a.Email == "web@talrezo.local");
        var again = await PostPage(client, "/Register", null, form());
        // The second registration with the same details renders the danger-styled error instead of
        // creating another account.
        Assert.Contains("color:var(--danger)", again);
    }

    [Fact]
    public async Task Dashboard_shows_counts_and_serves_live_metrics()
    {
        var client = await app.SignedInClientAsync();
        var html = WebUtility.HtmlDecode(await client.GetStringAsync("/Dashboard"));
        Assert.Contains("Firewall mode:", html);
        // The page embeds JSON in its HTML; this checks that it reports the data as available.
        Assert.Contains("\"available\":true", html);
        var live = await client.GetAsync("/Dashboard?handler=Live");
        Assert.Equal("application/json", live.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task Firewall_page_sets_paranoid_mode_and_manages_port_rules()
    {
        var client = await app.SignedInClientAsync();
        var html = await PostPage(client, "/Firewall", "Add", new() { ["protocol"] = "tcp", ["portStart"] = "2222", ["action"] = "allow", ["comment"] = "web-ssh" });
        Assert.Contains("Port rule saved.", html);
        // The new rule's id is read from the hidden id input in the rendered page, so the later
        // Toggle and Remove posts can address it.
        var id = Regex.Match(html, "name=\"id\" value=\"(\\d+)\"").Groups[1].Value;

        var toggled = await TalreZoApp.PostFormAsync(client, "/Firewall", new() { ["id"] = id, ["enabled"] = "false" }, "Toggle");
        Assert.Equal(HttpStatusCode.Redirect, toggled.StatusCode);
        // A disabled rule renders an Enable button.
        Assert.Contains("Enable</button>", await client.GetStringAsync("/Firewall"));
        await TalreZoApp.PostFormAsync(client, "/Firewall", new() { ["id"] = id }, "Remove");
        Assert.DoesNotContain("web-ssh", await client.GetStringAsync("/Firewall"));

        // The confirm field goes with the mode change.
        Assert.Contains("Paranoid Mode active.", await PostPage(client, "/Firewall", "Paranoid", new() { ["mode"] = "Paranoid", ["confirm"] = "true" }));
        // In the listing printed by iptables -S, the last rule of the chain must be an
        // unconditional DROP.
        Assert.EndsWith("-A TALREZO-POLICY -j DROP", TalreZoApp.PolicyChainRules().TrimEnd());
        Assert.Contains("Current: <strong>Paranoid</strong>", await client.GetStringAsync("/Firewall"));
        // Switching back to Off keeps the DROP rule from carrying into later tests that share the
        // network namespace.
        await PostPage(client, "/Firewall", "Paranoid", new() { ["mode"] = "Off", ["confirm"] = "true" });
    }

    [Fact]
    public async Task HostScan_page_queues_jobs_and_edits_the_ignore_list()
    {
        var client = await app.SignedInClientAsync();
        // The queue is cleared first so Start is not refused because of a job another test left
        // pending.
        await PostPage(client, "/HostScan", "ClearQueue", new());
        // No danger-styled message means the start was accepted.
        Assert.DoesNotContain("color:var(--danger)", await PostPage(client, "/HostScan", "Start", new() { ["mode"] = "full" }));
        // With the scan still pending, a definitions refresh is refused.
        Assert.Contains("Another host-scan job is pending.", await PostPage(client, "/HostScan", "RefreshDefs", new()));
        await PostPage(client, "/HostScan", "Cancel", new());
        await PostPage(client, "/HostScan", "ClearQueue", new());

        var path = Path.Combine(app.StateDir, "scan", "web-ignored.txt");
        // The path is added to the ignore list even though no file exists at it.
        Assert.Contains(path, await PostPage(client, "/HostScan", "IgnoreThreat", new() { ["path"] = path, ["reason"] = "known" }));
        Assert.Contains("Removed whitelist: " + path, await PostPage(client, "/HostScan", "RemoveIgnore", new() { ["path"] = path }));
        Assert.DoesNotContain(path, WebUtility.HtmlDecode(await client.GetStringAsync("/HostScan")));
        // An unknown quarantine id renders the danger-styled error rather than failing the
        // request.
        Assert.Contains("color:var(--danger)", await PostPage(client, "/HostScan", "Restore", new() { ["id"] = "no-such-id" }));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/HostScan?handler=Status")).StatusCode);
    }

    [Fact]
    public async Task IpsIndex_lists_overrides_exports_and_removes()
    {
        var client = await app.SignedInClientAsync();
        // The comment contains double quotes; the export below must still yield a matching CSV
        // row.
        await client.PostAsJsonAsync("/api/ip/add", new { ip = "203.0.113.140", comment = "say \"hi\"", status = "Blocked" });
        Assert.Contains("203.0.113.140", await client.GetStringAsync("/IpsIndex?Q=203.0.113.140"));

        var over = await TalreZoApp.PostFormAsync(client, "/IpsIndex", new() { ["ip"] = "203.0.113.140", ["mode"] = "whitelist" }, "Override");
        Assert.Equal(HttpStatusCode.Redirect, over.StatusCode);
        // The Export handler applies the same Q filter as the page and returns CSV rows that start
        // with the IP, status and source.
        var csv = await client.GetStringAsync("/IpsIndex?handler=Export&Q=203.0.113.140");
        Assert.Contains("203.0.113.140,Whitelisted,Admin,", csv);

        await TalreZoApp.PostFormAsync(client, "/IpsIndex", new() { ["ip"] = "203.0.113.140" }, "Remove");
        Assert.DoesNotContain("203.0.113.140", await client.GetStringAsync("/IpsIndex?handler=Export&Q=203.0.113.140"));

        // An export holds the whole filtered list, past ListAsync's 200-row page.
        app.Stub.Feeds["ci-badguys.txt"] += string.Concat(Enumerable.Range(0, 210).Select(i => $"198.18.{i / 200}.{i % 200 + 1}\n"));
        // Syncing public feeds pulls the enlarged ci-badguys list into the index.
        await client.PostAsync("/api/admin/sync/public", null);
        var all = await client.GetStringAsync("/IpsIndex?handler=Export&Source=PublicBlocklist");
        Assert.All(Enumerable.Range(0, 210), i => Assert.Contains($"198.18.{i / 200}.{i % 200 + 1},", all));
    }

    [Fact]
    public async Task Report_page_blocks_and_checks_its_tags()
    {
        var client = await app.SignedInClientAsync();
        Assert.Contains("IP reported and blocked locally.", await PostPage(client, "/Report", null, new() { ["Ip"] = "198.51.100.141", ["Comment"] = "ssh" }));
        // Reporting also lands the IP in the blocklist of the server behind StubUrl.
        Assert.True(app.Stub.Blocklist.ContainsKey("198.51.100.141"));
        // A comment naming an unknown tag is refused, so no success message appears.
        Assert.DoesNotContain("IP reported", await PostPage(client, "/Report", null, new() { ["Ip"] = "198.51.100.142", ["Comment"] = "no-such-tag" }));
    }

    [Fact]
    public async Task Settings_page_binds_checks_updates_and_switches()
    {
        var client = await app.SignedInClientAsync();
        Assert.Contains("Instance binding updated.", await PostPage(client, "/Settings", "CentralApiKey", new() { ["email"] = TalreZoApp.AdminEmail, ["apiKey"] = "stub-api-key" }));
        // A wrong API key must not update the binding.
        Assert.DoesNotContain("Instance binding updated.", await PostPage(client, "/Settings", "CentralApiKey", new() { ["email"] = TalreZoApp.AdminEmail, ["apiKey"] = "wrong-key" }));
        // The update check reads the version offered by the server at StubUrl.
        Assert.Contains("Update available: 99.0.0", await PostPage(client, "/Settings", "CheckUpdate", new()));

        await TalreZoApp.PostFormAsync(client, "/Settings", new() { ["enabled"] = "false" }, "Autopilot");
        var settingsPage = await client.GetStringAsync("/Settings");
        // With autopilot off, the page shows both the setting and an idle service.
        Assert.Contains("Current: off", settingsPage);
        Assert.Contains("Service: Idle", settingsPage);
        // Autopilot is switched back on for later tests in the shared fixture.
        await TalreZoApp.PostFormAsync(client, "/Settings", new() { ["enabled"] = "true" }, "Autopilot");

        Assert.Contains("Integrate mode saved.", await PostPage(client, "/Settings", "Mode", new() { ["mode"] = "Integrate", ["confirm"] = "true" }));
        Assert.Contains("Public feed sync finished", await PostPage(client, "/Settings", "SyncPublic", new()));
    }

    [Fact]
    public async Task Traffic_page_serves_snapshots_and_overrides()
    {
        var client = await app.SignedInClientAsync();
        var snap = await client.GetAsync("/Traffic?handler=Snapshot");
        Assert.Equal("application/json", snap.Content.Headers.ContentType!.MediaType);
        var ok = await TalreZoApp.PostFormAsync(client, "/Traffic", new() { ["ip"] = "203.0.113.150", ["mode"] = "whitelist" }, "Override");
        // The Traffic override answers with JSON whose ok field is true instead of redirecting.
        Assert.True((await ok.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean());
        // The whitelist override shows up on the Whitelist page.
        Assert.Contains("203.0.113.150", await client.GetStringAsync("/Whitelist"));
    }

    [Fact]
    public async Task Whitelist_page_adds_and_removes()
    {
        var client = await app.SignedInClientAsync();
        Assert.Contains("IP whitelisted.", await PostPage(client, "/Whitelist", "Add", new() { ["ip"] = "203.0.113.160", ["comment"] = "office" }));
        // An unparseable address re-renders the page with an error instead of saving.
        Assert.Contains("Invalid IP address.", await PostPage(client, "/Whitelist", "Add", new() { ["ip"] = "not-an-ip", ["comment"] = "" }));
        await TalreZoApp.PostFormAsync(client, "/Whitelist", new() { ["ip"] = "203.0.113.160" }, "Remove");
        Assert.DoesNotContain("203.0.113.160", await client.GetStringAsync("/Whitelist"));
    }

    [Fact]
    public async Task Website_settings_load_and_save()
    {
        var client = await app.SignedInClientAsync();
        // Field names carry the Input.SocialShare prefix. The lowercase placement value is
        // expected to render as the selected FloatingRight option.
        var saved = await TalreZoApp.PostFormAsync(client, "/Admin/WebsiteSettings", new()
        {
            ["Input.SocialShare.SocialShareLabel"] = "Teilen", ["Input.SocialShare.SocialSharePlacement"] = "floatingright",
        });
        // A valid save redirects, and the confirmation message appears on the next GET.
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        var html = await client.GetStringAsync("/Admin/WebsiteSettings");
        Assert.Contains("Website settings saved.", html);
        Assert.Contains("value=\"Teilen\"", html);
        Assert.Contains("<option value=\"FloatingRight\" selected", html);

        // A 65-character label is refused with a 200 re-render, and the stored label stays Teilen.
        var tooLong = await TalreZoApp.PostFormAsync(client, "/Admin/WebsiteSettings", new() { ["Input.SocialShare.SocialShareLabel"] = new string('x', 65) });
        Assert.Equal(HttpStatusCode.OK, tooLong.StatusCode);
        Assert.Contains("value=\"Teilen\"", await client.GetStringAsync("/Admin/WebsiteSettings"));
    }
}
