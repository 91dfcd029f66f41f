// The talrezo command line run as a process (TalreZoApp.TalreZoAsync).
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TalreZo.Shared.Services;
using Xunit;

namespace TalreZo.Tests;

/// <summary>
/// Shares the TalreZoApp of the app collection, and with it the database and app.Stub, with
/// ApiTests; the commands here change stored settings, so some tests set them back at the end.
/// </summary>
[Collection("app")]
public sealed class CliTests(TalreZoApp app)
{
    /// <summary>
    /// Each call runs the command line once and returns its exit code together with its output
    /// text.
    /// </summary>
    private Task<(int Code, string Output)> TalreZoAsync(params string[] args) => app.TalreZoAsync(args);

    [Fact]
    public async Task Status_prints_counts_and_modes()
    {
        var (code, output) = await TalreZoAsync("status");
        Assert.Equal(0, code);
        Assert.Contains("Firewall mode:", output);
        Assert.Contains("Paranoid mode:", output);
    }

    [Fact]
    public async Task Report_forwards_to_central_and_bad_ips_fail()
    {
        // The report argument is address, action and comment joined by colons. The exit code is
        // not checked, only the printed line and the entry that StubServer's report handler stores
        // in app.Stub.Blocklist.
        var (_, output) = await TalreZoAsync("report", "198.51.100.61:deny:port scan");
        Assert.Contains("Reported 198.51.100.61", output);
        Assert.True(app.Stub.Blocklist.ContainsKey("198.51.100.61"));

        // The bad address goes through the xloomoreport command; a nonzero exit code and the
        // invalid-address message are both required.
        var (code, bad) = await TalreZoAsync("xloomoreport", "999.1.1.1:deny:x");
        Assert.NotEqual(0, code);
        Assert.Contains("Invalid IP address.", bad);
    }

    [Fact]
    public async Task Add_look_and_remove_a_local_block()
    {
        // The comment "[ssh] brute" holds brackets and a space and must come back unchanged from
        // look.
        Assert.Contains("Added 203.0.113.61", (await TalreZoAsync("add", "203.0.113.61:deny:[ssh] brute")).Output);
        Assert.Contains("[ssh] brute", (await TalreZoAsync("look", "203.0.113.61")).Output);
        Assert.Contains("Removed 203.0.113.61", (await TalreZoAsync("remove", "203.0.113.61")).Output);
        // Removing again prints Not found; the exit code of that run is not checked.
        Assert.Contains("Not found", (await TalreZoAsync("remove", "203.0.113.61")).Output);
    }

    [Fact]
    public async Task Override_whitelists_an_ip()
    {
        Assert.Contains("Override applied", (await TalreZoAsync("override", "add", "203.0.113.62", "whitelist")).Output);
        // IIpEntryService is resolved inside a new scope; Assert.Single demands exactly one row
        // among at most five returned for the address.
        using var scope = app.Services.CreateScope();
        var rows = await scope.ServiceProvider.GetRequiredService<IIpEntryService>().LookupAsync("203.0.113.62", 5);
        Assert.Equal("Whitelisted", Assert.Single(rows).Status);
    }

