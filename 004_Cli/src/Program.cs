/*
 * Parses the command line and runs one firewall administration command. Arguments are first
 * rewritten so short names like status or port reach their registered names, then checked. When
 * there is no real subcommand (empty input, or a help or version flag), a command tree without
 * handlers is built only to print help, so no configuration or database is touched. Otherwise
 * configuration is loaded, a service provider is built, the database is prepared, and each handler
 * resolves services from that one shared provider. Most commands that change rules write through a
 * service first and then call ApplyFromDatabaseAsync.
 */
using System.CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Spectre.Console;
using TalreZo.Cli;
using TalreZo.Shared;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Services;
using TalreZo.Shared.Services.Firewall;
using TalreZo.Shared.Services.HostScan;

return await MainAsync(args);

// Returns the exit code from whichever command tree handles the arguments. In the second path the
// provider is disposed only after InvokeAsync finishes, which matters because every handler
// closure captures it.
static async Task<int> MainAsync(string[] args)
{
    // Simple commands must work outside the data volume (non-root). Build DI only when needed.
    args = NormalizeArgv(args);
    // The stub commands carry names and descriptions but no handlers, so this tree only serves
    // help and version output; the port subtree is built with null handlers for the same reason.
    if (!ArgvLooksLikeCli(args))
    {
        var root = new RootCommand("TalreZo — firewall IP blocking for GarraRioHosting");
        root.AddCommand(new Command("xloomostatus", "Show sync times, rule counts, daemon health"));
        root.AddCommand(new Command("xloomoreport", "Report a bad IP to central + local deny"));
        root.AddCommand(new Command("xloomoadd", "Add local deny only"));
        root.AddCommand(new Command("xloomoremove", "Remove a block"));
        root.AddCommand(new Command("xloomolook", "Search by IP or comment (LIKE)"));
        root.AddCommand(new Command("xloomoautopilot", "Enable/disable auto-sync"));
        root.AddCommand(new Command("xloomolog", "Toggle file logging"));
        root.AddCommand(new Command("xloomooverride", "Add or remove whitelist/blacklist override"));
        root.AddCommand(new Command("xloomomode", "Switch firewall mode integrate|sole"));
        root.AddCommand(new Command("update", "Check GarneTraApi for a newer TalreZo package and apply it"));
        root.AddCommand(new Command("paranoid", "Mode control: off|powerdown|watchful|paranoid|lockdown"));
        root.AddCommand(new Command("traffic", "Live traffic monitor in the terminal (SSH-friendly). Ctrl+C to quit."));
        root.AddCommand(new Command("hostscan", "Host antivirus scan (queues jobs for the daemon)"));
        root.AddCommand(BuildPortHelpTree());
        return await root.InvokeAsync(args);
    }

    // From here on at least one non-flag argument is present and no help or version flag is, so
    // configuration and services are needed.
    var config = CliConfiguration.BuildOrExit();
    var services = new ServiceCollection();
    // The Warning level keeps routine informational logs from the services out of the command
    // output.
    services.AddLogging(b => b.AddConsole().SetMinimumLevel(LogLevel.Warning));
    services.AddSingleton(config);
    services.AddTalreZoCore(config);
    await using var sp = services.BuildServiceProvider();
    try
    {
        await sp.EnsureTalreZoDatabaseAsync();
    }
    catch
    {
        // Database missing/locked — commands below will report errors in context.
    }

    // These command names must match those in the help tree and the targets in NormalizeArgv, or
    // rewritten short names would not resolve to a command.
    var cli = new RootCommand("TalreZo — firewall IP blocking for GarraRioHosting");
    cli.AddCommand(BuildReportCommand(sp));
    cli.AddCommand(BuildAddCommand(sp));
    cli.AddCommand(BuildRemoveCommand(sp));
    cli.AddCommand(BuildLookCommand(sp));
    cli.AddCommand(BuildAutopilotCommand(sp));
    cli.AddCommand(BuildLogCommand(sp));
    cli.AddCommand(BuildOverrideCommand(sp));
    cli.AddCommand(BuildStatusCommand(sp));
    cli.AddCommand(BuildModeCommand(sp));
    cli.AddCommand(BuildUpdateCommand(sp));
    cli.AddCommand(BuildParanoidCommand(sp));
    cli.AddCommand(BuildTrafficCommand(sp));
    cli.AddCommand(BuildHostScanCommand(sp));
    cli.AddCommand(BuildPortCommandTree(sp));
    // A handler that sets Environment.ExitCode (update) keeps it when the parser itself succeeds.
    var code = await cli.InvokeAsync(args);
    return code != 0 ? code : Environment.ExitCode;
}

