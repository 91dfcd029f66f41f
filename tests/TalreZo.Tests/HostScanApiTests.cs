// Host-scan jobs over HTTP (A8-A11). The API only queues jobs; the root daemon (`talrezo hostscan
// process`) runs them, which the tests do by calling the same service method, or, for the
// definitions refresh, by running the talrezo program.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TalreZo.Shared.Services.HostScan;
using Xunit;

namespace TalreZo.Tests;

[Collection("app")]
public sealed class HostScanApiTests(TalreZoApp app)
{
    /// <summary>
    /// Creating the directory on every read ensures it exists before a test writes files into it.
    /// It is the same StateDir/scan path that the test host's settings give as the malware and
    /// virus scan root, so files placed here are what a scan visits.
    /// </summary>
    private string ScanRoot => Directory.CreateDirectory(Path.Combine(app.StateDir, "scan")).FullName;

    /// <summary>
    /// The POST must return 200 before the queued job is run in-process through
    /// ProcessPendingJobsAsync. The status read afterwards therefore reflects the finished job. A
    /// null body is sent as an empty JSON object.
    /// </summary>
    private async Task<JsonElement> RunAsync(HttpClient client, string path, object? body = null)
    {
        var resp = await client.PostAsJsonAsync(path, body ?? new { });
        Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
        await app.Services.GetRequiredService<IHostScanService>().ProcessPendingJobsAsync();
        return await client.GetFromJsonAsync<JsonElement>("/api/hostscan/status");
    }

    /// <summary>
    /// Clearing the queue first means a job left pending by another test in the shared fixture
    /// cannot make the refresh be refused. The refresh then loads the signatures before any scan
    /// runs.
    /// </summary>
    private async Task<HttpClient> ReadyClientAsync()
    {
        var client = await app.SignedInClientAsync();
        await client.PostAsync("/api/hostscan/clear-queue", null);
        await RunAsync(client, "/api/hostscan/definitions/refresh");
        return client;
    }

    [Fact]
    public async Task Definitions_refresh_loads_the_stand_in_signatures()
    {
        // The host has read the bundled definitions; `talrezo hostscan process`, another process,
        // runs the queued refresh, and the running host then serves the new ones.
        var client = await app.SignedInClientAsync();
        await client.PostAsync("/api/hostscan/clear-queue", null);
        // Deleting the user definitions file leaves only the bundled set, so the next assertion
        // expects version bundled-1.
        File.Delete(app.Services.GetRequiredService<IHostScanSignatures>().GetUserDbPath());
        Assert.Equal("bundled-1", (await client.GetFromJsonAsync<JsonElement>("/api/hostscan/engine")).GetProperty("threatDbVersion").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/hostscan/definitions/refresh", new { })).StatusCode);
        // The queued refresh runs in a separate talrezo process, not through
        // ProcessPendingJobsAsync. The engine endpoint read next must therefore show definitions
        // written by another process.
        await app.TalreZoAsync("hostscan", "process");
        var engine = await client.GetFromJsonAsync<JsonElement>("/api/hostscan/engine");
        Assert.Equal(4, engine.GetProperty("signatureCount").GetInt32());
        Assert.Equal("stub-2026.12", engine.GetProperty("threatDbVersion").GetString());
    }

    [Fact]
    public async Task Scan_quarantines_a_threat_which_can_be_restored_or_deleted()
    {
        var client = await ReadyClientAsync();
        var infected = Path.Combine(ScanRoot, "eicar.txt");
        var miner = Path.Combine(ScanRoot, "xmrig");
        File.WriteAllText(infected, TalreZoApp.Eicar);
        File.WriteAllText(miner, "binary");

        // Both files are expected to count as threats. With AutoQuarantine enabled in the host
        // settings, the infected file is moved off its original path.
        var status = await RunAsync(client, "/api/hostscan/start", new { mode = "full" });
        Assert.Equal(2, status.GetProperty("threatsFound").GetInt32());
        Assert.False(File.Exists(infected));

        var quarantine = await client.GetFromJsonAsync<JsonElement>("/api/hostscan/quarantine");
        // Single throws unless exactly one quarantine entry has this original path, so a duplicate
        // or missing entry fails the test.
        var id = quarantine.EnumerateArray().Single(q => q.GetProperty("originalPath").GetString() == infected).GetProperty("id").GetString();
        await RunAsync(client, $"/api/hostscan/quarantine/{id}/restore");
        Assert.Equal(TalreZoApp.Eicar, File.ReadAllText(infected));

        // The quarantine list fetched before the restore is reused here, and it still holds the
        // miner entry.
        var minerId = quarantine.EnumerateArray().Single(q => q.GetProperty("originalPath").GetString() == miner).GetProperty("id").GetString();
        await RunAsync(client, $"/api/hostscan/quarantine/{minerId}/delete");
        // The check is against the raw JSON text, so the id must not appear anywhere in the
        // listing.
        Assert.DoesNotContain(minerId!, await client.GetStringAsync("/api/hostscan/quarantine"));
        // The restore put the file back, so it is removed to keep later scans in the shared
        // fixture from finding it.
        File.Delete(infected);
    }

    [Fact]
    public async Task Ignored_paths_are_skipped_and_can_be_removed()
    {
        var client = await ReadyClientAsync();
        var file = Path.Combine(ScanRoot, "known-good.txt");
        File.WriteAllText(file, TalreZoApp.Eicar);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/hostscan/ignored", new { path = file, reason = "test vector" })).StatusCode);
        // A whitespace-only path is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/hostscan/ignored", new { path = " " })).StatusCode);
        Assert.Contains("known-good.txt", await client.GetStringAsync("/api/hostscan/ignored"));

        var status = await RunAsync(client, "/api/hostscan/start", new { mode = "virus" });
        // The ignored file is neither counted nor quarantined, even though auto-quarantine is on.
        Assert.Equal(0, status.GetProperty("threatsFound").GetInt32());
        Assert.True(File.Exists(file));

        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync("/api/hostscan/ignored?path=" + Uri.EscapeDataString(file))).StatusCode);
        // Removing the same path a second time gives 404, since the entry is already gone.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/hostscan/ignored?path=" + Uri.EscapeDataString(file))).StatusCode);
        File.Delete(file);
    }

    [Fact]
    public async Task Start_refuses_bad_modes_and_a_second_job_and_clear_queue_empties_it()
    {
        var client = await ReadyClientAsync();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/hostscan/start", new { mode = "bogus" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/hostscan/start", new { mode = "full" })).StatusCode);
        // Only one job may be pending, so a second start is refused while the first is still
        // queued.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/hostscan/start", new { mode = "full" })).StatusCode);
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/hostscan/status")).GetProperty("queued").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/hostscan/clear-queue", null)).StatusCode);
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/hostscan/status")).GetProperty("queued").GetBoolean());
        // Cancel returns 200 even after the queue was emptied and no job ran.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/hostscan/cancel", null)).StatusCode);
    }
}
