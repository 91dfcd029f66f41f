// API jobs over HTTP against MariaDB and the stand-in servers (A1-A7, A12-A15).
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace TalreZo.Tests;

/// <summary>
/// Classes in the xUnit collection named app are not run in parallel with each other and receive
/// the same TalreZoApp, so they share its database and app.Stub state. Nothing in this class clears
/// that state, so each test uses its own addresses and counts are checked with &gt;= rather than
/// exact values.
/// </summary>
[Collection("app")]
public sealed class ApiTests(TalreZoApp app)
{
    [Fact]
    public async Task Health_answers_without_sign_in()
    {
        // The body check only looks for the quoted word ok anywhere in the text, so any response
        // containing that string passes.
        var resp = await app.CreateClient().GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        Assert.Contains("\"ok\"", await resp.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Admin_api_needs_sign_in()
    {
        // Redirects are not followed, so a login redirect would show up here as a 3xx status
        // instead of becoming the 200 of a login page.
        var client = app.CreateClient(new() { AllowAutoRedirect = false });
        var resp = await client.GetAsync("/api/admin/sync-status");
        // ASP.NET Core 10 answers API endpoints with 401 instead of the login redirect.
        Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
    }

    [Fact]
    public async Task Add_lookup_list_and_remove_an_ip()
    {
        var client = await app.SignedInClientAsync();
        var add = await client.PostAsJsonAsync("/api/ip/add", new { ip = "203.0.113.77", comment = "ssh brute force", status = "Blocked" });
        Assert.Equal(HttpStatusCode.OK, add.StatusCode);

        var look = await client.GetFromJsonAsync<JsonElement>("/api/ip/lookup?q=203.0.113.77");
        Assert.Contains(look.EnumerateArray(), e => e.GetProperty("ipAddress").GetString() == "203.0.113.77");
        // The q=brute search matches the comment text, not the address, so this passes only if
        // list filtering also looks into comments.
        var list = await client.GetStringAsync("/api/ip/list?q=brute");
        Assert.Contains("203.0.113.77", list);
        // Integrate mode over nftables: the table's own set holds the block.
        Assert.Contains("203.0.113.77", TalreZoApp.FirewallListing("nft", "list set inet talrezo block4"));

        var remove = await client.DeleteAsync("/api/ip/remove?ip=203.0.113.77");
        Assert.Equal(HttpStatusCode.OK, remove.StatusCode);
        // Removing the same address a second time must give 404, so remove reports a missing row
        // instead of succeeding.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/ip/remove?ip=203.0.113.77")).StatusCode);
        Assert.DoesNotContain("203.0.113.77", TalreZoApp.FirewallListing("nft", "list set inet talrezo block4"));

        // For IPv6 the add status is not checked; the test only looks for the ip6tables INPUT rule
        // that drops sources in the talrezo_block6 set, and the cleanup delete below is not
        // asserted either.
        await client.PostAsJsonAsync("/api/ip/add", new { ip = "2001:db8:77::1", comment = "v6 scan", status = "Blocked" });
        Assert.Contains("--match-set talrezo_block6 src -j DROP", TalreZoApp.FirewallListing("ip6tables", "-S INPUT"));
        await client.DeleteAsync("/api/ip/remove?ip=2001:db8:77::1");
    }

    [Fact]
    public async Task Bad_addresses_are_refused()
    {
        var client = await app.SignedInClientAsync();
        var invalid = await client.PostAsJsonAsync("/api/ip/add", new { ip = "999.1.1.1", comment = "x", status = "Blocked" });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        // A well-formed address can still be refused: /api/ip/report must answer 400 for 8.8.8.8.
        var protectedRange = await client.PostAsJsonAsync("/api/ip/report", new { ip = "8.8.8.8", comment = "dns" });
        Assert.Equal(HttpStatusCode.BadRequest, protectedRange.StatusCode);
        var badStatus = await client.PostAsJsonAsync("/api/ip/add", new { ip = "203.0.113.5", comment = "x", status = "Maybe" });
        Assert.Equal(HttpStatusCode.BadRequest, badStatus.StatusCode);
        // An empty query gives 400, not an empty result list.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/ip/lookup?q=")).StatusCode);
    }

    [Fact]
    public async Task Report_sends_to_central_and_blocks_locally()
    {
        var client = await app.SignedInClientAsync();
        var resp = await client.PostAsJsonAsync("/api/ip/report", new { ip = "198.51.100.99", comment = "port scan" });
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        // StubServer's /ip/report handler stores the address in Blocklist only after the
        // X-GarneTra-Api-Key header has matched an account's key, so this entry proves the app
        // called central with a matching key.
        Assert.True(app.Stub.Blocklist.ContainsKey("198.51.100.99"));
        var look = await client.GetStringAsync("/api/ip/lookup?q=198.51.100.99");
        Assert.Contains("198.51.100.99", look);
    }

    [Fact]
    public async Task Override_whitelists_and_rejects_unknown_modes()
    {
        var client = await app.SignedInClientAsync();
        var ok = await client.PostAsJsonAsync("/api/ip/override", new { ip = "203.0.113.50", mode = "whitelist", comment = "office" });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var look = await client.GetFromJsonAsync<JsonElement>("/api/ip/lookup?q=203.0.113.50");
        // look[0] takes the first row; an empty result throws here instead of failing the Equal.
        Assert.Equal("Whitelisted", look[0].GetProperty("status").GetString());
        var bad = await client.PostAsJsonAsync("/api/ip/override", new { ip = "203.0.113.50", mode = "greylist", comment = "" });
        // A mode outside the accepted ones, such as greylist, gives 400 even for an address that
        // already has an override.
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task Public_and_central_sync_import_from_the_stand_ins()
    {
        var client = await app.SignedInClientAsync();
        // Writing straight into app.Stub.Blocklist seeds the central list without going through
        // the report endpoint.
        app.Stub.Blocklist["192.0.2.44"] = new Stubs.CentralItem("192.0.2.44", "deny", "central intel", DateTime.UtcNow, "node-x", "central");
        // Two spellings of one address in the central list, and a bare number (a timestamp) in a feed.
        app.Stub.Blocklist["::ffff:192.0.2.45"] = new Stubs.CentralItem("::ffff:192.0.2.45", "deny", "mapped", DateTime.UtcNow, "node-x", "central");
        app.Stub.Blocklist["192.0.2.45"] = new Stubs.CentralItem("192.0.2.45", "deny", "plain", DateTime.UtcNow, "node-x", "central");
        // += reads the feed text and stores it back with a comment line added; the feed keeps its
        // two addresses.
        app.Stub.Feeds["ci-badguys.txt"] += "# updated 1766620800\n";

        var pub = await (await client.PostAsync("/api/admin/sync/public", null)).Content.ReadFromJsonAsync<JsonElement>();
        // Before the appended comment, the four feeds StubState seeds hold six non-comment lines
        // (two addresses, two addresses, one CIDR and one range line); synced only has to reach at
        // least 6.
        Assert.True(pub.GetProperty("synced").GetInt32() >= 6);
        var central = await (await client.PostAsync("/api/admin/sync/central", null)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(central.GetProperty("synced").GetInt32() >= 1);

        // pageSize=100 asks for one page of up to 100 central rows; entries left by reports in
        // other tests share this list.
        var centralList = await client.GetStringAsync("/api/ip/list?source=CentralBlocklist&pageSize=100");
        Assert.Contains("192.0.2.44", centralList);
        Assert.Contains("192.0.2.45", centralList);
        // The body must be exactly an empty JSON array, so any row for this address fails the
        // test.
        Assert.Equal("[]", await client.GetStringAsync("/api/ip/lookup?q=105.76.126.128"));
        Assert.Contains("203.0.113.10", await client.GetStringAsync("/api/ip/list?source=PublicBlocklist&q=203.0.113.10"));
        var status = await client.GetFromJsonAsync<JsonElement>("/api/admin/sync-status");
        // Both sync times must now be JSON strings; a null value has a different ValueKind and
        // fails.
        Assert.Equal(JsonValueKind.String, status.GetProperty("lastCentralSyncUtc").ValueKind);
        Assert.Equal(JsonValueKind.String, status.GetProperty("lastPublicSyncUtc").ValueKind);
        Assert.Contains("sync-central", await client.GetStringAsync("/api/admin/audit"));
    }

    [Fact]
    public async Task Firewall_mode_needs_confirmation_and_is_stored()
    {
        var client = await app.SignedInClientAsync();
        var refused = await client.PostAsJsonAsync("/api/admin/firewall-mode", new { mode = "sole", confirm = false });
        // Without confirm the mode change is refused, here for mode sole.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var ok = await client.PostAsJsonAsync("/api/admin/firewall-mode", new { mode = "integrate", confirm = true });
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var status = await client.GetFromJsonAsync<JsonElement>("/api/admin/sync-status");
        // The mode is sent in lower case and read back as Integrate; this test leaves the mode at
        // Integrate.
        Assert.Equal("Integrate", status.GetProperty("firewallMode").GetString());
    }

    [Fact]
    public async Task Dashboard_and_live_view_report_counts()
    {
        var client = await app.SignedInClientAsync();
        await client.PostAsJsonAsync("/api/ip/add", new { ip = "203.0.113.91", comment = "dash", status = "Blocked" });
        var dash = await client.GetFromJsonAsync<JsonElement>("/api/admin/dashboard");
        Assert.True(dash.GetProperty("blocked").GetInt32() >= 1);
        await client.PostAsJsonAsync("/api/ip/override", new { ip = "203.0.113.92", mode = "whitelist", comment = "dash" });
        var whitelisted = (await client.GetFromJsonAsync<JsonElement>("/api/admin/dashboard")).GetProperty("whitelisted").GetInt32();
        var live = await client.GetFromJsonAsync<JsonElement>("/api/admin/dashboard/live");
        // The whitelisted count from /dashboard is read just before /dashboard/live, and both must
        // give the same number.
        Assert.Equal(whitelisted, live.GetProperty("kpis").GetProperty("whitelisted").GetInt32());
    }
}