/// <summary>True when any argument is a real subcommand (not -h/--help).</summary>
static bool ArgvLooksLikeCli(string[] raw)
{
    if (raw.Length == 0)
        return false;
    // A help or version flag wins even when a subcommand is present, so "status --help" returns
    // false and is answered by the stub tree.
    foreach (var a in raw)
    {
        if (a is "-h" or "--help" or "-?" or "--version")
            return false;
    }

    // Otherwise one argument that does not start with a dash is enough; "--once" alone returns
    // false.
    foreach (var a in raw)
    {
        if (!a.StartsWith('-'))
            return true;
    }

    return false;
}

static string[] NormalizeArgv(string[] raw)
{
    if (raw.Length == 0)
        return raw;
    var mapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["status"] = "xloomostatus",
        ["report"] = "xloomoreport",
        ["add"] = "xloomoadd",
        ["remove"] = "xloomoremove",
        ["look"] = "xloomolook",
        ["autopilot"] = "xloomoautopilot",
        ["log"] = "xloomolog",
        ["override"] = "xloomooverride",
        ["mode"] = "xloomomode",
        ["port"] = "xloomoport",
    };
    // Only the first argument is looked up, and case is ignored: ["Status"] becomes
    // ["xloomostatus"] and ["port", "list"] becomes ["xloomoport", "list"]. "update", "paranoid",
    // "traffic" and "hostscan" pass through because they are registered under those names.
    if (!mapped.TryGetValue(raw[0], out var first))
        return raw;
    // When a rewrite happens, a new array is returned and the caller's array is left unchanged; an
    // unmapped first argument returns the original array itself.
    var cp = new string[raw.Length];
    cp[0] = first;
    Array.Copy(raw, 1, cp, 1, raw.Length - 1);
    return cp;
}

static Command BuildReportCommand(ServiceProvider sp)
{
    var cmd = new Command("xloomoreport", "Report a bad IP to central + local deny");
    var spec = new Argument<string>("spec", "ip:deny:comment:...");
    cmd.AddArgument(spec);
    cmd.SetHandler(async (string s) =>
    {
        var (ip, comment) = ParseSpec(s);
        var entries = sp.GetRequiredService<IIpEntryService>();
        var apply = sp.GetRequiredService<IFirewallApplyService>();
        // ReportAsync records Environment.UserName as the actor, then the live firewall is rebuilt
        // from the database. This differs from the add command only in calling ReportAsync instead
        // of AddLocalAsync.
        var entry = await entries.ReportAsync(ip, comment, Environment.UserName, forwardCentral: true);
        await apply.ApplyFromDatabaseAsync();
        AnsiConsole.MarkupLine($"[green]Reported[/] {entry.IpAddress}");
    }, spec);
    return cmd;
}

static Command BuildAddCommand(ServiceProvider sp)
{
    var cmd = new Command("xloomoadd", "Add local deny only");
    var spec = new Argument<string>("spec", "ip:deny:comment:...");
    cmd.AddArgument(spec);
    cmd.SetHandler(async (string s) =>
    {
        var (ip, comment) = ParseSpec(s);
        var entries = sp.GetRequiredService<IIpEntryService>();
        var apply = sp.GetRequiredService<IFirewallApplyService>();
        // The flow is the same as for report, and the same ParseSpec format applies, but
        // AddLocalAsync is called instead.
        var entry = await entries.AddLocalAsync(ip, comment, Environment.UserName);
        await apply.ApplyFromDatabaseAsync();
        AnsiConsole.MarkupLine($"[green]Added[/] {entry.IpAddress}");
    }, spec);
    return cmd;
}