    /// <summary>Starts another API host on the test database with its own log folder; true when it wrote api*.log.</summary>
    private async Task<bool> HostWritesApiLogAsync()
    {
        // A fresh folder per call means a log written by an earlier call cannot satisfy the check;
        // the setting points the log file at that folder for this host only.
        var dir = Path.Combine(app.StateDir, "logs-" + Guid.NewGuid().ToString("N"));
        // The host is disposed at the end of the using block, after one /health request and before
        // the folder is inspected; the match is on api*.log, not on the talrezo.log name in the
        // setting.
        await using (var host = app.WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) =>
                         c.AddInMemoryCollection([new("TalreZo:Logging:FilePath", Path.Combine(dir, "talrezo.log"))]))))
            await host.CreateClient().GetAsync("/health");
        return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "api*.log").Any();
    }

    [Fact]
    public async Task Autopilot_log_and_mode_store_their_settings()
    {
        Assert.Contains("Autopilot off", (await TalreZoAsync("autopilot", "off")).Output);
        Assert.Contains("File logging off", (await TalreZoAsync("log", "off")).Output);
        // A host started after the CLI switch must follow the stored logging setting: no api*.log
        // with logging off, and one with it on.
        Assert.False(await HostWritesApiLogAsync());
        Assert.Contains("File logging on", (await TalreZoAsync("log", "on")).Output);
        Assert.True(await HostWritesApiLogAsync());
        Assert.Contains("Mode set to Integrate", (await TalreZoAsync("mode", "integrate")).Output);
        using var scope = app.Services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        Assert.Equal("Integrate", await settings.GetAsync("FirewallMode"));
        Assert.Contains("Autopilot: False", (await TalreZoAsync("status")).Output);
        // Autopilot is turned back on at the end; file logging stays on and the mode stays at
        // Integrate.
        await TalreZoAsync("autopilot", "on");
    }

    [Fact]
    public async Task Update_check_sees_the_release_and_apply_refuses_it_unverified()
    {
        var (checkCode, check) = await TalreZoAsync("update", "--check");
        Assert.Equal(0, checkCode);
        // 99.0.0 is StubState's ReleaseVersion when the Stub section sets none.
        Assert.Contains("99.0.0", check);

        var (applyCode, apply) = await TalreZoAsync("update", "--apply");
        // StubServer's /releases/latest always sends an empty signature, so apply must exit with 1
        // and mention the signature.
        Assert.Equal(1, applyCode);
        Assert.Contains("signature", apply);
    }

    [Fact]
    public async Task Paranoid_modes_switch_and_apply()
    {
        // Watchful only logs NEW connections and returns (Paranoid's DROP: the Firewall page test).
        Assert.Contains("Mode → Watchful", (await TalreZoAsync("paranoid", "watchful")).Output);
        // PolicyChainRules gives the policy chain rules as text; after trimming, the last rule
        // must be the RETURN in TALREZO-POLICY.
        var watchful = TalreZoApp.PolicyChainRules().TrimEnd();
        Assert.Contains("TALREZO-ALLOW", watchful);
        Assert.EndsWith("-A TALREZO-POLICY -j RETURN", watchful);
        Assert.Contains("Paranoid mode: Watchful", (await TalreZoAsync("status")).Output);
        // The test ends by setting paranoid mode back to Off.
        Assert.Contains("Mode → Off", (await TalreZoAsync("paranoid", "off")).Output);
    }

    [Fact]
    public async Task Traffic_prints_a_snapshot()
    {
        var (code, output) = await TalreZoAsync("traffic", "--once");
        Assert.Equal(0, code);
        // The check only needs the word Off somewhere in the one-shot output.
        Assert.Contains("Off", output);
    }

    [Fact]
    public async Task Port_rules_allow_list_and_remove()
    {
        var (_, added) = await TalreZoAsync("port", "allow", "8443");
        Assert.Contains("port 8443", added);
        // The id is read from the id=N text of the allow output and reused for remove; the last
        // list must no longer show 8443.
        var id = System.Text.RegularExpressions.Regex.Match(added, @"id=(\d+)").Groups[1].Value;
        Assert.Contains("8443", (await TalreZoAsync("port", "list")).Output);
        Assert.Contains($"Removed port rule id={id}", (await TalreZoAsync("port", "remove", id)).Output);
        Assert.DoesNotContain("8443", (await TalreZoAsync("port", "list")).Output);
    }

    [Fact]
    public async Task Hostscan_queues_and_processes_a_scan_that_quarantines_a_planted_file()
    {
        // Clearing the queue and processing once first means the Queued: True below comes from the
        // start command in this test.
        await TalreZoAsync("hostscan", "clear-queue");
        await TalreZoAsync("hostscan", "refresh");
        await TalreZoAsync("hostscan", "process");
        var planted = Path.Combine(Directory.CreateDirectory(Path.Combine(app.StateDir, "scan")).FullName, "cli-eicar.txt");
        File.WriteAllText(planted, TalreZoApp.Eicar);

        Assert.Equal(0, (await TalreZoAsync("hostscan", "start", "--mode", "virus")).Code);
        Assert.Contains("Queued: True", (await TalreZoAsync("hostscan", "status")).Output);
        Assert.Contains("Processed.", (await TalreZoAsync("hostscan", "process")).Output);
        // The planted file must be gone from its folder and listed in quarantine under its
        // original path.
        Assert.False(File.Exists(planted));
        // IHostScanService is taken from the root provider here, not from a scope.
        var quarantined = app.Services.GetRequiredService<Shared.Services.HostScan.IHostScanService>().ListQuarantine();
        Assert.Contains(quarantined, q => q.OriginalPath == planted);
        // The quarantine count printed by the CLI must equal the number of entries ListQuarantine
        // returned.
        Assert.Contains($"{quarantined.Count} quarantined", (await TalreZoAsync("hostscan", "quarantine")).Output);
        // An unknown hostscan action prints a message containing "action must be".
        Assert.Contains("action must be", (await TalreZoAsync("hostscan", "bogus")).Output);
    }
}
