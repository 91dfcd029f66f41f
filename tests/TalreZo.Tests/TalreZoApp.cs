// Test host: a fresh MariaDB database, the outside-server stand-in on a free local port and the
// API host (with its web pages) pointed at both. Firewall commands run for real, so the suite must
// run inside a private network namespace (see README).
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using TalreZo.Stubs;
using Xunit;

namespace TalreZo.Tests;

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<TalreZoApp>;

public sealed class TalreZoApp : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string AdminEmail = "admin@talrezo.local";
    public const string AdminPassword = "admin-password";
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    private Microsoft.AspNetCore.Builder.WebApplication? _stub;
    public string StubUrl { get; private set; } = "";
    public string StateDir { get; } = Path.Combine(Path.GetTempPath(), "talrezo-tests-" + Guid.NewGuid().ToString("N"));
    public StubState Stub => _stub!.Services.GetRequiredService<StubState>();

    public static string ConnectionString =>
        Environment.GetEnvironmentVariable("TALREZO_TEST_CONNECTION")
        ?? "Server=/run/mysqld/mysqld.sock;Protocol=Unix;Database=talrezo_test;User=talrezo;Password=talrezo;";

    public async Task InitializeAsync()
    {
        var csb = new MySqlConnectionStringBuilder(ConnectionString);
        var db = csb.Database;
        csb.Database = "";
        await using (var conn = new MySqlConnection(csb.ConnectionString))
        {
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand($"DROP DATABASE IF EXISTS `{db}`; CREATE DATABASE `{db}`;", conn);
            await cmd.ExecuteNonQueryAsync();
        }

        _stub = StubServer.Build([], "http://127.0.0.1:0");
        await _stub.StartAsync();
        StubUrl = _stub.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        _ = Server; // starts the API host and prepares the database
    }

    public Dictionary<string, string?> Settings => new()
    {
        ["ConnectionStrings:TalreZo"] = ConnectionString,
        ["TalreZo:CentralApi:BaseUrl"] = StubUrl,
        ["TalreZo:CentralApi:ApiKey"] = "stub-api-key",
        ["TalreZo:CentralApi:OwnerEmail"] = AdminEmail,
        ["TalreZo:PublicFeeds:EmergingThreats:Url"] = StubUrl + "/feeds/emerging-block-ips.txt",
        ["TalreZo:PublicFeeds:CinsArmy:Url"] = StubUrl + "/feeds/ci-badguys.txt",
        ["TalreZo:PublicFeeds:SpamhausDrop:Url"] = StubUrl + "/feeds/drop.txt",
        ["TalreZo:PublicFeeds:DShield:Url"] = StubUrl + "/feeds/block.txt",
        ["TalreZo:HostScan:Enabled"] = "true",
        ["TalreZo:HostScan:AutoQuarantine"] = "true",
        ["TalreZo:HostScan:ThreatDefinitionsUrl"] = StubUrl + "/hostscan/threat-db.json",
        ["TalreZo:HostScan:CacheDirectory"] = Path.Combine(StateDir, "host-scan"),
        ["TalreZo:HostScan:QuarantineDirectory"] = Path.Combine(StateDir, "quarantine"),
        ["TalreZo:HostScan:MalwareScanRoots:0"] = Path.Combine(StateDir, "scan"),
        ["TalreZo:HostScan:VirusScanRoots:0"] = Path.Combine(StateDir, "scan"),
        ["TalreZo:Firewall:BackupDirectory"] = Path.Combine(StateDir, "firewall-backups"),
        ["TalreZo:Firewall:ParanoidNftPath"] = Path.Combine(StateDir, "talrezo-paranoid.nft"),
        ["TalreZo:Firewall:NftIncludePath"] = Path.Combine(StateDir, "talrezo.nft"),
        ["TalreZo:Firewall:UfwBeforeRulesPath"] = Path.Combine(StateDir, "before.rules"),
        ["TalreZo:Logging:FilePath"] = Path.Combine(StateDir, "logs", "talrezo.log"),
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection(Settings));

    /// <summary>
    /// The talrezo command line run as a process from a shell-like start: settings come from the
    /// environment, as CliConfiguration reads them, pointed at the test database and the stand-ins.
    /// </summary>
    public async Task<(int Code, string Output)> TalreZoAsync(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "talrezo"))
        {
            WorkingDirectory = Directory.CreateDirectory(StateDir).FullName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (key, value) in Settings) psi.Environment[key.Replace(":", "__")] = value;
        psi.Environment["COLUMNS"] = "200";
        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, await stdout + await stderr);
    }

    /// <summary>The live TALREZO-POLICY chain's rules, as `iptables -S` lists them.</summary>
    public static string PolicyChainRules() => FirewallListing("iptables", "-S TALREZO-POLICY");

    /// <summary>What a firewall tool (iptables, ip6tables, nft) lists in the test's network namespace.</summary>
    public static string FirewallListing(string tool, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        var rules = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return rules;
    }

    /// <summary>A client signed in through the Login page as the instance owner (Admin role).</summary>
    public async Task<HttpClient> SignedInClientAsync()
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var resp = await PostFormAsync(client, "/Login", CredentialsForm(AdminPassword));
        Assert.Equal(HttpStatusCode.Redirect, resp.StatusCode);
        return client;
    }

    /// <summary>The Login page's first-step form for the instance owner.</summary>
    public static Dictionary<string, string> CredentialsForm(string password) =>
        new() { ["Step"] = "credentials", ["EmailOrUserName"] = AdminEmail, ["Password"] = password };

    public static string AntiforgeryToken(string html) =>
        Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    /// <summary>Loads the page for its antiforgery token, then posts the form to it.</summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string page, Dictionary<string, string> form, string? handler = null)
    {
        var html = await client.GetStringAsync(page);
        form["__RequestVerificationToken"] = AntiforgeryToken(html);
        var url = handler is null ? page : $"{page}?handler={handler}";
        return await client.PostAsync(url, new FormUrlEncodedContent(form));
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await base.DisposeAsync();
        if (_stub is not null)
            await _stub.DisposeAsync();
        try { Directory.Delete(StateDir, true); } catch (IOException) { }
    }
}