static Command BuildRemoveCommand(ServiceProvider sp)
{
    var cmd = new Command("xloomoremove", "Remove a block");
    var spec = new Argument<string>("spec", "ip:deny:comment:...");
    cmd.AddArgument(spec);
    cmd.SetHandler(async (string s) =>
    {
        var (ip, _) = ParseSpec(s);
        var entries = sp.GetRequiredService<IIpEntryService>();
        var apply = sp.GetRequiredService<IFirewallApplyService>();
        // Only the IP part of the spec is used. The firewall is re-applied only when a row was
        // removed, so a missing IP prints Not found and leaves live rules as they are.
        var ok = await entries.RemoveAsync(ip, Environment.UserName);
        if (ok)
            await apply.ApplyFromDatabaseAsync();
        AnsiConsole.MarkupLine(ok ? $"[yellow]Removed[/] {ip}" : "[red]Not found[/]");
    }, spec);
    return cmd;
}

static Command BuildLookCommand(ServiceProvider sp)
{
    var cmd = new Command("xloomolook", "Search by IP or comment (LIKE)");
    var query = new Argument<string>("query", "ip:comment fragment");
    cmd.AddArgument(query);
    cmd.SetHandler(async (string q) =>
    {
        var ipPart = q.Contains(':') ? q.Split(':', 2)[0] + " " + q.Split(':', 2)[1] : q;
        var svc = sp.GetRequiredService<IIpEntryService>();
        var rows = await svc.LookupAsync(ipPart, 50);
        var table = new Table()
            .AddColumns("IP", "Status", "Source", "Comment");
        foreach (var row in rows)
            table.AddRow(row.IpAddress, row.Status, row.Source, Markup.Escape(row.Comment ?? ""));
        AnsiConsole.Write(table);
    }, query);
    return cmd;
}

static Command BuildAutopilotCommand(ServiceProvider sp)
{
    var cmd = new Command("xloomoautopilot", "Enable/disable auto-sync");
    var state = new Argument<string>("state", "on|off");
    cmd.AddArgument(state);
    cmd.SetHandler(async (string s) =>
    {
        // Only "on" enables, in any case. Every other value, such as "yes" or a typo, stores
        // false.
        var on = s.Equals("on", StringComparison.OrdinalIgnoreCase);
        var settings = sp.GetRequiredService<ISettingsService>();
        await settings.SetBoolAsync("Autopilot", on);
        AnsiConsole.MarkupLine($"Autopilot [bold]{(on ? "on" : "off")}[/]");
    }, state);
    return cmd;
}

static Command BuildLogCommand(ServiceProvider sp)
{
    var cmd = new Command("xloomolog", "Toggle file logging");
    var state = new Argument<string>("state", "on|off");
    cmd.AddArgument(state);
    cmd.SetHandler(async (string s) =>
    {
        // The same rule as autopilot applies: anything but "on" stores false for FileLogging. The
        // rotation note in the message is fixed text and is not read from settings.
        var on = s.Equals("on", StringComparison.OrdinalIgnoreCase);
        var settings = sp.GetRequiredService<ISettingsService>();
        await settings.SetBoolAsync("FileLogging", on);
        AnsiConsole.MarkupLine($"File logging [bold]{(on ? "on" : "off")}[/] (Serilog: 10 MB rolls, ~48h retain)");
    }, state);
    return cmd;
}

static Command BuildOverrideCommand(ServiceProvider sp)
{
    var cmd = new Command("xloomooverride", "Add or remove whitelist/blacklist override");
    var action = new Argument<string>("action", "add|remove");
    var ip = new Argument<string>("ip");
    var mode = new Argument<string>("mode", () => "blacklist", "whitelist|blacklist");
    cmd.AddArgument(action);
    cmd.AddArgument(ip);
    cmd.AddArgument(mode);
    cmd.SetHandler(async (string act, string target, string m) =>
    {
        var entries = sp.GetRequiredService<IIpEntryService>();
        var apply = sp.GetRequiredService<IFirewallApplyService>();
        // Any action other than remove is handled as add. Remove ignores the mode argument and
        // calls the same RemoveAsync as the remove command.
        if (act.Equals("remove", StringComparison.OrdinalIgnoreCase))
            await entries.RemoveAsync(target, Environment.UserName);
        else
        {
            // Only "whitelist", in any case, selects a whitelist override. Any other mode value
            // creates a blacklist override tagged "cli override".
            var wl = m.Equals("whitelist", StringComparison.OrdinalIgnoreCase);
            await entries.OverrideAsync(target, wl, Environment.UserName, "cli override");
        }
        // The firewall is re-applied after both branches, whatever RemoveAsync returned.
        await apply.ApplyFromDatabaseAsync();
        AnsiConsole.MarkupLine("[green]Override applied[/]");
    }, action, ip, mode);
    return cmd;
}

static Command BuildStatusCommand(ServiceProvider sp)
{
    var cmd = new Command("xloomostatus", "Show sync times, rule counts, daemon health");
    cmd.SetHandler(async () =>
    {
        var entries = sp.GetRequiredService<IIpEntryService>();
        var settings = sp.GetRequiredService<ISettingsService>();
        var firewall = sp.GetRequiredService<IFirewallEngine>();
        // Each setting falls back to a display default when unset: "never" for sync times, true
        // for Autopilot, and the literal defaults shown for mode, paranoid mode and emergency
        // port.
        var stats = await entries.GetDashboardStatsAsync();
        var lastCentral = await settings.GetAsync("LastCentralSyncUtc") ?? "never";
        var lastPublic = await settings.GetAsync("LastPublicSyncUtc") ?? "never";
        var autopilot = await settings.GetBoolAsync("Autopilot", true);
        var mode = await settings.GetAsync("FirewallMode") ?? "Integrate";
        var paranoid = await settings.GetAsync(ParanoidModeService.SettingKey) ?? "Off";
        var emergencyPort = await settings.GetAsync("EmergencyPort") ?? "5088";
        // The backend comes from the firewall engine rather than from stored settings.
        var backend = await firewall.DetectBackendAsync();
        AnsiConsole.Write(new Panel(
            $"Blocked: {stats.Blocked}\nPending: {stats.Pending}\nWhitelisted: {stats.Whitelisted}\n" +
            $"Public feeds: {stats.PublicBlocklist}\nCentral: {stats.CentralBlocklist}\nUser reports: {stats.UserReports}\n" +
            $"Last central: {lastCentral}\nLast public: {lastPublic}\nAutopilot: {autopilot}\n" +
            $"Firewall mode: {mode}\nParanoid mode: {paranoid}\nEmergency port: {emergencyPort}\nBackend: {backend}")
        {
            Header = new PanelHeader("TalreZo status"),
        });
    });
    return cmd;
}

static Command BuildModeCommand(ServiceProvider sp)
{
    var cmd = new Command("xloomomode", "Switch firewall mode integrate|sole");
    var mode = new Argument<string>("mode", "integrate|sole");
    cmd.AddArgument(mode);
    cmd.SetHandler(async (string m) =>
    {
        // Only "sole" selects Sole mode; any other value means Integrate and skips the prompt. The
        // prompt defaults to no, so pressing Enter cancels.
        var sole = m.Equals("sole", StringComparison.OrdinalIgnoreCase);
        if (sole && !AnsiConsole.Confirm("[red]Sole mode disables UFW and takes full control. Continue?[/]", false))
        {
            AnsiConsole.MarkupLine("[yellow]Cancelled[/]");
            return;
        }
        var engine = sp.GetRequiredService<IFirewallEngine>();
        var settings = sp.GetRequiredService<ISettingsService>();
        var apply = sp.GetRequiredService<IFirewallApplyService>();
        var firewallMode = sole ? FirewallMode.Sole : FirewallMode.Integrate;
        // The engine switches first, then FirewallMode is saved and rules are rebuilt from the
        // database, so the stored mode already matches the engine when the rebuild runs.
        await engine.SwitchModeAsync(firewallMode);
        await settings.SetAsync("FirewallMode", firewallMode.ToString());
        await apply.ApplyFromDatabaseAsync();
        AnsiConsole.MarkupLine($"Mode set to [bold]{firewallMode}[/]");
    }, mode);
    return cmd;
}

static Command BuildUpdateCommand(ServiceProvider sp)
{
    var cmd = new Command("update", "Check GarneTraApi for a newer TalreZo package and apply it");
    var apply = new Option<bool>("--apply", () => true, "Download and dpkg -i when newer (default true)");
    var check = new Option<bool>("--check", () => false, "Only report; do not install");
    cmd.AddOption(apply);
    cmd.AddOption(check);
    cmd.SetHandler(async (bool doApply, bool checkOnly) =>
    {
        var svc = sp.GetRequiredService<IPackageUpdateService>();
        // --check takes priority over --apply, so giving both yields false and the service only
        // reports. With neither option, apply defaults to true and a newer package is installed.
        var effectiveApply = doApply && !checkOnly;
        var result = await svc.CheckAndApplyAsync(effectiveApply);
        if (result.Ok)
        {
            // Messages are escaped because Spectre markup reads square brackets as tags; a null
            // LatestVersion shows as a dash.
            AnsiConsole.MarkupLine(
                $"[green]{Markup.Escape(result.Message)}[/] " +
                $"(current={result.CurrentVersion}, latest={result.LatestVersion ?? "-"})");
        }
        else
        {
            AnsiConsole.MarkupLine(
                $"[yellow]{Markup.Escape(result.Message)}[/] " +
                $"(current={result.CurrentVersion})");
        }

        // Exit code 1 marks a check or install that reported failure.
        Environment.ExitCode = result.Ok ? 0 : 1;
    }, apply, check);
    return cmd;
}

static Command BuildParanoidCommand(ServiceProvider sp)
{
    var cmd = new Command("paranoid", "Mode control: off|powerdown|watchful|paranoid|lockdown");
    var mode = new Argument<string>("mode", "off|powerdown|watchful|paranoid|lockdown");
    cmd.AddArgument(mode);
    cmd.SetHandler(async (string m) =>
    {
        // Parsing is delegated to ParanoidModeService. Only Paranoid, Lockdown and PowerDown ask
        // for confirmation, each defaulting to no; the other modes apply without a prompt.
        var parsed = ParanoidModeService.Parse(m);
        if (parsed == ParanoidMode.Paranoid &&
            !AnsiConsole.Confirm("[red]Paranoid closes ALL inbound ports except emergency + explicit Allow rules. Continue?[/]", false))
        {
            AnsiConsole.MarkupLine("[yellow]Cancelled[/]");
            return;
        }

        if (parsed == ParanoidMode.Lockdown &&
            !AnsiConsole.Confirm("[red]LOCKDOWN: nothing in or out except the emergency port. " +
                                 "Allow rules will be suspended and restored when you leave Lockdown. Continue?[/]", false))
        {
            AnsiConsole.MarkupLine("[yellow]Cancelled[/]");
            return;
        }

        if (parsed == ParanoidMode.PowerDown &&
            !AnsiConsole.Confirm("[yellow]POWER DOWN: backup live rules and allow ALL traffic until you leave this mode. Continue?[/]", false))
        {
            AnsiConsole.MarkupLine("[yellow]Cancelled[/]");
            return;
        }

        var svc = sp.GetRequiredService<IParanoidModeService>();
        var apply = sp.GetRequiredService<IFirewallApplyService>();
        // The mode is stored with the current user name before rules are rebuilt. The emergency
        // port is read afterwards, so the message shows the value in effect.
        await svc.SetModeAsync(parsed, Environment.UserName);
        await apply.ApplyFromDatabaseAsync();
        var emergency = await svc.GetEmergencyPortAsync();
        AnsiConsole.MarkupLine($"Mode → [bold]{parsed}[/] (emergency port {emergency})");
        // Access guidance is printed only for the two restricting modes. The PowerDown note
        // follows because that mode opens the firewall.
        if (parsed is ParanoidMode.Lockdown or ParanoidMode.Paranoid)
            AnsiConsole.MarkupLine($"[yellow]Reach TalreZo at http://SERVER_IP:{emergency} if locked out of proxied domains.[/]");
        if (parsed == ParanoidMode.PowerDown)
            AnsiConsole.MarkupLine("[yellow]Firewall open. Snapshot under /var/lib/talrezo/firewall-backups/. Switch mode to restore + re-apply.[/]");
    }, mode);
    return cmd;
}

static Command BuildTrafficCommand(ServiceProvider sp)
{
    var cmd = new Command("traffic", "Live traffic monitor in the terminal (SSH-friendly). Ctrl+C to quit.");
    var interval = new Option<int>("--interval", () => 2, "Refresh interval in seconds (1–60)");
    var rows = new Option<int>("--rows", () => 20, "Feed rows to show (5–80)");
    var once = new Option<bool>("--once", () => false, "Print one snapshot and exit");
    cmd.AddOption(interval);
    cmd.AddOption(rows);
    cmd.AddOption(once);
    cmd.SetHandler(async (int seconds, int rowCap, bool singleShot) =>
    {
        var feedSvc = sp.GetRequiredService<ITrafficMonitorService>();
        var dash = sp.GetRequiredService<IDashboardMetricsService>();
        var paranoid = sp.GetRequiredService<IParanoidModeService>();
        // The interval is clamped before conversion, so 0 becomes 1000 ms and 120 becomes 60000
        // ms. The row count is passed through unchanged, and no cancellation token is supplied
        // here.
        var ms = Math.Clamp(seconds, 1, 60) * 1000;
        await LiveTrafficMonitor.RunAsync(feedSvc, dash, paranoid, ms, rowCap, singleShot, CancellationToken.None);
    }, interval, rows, once);
    return cmd;
}

static Command BuildHostScanCommand(ServiceProvider sp)
{
    var cmd = new Command("hostscan", "Host antivirus scan (queues jobs for the daemon)");
    var action = new Argument<string>("action", "start|status|cancel|clear-queue|process|quarantine|refresh");
    var mode = new Option<string>("--mode", () => "full", "malware|virus|full (for start)");
    cmd.AddArgument(action);
    cmd.AddOption(mode);
    cmd.SetHandler(async (string act, string mode) =>
    {
        var hs = sp.GetRequiredService<IHostScanService>();
        // The action is trimmed and lower-cased, so " Start " matches start. "clear" is accepted
        // as an alias of clear-queue.
        switch (act.Trim().ToLowerInvariant())
        {
            case "start":
            {
                // The --mode option is passed as given and defaults to full. Only start uses it;
                // the other actions ignore it.
                var r = hs.RequestStart(mode);
                AnsiConsole.MarkupLine(r.Ok ? $"[green]{Markup.Escape(r.Message ?? "Queued")}[/]" : $"[red]{Markup.Escape(r.Error ?? "Failed")}[/]");
                // The exit code follows the request result; a null message or error falls back to
                // the literal text.
                Environment.ExitCode = r.Ok ? 0 : 1;
                break;
            }
            case "status":
            {
                var status = hs.GetStatus();
                var engine = hs.GetEngineInfo();
                AnsiConsole.Write(new Panel(
                    $"Running: {status.Running}\n" +
                    $"Queued: {status.Queued}\n" +
                    $"Cancel requested: {status.CancelRequested}\n" +
                    $"Job: {status.JobType ?? "-"} / {status.JobMode ?? "-"} @ {status.JobRequestedUtc ?? "-"}\n" +
                    $"Phase: {status.Phase}\n" +
                    $"Percent: {status.Percent}\n" +
                    $"Headline: {status.Headline}\n" +
                    $"Current: {status.CurrentItem}\n" +
                    $"Threats: {status.ThreatsFound}\n" +
                    $"Engine: {engine.Engine} {engine.EngineVersion}\n" +
                    $"Signatures: {engine.SignatureCount} (DB {engine.ThreatDbVersion})\n" +
                    $"Last error: {status.LastError ?? "-"}\n" +
                    $"Updated: {status.UpdatedUtc ?? "-"}\n" +
                    $"Completed: {status.LastCompletedUtc ?? "-"}")
                {
                    Header = new PanelHeader("Host scan status"),
                });
                // Only the first 40 threats are listed. Paths and reasons are escaped because they
                // may contain square brackets.
                if (status.Threats.Count > 0)
                {
                    var table = new Table().AddColumn("Path").AddColumn("Reason").AddColumn("Kind");
                    foreach (var t in status.Threats.Take(40))
                        table.AddRow(Markup.Escape(t.Path), Markup.Escape(t.Reason), t.Kind);
                    AnsiConsole.Write(table);
                }
                break;
            }
            case "cancel":
            {
                var r = hs.RequestCancel();
                AnsiConsole.MarkupLine(r.Ok ? $"[yellow]{Markup.Escape(r.Message ?? "Cancel requested")}[/]" : $"[red]{Markup.Escape(r.Error ?? "Cancel failed")}[/]");
                Environment.ExitCode = r.Ok ? 0 : 1;
                break;
            }
            case "clear":
            case "clear-queue":
            {
                var r = hs.RequestClearQueue();
                AnsiConsole.MarkupLine(r.Ok ? $"[yellow]{Markup.Escape(r.Message ?? "Queue cleared")}[/]" : $"[red]{Markup.Escape(r.Error ?? "Clear failed")}[/]");
                Environment.ExitCode = r.Ok ? 0 : 1;
                break;
            }
            case "process":
            {
                // Instead of queuing a request, process awaits ProcessPendingJobsAsync directly,
                // then prints the status read after it returns.
                await hs.ProcessPendingJobsAsync(CancellationToken.None);
                var st = hs.GetStatus();
                AnsiConsole.MarkupLine($"[green]Processed. Running={st.Running} Queued={st.Queued} Phase={Markup.Escape(st.Phase)}[/]");
                break;
            }
            case "quarantine":
            {
                var list = hs.ListQuarantine();
                var table = new Table().AddColumn("Id").AddColumn("Original").AddColumn("Reason").AddColumn("Kind");
                foreach (var q in list)
                    table.AddRow(q.Id, Markup.Escape(q.OriginalPath), Markup.Escape(q.Reason), q.Kind);
                AnsiConsole.Write(table);
                // The count is printed even when the list is empty, which gives "0 quarantined"
                // under an empty table.
                AnsiConsole.MarkupLine($"[grey]{list.Count} quarantined[/]");
                break;
            }
            case "refresh":
            {
                var r = hs.RequestRefreshDefinitions();
                AnsiConsole.MarkupLine(r.Ok ? $"[green]{Markup.Escape(r.Message ?? "Queued")}[/]" : $"[red]{Markup.Escape(r.Error ?? "Failed")}[/]");
                Environment.ExitCode = r.Ok ? 0 : 1;
                break;
            }
            default:
                // Any unrecognised action prints this message and sets exit code 1.
                AnsiConsole.MarkupLine("[red]action must be start|status|cancel|quarantine|refresh[/]");
                Environment.ExitCode = 1;
                break;
        }

    }, action, mode);
    return cmd;
}

// Builds the port subtree for the help path. The null handlers tell BuildPortAllowDenyCommand and
// BuildPortRemoveCommand to attach nothing, and list gets no handler.
static Command BuildPortHelpTree()
{
    var port = new Command("xloomoport", "Allow/deny/list/remove firewall port rules");
    port.AddCommand(BuildPortAllowDenyCommand("allow", "Allow", null));
    port.AddCommand(BuildPortAllowDenyCommand("deny", "Deny", null));
    port.AddCommand(new Command("list", "List port rules"));
    port.AddCommand(BuildPortRemoveCommand(null));
    return port;
}

static Command BuildPortCommandTree(ServiceProvider sp)
{
    var port = new Command("xloomoport", "Allow/deny/list/remove firewall port rules");
    // Allow and deny share one writer built by ExecutePortWriteAsync; only the action string
    // passed to the service differs.
    port.AddCommand(BuildPortAllowDenyCommand("allow", "Allow", ExecutePortWriteAsync(sp, "Allow")));
    port.AddCommand(BuildPortAllowDenyCommand("deny", "Deny", ExecutePortWriteAsync(sp, "Deny")));

    var list = new Command("list", "List port rules");
    list.SetHandler(async () =>
    {
        var svc = sp.GetRequiredService<IPortRuleService>();
        var rows = await svc.ListAsync();
        var table = new Table()
            .AddColumn("Id")
            .AddColumn("Action")
            .AddColumn("Proto")
            .AddColumn("Port")
            .AddColumn("Source")
            .AddColumn("Enabled")
            .AddColumn("Comment");
        foreach (var row in rows)
        {
            // A single port shows as one number and a span as start-end, such as 8000-8100. A null
            // source shows as "any", and comments are escaped.
            var range = row.PortStart == row.PortEnd ? row.PortStart.ToString() : $"{row.PortStart}-{row.PortEnd}";
            table.AddRow(
                row.Id.ToString(),
                row.Action,
                row.Protocol,
                range,
                row.SourceCidr ?? "any",
                row.Enabled ? "yes" : "no",
                Markup.Escape(row.Comment ?? ""));
        }

        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine($"[grey]{rows.Count} port rule(s)[/]");
    });
    port.AddCommand(list);
    port.AddCommand(BuildPortRemoveCommand(async (id) =>
    {
        // Service failures are caught, printed and turned into exit code 1 instead of propagating
        // out of the handler.
        try
        {
            var svc = sp.GetRequiredService<IPortRuleService>();
            var apply = sp.GetRequiredService<IFirewallApplyService>();
            var ok = await svc.RemoveAsync(id, Environment.UserName);
            // A missing id leaves live rules untouched and sets exit code 1.
            if (ok)
            {
                await apply.ApplyFromDatabaseAsync();
                AnsiConsole.MarkupLine($"[yellow]Removed[/] port rule id={id}");
            }
            else
            {
                AnsiConsole.MarkupLine($"[red]Not found[/] id={id}");
                Environment.ExitCode = 1;
            }
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(ex.Message)}[/]");
            Environment.ExitCode = 1;
        }
    }));
    return port;
}

// Returns a closure that captures the provider and the action label. Each subcommand gets its
// handler when the tree is built, but services are resolved only when the handler runs. Parameters
// arrive as port, protocol, comment and source, matching the symbols bound in
// BuildPortAllowDenyCommand.
static Func<int, string, string?, string?, Task> ExecutePortWriteAsync(ServiceProvider sp, string action) =>
    async (port, proto, comment, source) =>
    {
        try
        {
            var svc = sp.GetRequiredService<IPortRuleService>();
            var apply = sp.GetRequiredService<IFirewallApplyService>();
            // The service takes protocol before port and gets null in the third position, so this
            // order differs from the closure's. Only PortStart is printed below.
            var row = await svc.AddAsync(proto, port, null, action, source, comment, Environment.UserName);
            await apply.ApplyFromDatabaseAsync();
            AnsiConsole.MarkupLine(
                $"[green]{Markup.Escape(row.Action)}[/] {Markup.Escape(row.Protocol)} " +
                $"port {row.PortStart} id={row.Id} src={Markup.Escape(row.SourceCidr ?? "any")}");
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]{Markup.Escape(ex.Message)}[/]");
            Environment.ExitCode = 1;
        }
    };

static Command BuildPortAllowDenyCommand(string name, string actionLabel, Func<int, string, string?, string?, Task>? handler)
{
    var cmd = new Command(name, $"{actionLabel} inbound traffic on a port");
    var port = new Argument<int>("port", "Port number (1–65535)");
    // Protocol defaults to Tcp. Comment and source default to null, and a null source is printed
    // as src=any by the writer.
    var proto = new Option<string>("--proto", () => "Tcp", "Tcp|Udp|Both");
    var comment = new Option<string?>("--comment", "Rule comment");
    var source = new Option<string?>("--source", "Source IP or CIDR (default: any)");
    cmd.AddArgument(port);
    cmd.AddOption(proto);
    cmd.AddOption(comment);
    cmd.AddOption(source);
    // With a null handler the command is still parsed and listed in help, but invoking it has
    // nothing to run.
    if (handler != null)
        cmd.SetHandler(handler, port, proto, comment, source);
    return cmd;
}

static Command BuildPortRemoveCommand(Func<long, Task>? handler)
{
    var cmd = new Command("remove", "Remove a port rule by id");
    // The id is parsed as a long, so the parser rejects non-numeric input before any handler runs.
    var id = new Argument<long>("id", "Port rule id from list");
    cmd.AddArgument(id);
    if (handler != null)
        cmd.SetHandler(handler, id);
    return cmd;
}

static (string Ip, string Comment) ParseSpec(string spec)
{
    var parts = spec.Split(':');
    // Split always returns at least one element, so in practice only the blank-first-part check
    // throws, for example on ":deny" or a spec of spaces.
    if (parts.Length == 0 || string.IsNullOrWhiteSpace(parts[0]))
        throw new ArgumentException("IP required.");
    var ip = parts[0].Trim();
    var comment = parts.Length >= 3 ? string.Join(':', parts.Skip(2)) : parts.Length == 2 ? parts[1] : "";
    return (ip, comment);
}
