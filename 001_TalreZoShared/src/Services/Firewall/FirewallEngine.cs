using System.Diagnostics;
using System.Text;
using TalreZo.Shared.Entities;
using TalreZo.Shared.Enums;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;
using TalreZo.Shared.Security;

namespace TalreZo.Shared.Services.Firewall;

public sealed class FirewallEngine : IFirewallEngine
{
    private readonly IOptions<TalreZoOptions> _options;
    private readonly ILogger<FirewallEngine> _logger;

    private const string MarkerBegin = "# BEGIN TalreZo";
    private const string MarkerEnd = "# END TalreZo";
    private const string PolicyChain = "TALREZO-POLICY";
    private const string OutputChain = "TALREZO-OUTPUT";

    [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
    private static extern uint geteuid();

    public FirewallEngine(IOptions<TalreZoOptions> options, ILogger<FirewallEngine> logger)
    {
        _options = options;
        _logger = logger;
    }

    public async Task EnsureIpsetAsync(CancellationToken ct = default)
    {
        var name = InputSanitizer.EscapeShellArg(_options.Value.Firewall.IpsetName);
        var (code, _, err) = await RunAsync("ipset", new[] { "list", name }, ct);
        if (code == 0)
            return;

        _logger.LogInformation("Creating ipset {Name}", name);
        await RunAsync("ipset", new[] { "create", name, "hash:ip", "family", "inet", "maxelem", "1000000", "-exist" }, ct);
        await RunAsync("ipset", new[] { "create", name + "6", "hash:ip", "family", "inet6", "maxelem", "1000000", "-exist" }, ct);
    }

    public async Task ApplyBlocklistAsync(IReadOnlyList<string> blockedIps, CancellationToken ct = default)
    {
        await ApplyPolicyAsync(new FirewallPolicyState(
            ParanoidMode.Off,
            blockedIps,
            Array.Empty<PortRule>(),
            _options.Value.Firewall.EmergencyPort), ct);
    }

    public async Task ApplyPolicyAsync(FirewallPolicyState state, CancellationToken ct = default)
    {
        if (state.ParanoidMode == ParanoidMode.PowerDown)
        {
            await ApplyPowerDownOpenAsync(ct);
            return;
        }

        await EnsureIpsetAsync(ct);

        var name = InputSanitizer.EscapeShellArg(_options.Value.Firewall.IpsetName);
        await RunAsync("ipset", new[] { "flush", name }, ct);
        await RunAsync("ipset", new[] { "flush", name + "6" }, ct);

        var blocked4 = new List<string>();
        foreach (var ip in state.BlockedIps)
        {
            if (!InputSanitizer.TryNormalizeIp(ip, out var normalized, out _, out _))
                continue;
            var set = normalized.Contains(':', StringComparison.Ordinal) ? name + "6" : name;
            if (set == name)
                blocked4.Add(normalized);
            await RunAsync("ipset", new[] { "add", set, normalized, "-exist" }, ct);
        }

        var mode = ParseMode(_options.Value.Firewall.Mode);
        if (state.ParanoidMode == ParanoidMode.Off && mode == FirewallMode.Integrate)
            await ApplyIntegrateAsync(name, blocked4, ct);
        else if (state.ParanoidMode == ParanoidMode.Off && mode == FirewallMode.Sole)
            await ApplySoleAsync(name, ct);

        await ApplyPolicyChainAsync(name, state, ct);
        await ApplyOutputLockdownAsync(state, ct);
        await PersistParanoidNftAsync(name, state, ct);

        _logger.LogInformation(
            "Applied firewall policy mode={Paranoid} blocks={Blocks} ports={Ports} emergency={Port}",
            state.ParanoidMode,
            state.BlockedIps.Count,
            state.PortRules.Count,
            state.EmergencyPort);
    }

    /// <summary>Open firewall completely as the fail-safe: no TalreZo chains, no ipset DROP.</summary>
    public async Task ApplyPowerDownOpenAsync(CancellationToken ct = default)
    {
        _logger.LogWarning("PowerDown: opening firewall — removing TalreZo chains and accepting all traffic.");
        var name = InputSanitizer.EscapeShellArg(_options.Value.Firewall.IpsetName);

        await RunAsync("iptables", new[] { "-D", "INPUT", "-j", PolicyChain }, ct);
        await RunAsync("iptables", new[] { "-F", PolicyChain }, ct);
        await RunAsync("iptables", new[] { "-X", PolicyChain }, ct);
        await RunAsync("iptables", new[] { "-D", "OUTPUT", "-j", OutputChain }, ct);
        await RunAsync("iptables", new[] { "-F", OutputChain }, ct);
        await RunAsync("iptables", new[] { "-X", OutputChain }, ct);
        await RunAsync("iptables", new[] { "-D", "INPUT", "-j", "TALREZO" }, ct);
        await RunAsync("iptables", new[] { "-F", "TALREZO" }, ct);
        await RunAsync("iptables", new[] { "-X", "TALREZO" }, ct);
        await RunAsync("iptables", new[] { "-D", "INPUT", "-m", "set", "--match-set", name, "src", "-j", "DROP" }, ct);
        await RunAsync("ip6tables", new[] { "-D", "INPUT", "-m", "set", "--match-set", name + "6", "src", "-j", "DROP" }, ct);
        await RunAsync("nft", new[] { "delete", "table", "inet", "talrezo" }, ct);
        await RunAsync("ipset", new[] { "flush", name }, ct);
        await RunAsync("ipset", new[] { "flush", name + "6" }, ct);
        await RemoveMarkedBlockAsync(_options.Value.Firewall.UfwBeforeRulesPath, ct);

        if (IsRootProcess())
        {
            await RunAsync("ufw", new[] { "--force", "disable" }, ct);
            await RunAsync("iptables", new[] { "-P", "INPUT", "ACCEPT" }, ct);
            await RunAsync("iptables", new[] { "-P", "FORWARD", "ACCEPT" }, ct);
            await RunAsync("iptables", new[] { "-P", "OUTPUT", "ACCEPT" }, ct);
        }

        try
        {
            var path = _options.Value.Firewall.ParanoidNftPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? "/etc/nftables.d");
            await File.WriteAllTextAsync(path,
                "# Managed by TalreZo — PowerDown active (firewall open).\n# ParanoidMode=PowerDown\n",
                ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not write PowerDown marker");
        }

        _logger.LogWarning("PowerDown: firewall open (INPUT/FORWARD/OUTPUT ACCEPT; UFW disabled if present).");
    }

    /// <summary>
    /// Restores iptables from a pre-startup snapshot (iptables-save output).
    /// Tries file argument first, then stdin as fallback.
    /// </summary>
    public async Task RestorePowerDownBackupAsync(string iptablesSavePath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(iptablesSavePath) || !File.Exists(iptablesSavePath))
        {
            _logger.LogWarning("PowerDown restore skipped — snapshot missing ({Path}).", iptablesSavePath);
            return;
        }

        if (!IsRootProcess())
        {
            _logger.LogWarning("PowerDown restore skipped (not root). Daemon will restore.");
            return;
        }

        _logger.LogWarning("PowerDown: restoring iptables from {Path}", iptablesSavePath);

        var (code, _, err) = await RunAsync("iptables-restore", new[] { iptablesSavePath }, ct);
        if (code == 0)
        {
            _logger.LogWarning("PowerDown: iptables restored from {Path}", iptablesSavePath);
            return;
        }

        _logger.LogWarning("iptables-restore file arg failed ({Code}): {Err}; trying stdin", code, err.Trim());
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "iptables-restore",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null)
                throw new InvalidOperationException("iptables-restore failed to start");
            await using (var fs = File.OpenRead(iptablesSavePath))
            {
                await fs.CopyToAsync(proc.StandardInput.BaseStream, ct);
            }
            proc.StandardInput.Close();
            await proc.WaitForExitAsync(ct);
            if (proc.ExitCode != 0)
            {
                var stderr = await proc.StandardError.ReadToEndAsync(ct);
                _logger.LogError("iptables-restore stdin failed ({Code}): {Err}", proc.ExitCode, stderr.Trim());
                return;
            }

            _logger.LogWarning("PowerDown: iptables restored via stdin from {Path}", iptablesSavePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PowerDown iptables restore failed");
        }
    }

    public async Task<string> DetectBackendAsync(CancellationToken ct = default)
    {
        var ufw = await RunAsync("ufw", new[] { "status" }, ct);
        if (ufw.Code == 0) return "ufw";
        var nft = await RunAsync("nft", new[] { "--version" }, ct);
        if (nft.Code == 0) return "nftables";
        var ipt = await RunAsync("iptables", new[] { "--version" }, ct);
        if (ipt.Code == 0) return "iptables";
        return "none";
    }

    public async Task SwitchModeAsync(FirewallMode mode, CancellationToken ct = default)
    {
        _options.Value.Firewall.Mode = mode.ToString();
        if (mode == FirewallMode.Sole && IsRootProcess())
        {
            _logger.LogWarning("Switching to Sole firewall mode — UFW may be disabled after explicit confirmation.");
            await RunAsync("ufw", new[] { "--force", "disable" }, ct);
        }
        else if (mode == FirewallMode.Sole)
            _logger.LogInformation("Sole mode saved; ufw disable deferred to root daemon apply.");

        await Task.CompletedTask;
    }

    public async Task CleanupAsync(CancellationToken ct = default)
    {
        if (!_options.Value.Firewall.CleanupOnShutdown)
            return;

        var name = InputSanitizer.EscapeShellArg(_options.Value.Firewall.IpsetName);
        await RunAsync("ipset", new[] { "flush", name }, ct);
        await RunAsync("ipset", new[] { "flush", name + "6" }, ct);
        await RemoveMarkedBlockAsync(_options.Value.Firewall.UfwBeforeRulesPath, ct);
        await RunAsync("ip6tables", new[] { "-D", "INPUT", "-m", "set", "--match-set", name + "6", "src", "-j", "DROP" }, ct);
        await RunAsync("nft", new[] { "delete", "table", "inet", "talrezo" }, ct);

        await RunAsync("iptables", new[] { "-D", "INPUT", "-j", PolicyChain }, ct);
        await RunAsync("iptables", new[] { "-F", PolicyChain }, ct);
        await RunAsync("iptables", new[] { "-X", PolicyChain }, ct);
        await RunAsync("iptables", new[] { "-D", "OUTPUT", "-j", OutputChain }, ct);
        await RunAsync("iptables", new[] { "-F", OutputChain }, ct);
        await RunAsync("iptables", new[] { "-X", OutputChain }, ct);
    }

    private async Task ApplyPolicyChainAsync(string ipsetName, FirewallPolicyState state, CancellationToken ct)
    {
        var hardDeny = state.ParanoidMode is ParanoidMode.Lockdown or ParanoidMode.Paranoid;
        if (hardDeny && IsRootProcess())
        {
            _logger.LogWarning("{Mode}: disabling UFW so TalreZo owns inbound policy.", state.ParanoidMode);
            await RunAsync("ufw", new[] { "--force", "disable" }, ct);
        }

        await RunAsync("iptables", new[] { "-N", PolicyChain }, ct);
        await RunAsync("iptables", new[] { "-F", PolicyChain }, ct);

        await RunAsync("iptables", new[] { "-A", PolicyChain, "-i", "lo", "-j", "ACCEPT" }, ct);
        await RunAsync("iptables", new[] { "-A", PolicyChain, "-m", "conntrack", "--ctstate", "RELATED,ESTABLISHED", "-j", "ACCEPT" }, ct);

        await AppendRateLimitedLogAsync(PolicyChain, new[] { "-m", "set", "--match-set", ipsetName, "src" }, "TALREZO-DROP ", ct);
        await RunAsync("iptables", new[] { "-A", PolicyChain, "-m", "set", "--match-set", ipsetName, "src", "-j", "DROP" }, ct);
        // The inet6 set only matches in ip6tables, which has no policy chain: its DROP stands in INPUT.
        var (v6Check, _, _) = await RunAsync("ip6tables", new[] { "-C", "INPUT", "-m", "set", "--match-set", ipsetName + "6", "src", "-j", "DROP" }, ct);
        if (v6Check != 0)
            await RunAsync("ip6tables", new[] { "-I", "INPUT", "1", "-m", "set", "--match-set", ipsetName + "6", "src", "-j", "DROP" }, ct);

        if (state.ParanoidMode == ParanoidMode.Watchful)
        {
            await AppendRateLimitedLogAsync(
                PolicyChain,
                new[] { "-m", "conntrack", "--ctstate", "NEW" },
                "TALREZO-ALLOW ",
                ct,
                new[] { "--log-tcp-options" });
        }

        var applyPortRules = state.ParanoidMode != ParanoidMode.Lockdown;

        if (applyPortRules)
        {
            foreach (var deny in state.PortRules.Where(r => r.Action == PortAction.Deny))
                await AppendPortRuleAsync(PolicyChain, deny, "DROP", ct);
        }

        if (state.EmergencyPort is >= 1 and <= 65535)
        {
            await RunAsync("iptables", new[]
            {
                "-A", PolicyChain, "-p", "tcp", "--dport", state.EmergencyPort.ToString(),
                "-j", "ACCEPT"
            }, ct);
        }

        if (applyPortRules)
        {
            foreach (var allow in state.PortRules.Where(r => r.Action == PortAction.Allow))
                await AppendPortRuleAsync(PolicyChain, allow, "ACCEPT", ct);
        }

        if (hardDeny)
        {
            await AppendRateLimitedLogAsync(PolicyChain, Array.Empty<string>(), "TALREZO-DROP ", ct);
            await RunAsync("iptables", new[] { "-A", PolicyChain, "-j", "DROP" }, ct);
        }
        else
        {
            await RunAsync("iptables", new[] { "-A", PolicyChain, "-j", "RETURN" }, ct);
        }

        var (inCheck, _, _) = await RunAsync("iptables", new[] { "-C", "INPUT", "-j", PolicyChain }, ct);
        if (inCheck != 0)
            await RunAsync("iptables", new[] { "-I", "INPUT", "1", "-j", PolicyChain }, ct);
    }

    private async Task ApplyOutputLockdownAsync(FirewallPolicyState state, CancellationToken ct)
    {
        await RunAsync("iptables", new[] { "-N", OutputChain }, ct);
        await RunAsync("iptables", new[] { "-F", OutputChain }, ct);

        if (state.ParanoidMode == ParanoidMode.Lockdown)
        {
            _logger.LogWarning("Lockdown: blocking NEW outbound (emergency port inbound replies still ESTABLISHED).");
            await RunAsync("iptables", new[] { "-A", OutputChain, "-o", "lo", "-j", "ACCEPT" }, ct);
            await RunAsync("iptables", new[] { "-A", OutputChain, "-m", "conntrack", "--ctstate", "RELATED,ESTABLISHED", "-j", "ACCEPT" }, ct);
            await AppendRateLimitedLogAsync(OutputChain, Array.Empty<string>(), "TALREZO-OUT-DROP ", ct);
            await RunAsync("iptables", new[] { "-A", OutputChain, "-j", "DROP" }, ct);

            var (outCheck, _, _) = await RunAsync("iptables", new[] { "-C", "OUTPUT", "-j", OutputChain }, ct);
            if (outCheck != 0)
                await RunAsync("iptables", new[] { "-I", "OUTPUT", "1", "-j", OutputChain }, ct);
        }
        else
        {
            await RunAsync("iptables", new[] { "-D", "OUTPUT", "-j", OutputChain }, ct);
            await RunAsync("iptables", new[] { "-F", OutputChain }, ct);
            await RunAsync("iptables", new[] { "-X", OutputChain }, ct);
        }
    }

    private async Task AppendRateLimitedLogAsync(
        string chain,
        IReadOnlyList<string> matchArgs,
        string logPrefix,
        CancellationToken ct,
        IReadOnlyList<string>? extraLogArgs = null)
    {
        var fw = _options.Value.Firewall;
        if (!fw.DropLogEnabled)
            return;

        var rate = fw.DropLogLimitPerMinute > 0 ? fw.DropLogLimitPerMinute : 10;
        var burst = fw.DropLogBurst > 0 ? fw.DropLogBurst : 20;
        rate = Math.Clamp(rate, 1, 120);
        burst = Math.Clamp(burst, 1, 500);

        var args = new List<string>
        {
            "-A", chain
        };
        args.AddRange(matchArgs);
        args.AddRange(new[]
        {
            "-m", "limit",
            "--limit", $"{rate}/minute",
            "--limit-burst", burst.ToString(),
            "-j", "LOG",
            "--log-prefix", logPrefix,
            "--log-level", "4"
        });
        if (extraLogArgs is { Count: > 0 })
            args.AddRange(extraLogArgs);

        await RunAsync("iptables", args, ct);
    }

    private async Task AppendPortRuleAsync(string chain, PortRule rule, string jump, CancellationToken ct)
    {
        var protocols = rule.Protocol switch
        {
            PortProtocol.Udp => new[] { "udp" },
            PortProtocol.Both => new[] { "tcp", "udp" },
            _ => new[] { "tcp" }
        };

        var portSpec = rule.PortStart == rule.PortEnd
            ? rule.PortStart.ToString()
            : $"{rule.PortStart}:{rule.PortEnd}";

        foreach (var proto in protocols)
        {
            var args = new List<string> { "-A", chain, "-p", proto };
            if (!string.IsNullOrWhiteSpace(rule.SourceCidr))
            {
                if (!TryNormalizeSource(rule.SourceCidr!, out var src))
                    continue;
                args.AddRange(new[] { "-s", src });
            }

            args.AddRange(new[] { "--dport", portSpec, "-j", jump });
            await RunAsync("iptables", args, ct);
        }
    }

    private static bool TryNormalizeSource(string raw, out string src)
    {
        src = raw.Trim();
        if (src.Contains('/', StringComparison.Ordinal))
            return System.Net.IPNetwork.TryParse(src, out _);
        return InputSanitizer.TryNormalizeIp(src, out src, out _, out _);
    }

    private async Task PersistParanoidNftAsync(string ipsetName, FirewallPolicyState state, CancellationToken ct)
    {
        var path = _options.Value.Firewall.ParanoidNftPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? "/etc/nftables.d");
            var content = new StringBuilder();
            content.AppendLine("# Managed by TalreZo — regenerated on apply. Do not edit.");
            content.AppendLine($"# ParanoidMode={state.ParanoidMode} EmergencyPort={state.EmergencyPort} Ipset={ipsetName}");
            content.AppendLine($"# PortRules={state.PortRules.Count} Blocked={state.BlockedIps.Count}");
            content.AppendLine("# Live enforcement is via iptables chain TALREZO-POLICY (daemon).");
            await File.WriteAllTextAsync(path, content.ToString(), ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not write paranoid marker at {Path}", path);
        }
    }

    private static bool IsRootProcess()
    {
        if (OperatingSystem.IsWindows())
            return false;
        try
        {
            return geteuid() == 0;
        }
        catch
        {
            return string.Equals(Environment.UserName, "root", StringComparison.Ordinal);
        }
    }

    private async Task ApplyIntegrateAsync(string ipsetName, IReadOnlyList<string> blocked4, CancellationToken ct)
    {
        var backend = await DetectBackendAsync(ct);
        if (backend is "ufw" or "iptables")
        {
            var ufwRules = _options.Value.Firewall.UfwBeforeRulesPath;
            var block = BuildIptablesBlock(ipsetName);
            await WriteMarkedBlockAsync(ufwRules, block, ct);
            var check = await RunAsync("iptables", new[] { "-C", "INPUT", "-m", "set", "--match-set", ipsetName, "src", "-j", "DROP" }, ct);
            if (check.Code != 0)
                await RunAsync("iptables", new[] { "-I", "INPUT", "1", "-m", "set", "--match-set", ipsetName, "src", "-j", "DROP" }, ct);
        }
        else if (backend == "nftables")
        {
            // nft cannot match an ipset, so the table carries its own copy of the IPv4 blocks that
            // went into the ipset; it is deleted first, so each load replaces the last one instead
            // of adding to it.
            var v4 = blocked4.Distinct().ToList();
            var rules = "table inet talrezo\ndelete table inet talrezo\n" +
                        "table inet talrezo {\n" +
                        "  set block4 {\n" +
                        "    type ipv4_addr\n" +
                        "    flags interval\n" +
                        (v4.Count > 0 ? $"    elements = {{ {string.Join(", ", v4)} }}\n" : "") +
                        "  }\n" +
                        $"  chain input {{\n" +
                        $"    type filter hook input priority -10; policy accept;\n" +
                        $"    ip saddr @block4 drop\n" +
                        "  }\n}\n";
            var includePath = _options.Value.Firewall.NftIncludePath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(includePath) ?? "/etc/nftables.d");
                await File.WriteAllTextAsync(includePath, rules, ct);
                await RunAsync("nft", new[] { "-f", includePath }, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not write/load nftables include at {Path}", includePath);
            }
        }
    }

    private async Task ApplySoleAsync(string ipsetName, CancellationToken ct)
    {
        await RunAsync("ufw", new[] { "--force", "disable" }, ct);
        await RunAsync("iptables", new[] { "-N", "TALREZO" }, ct);
        await RunAsync("iptables", new[] { "-F", "TALREZO" }, ct);
        await RunAsync("iptables", new[] { "-A", "TALREZO", "-m", "set", "--match-set", ipsetName, "src", "-j", "DROP" }, ct);
        var (inCheck, _, _) = await RunAsync("iptables", new[] { "-C", "INPUT", "-j", "TALREZO" }, ct);
        if (inCheck != 0)
            await RunAsync("iptables", new[] { "-I", "INPUT", "1", "-j", "TALREZO" }, ct);
    }

    private static string BuildIptablesBlock(string ipsetName) =>
        $"{MarkerBegin}\n" +
        "# Managed by TalreZo — do not edit manually\n" +
        $"-A ufw-before-input -m set --match-set {ipsetName} src -j DROP\n" +
        MarkerEnd;

    private async Task WriteMarkedBlockAsync(string path, string block, CancellationToken ct)
    {
        try
        {
            var content = File.Exists(path) ? await File.ReadAllTextAsync(path, ct) : "";
            content = RemoveMarkedSection(content);
            if (!content.EndsWith('\n') && content.Length > 0)
                content += "\n";
            content += block;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var backup = path + ".talrezo.bak";
            if (File.Exists(path) && !File.Exists(backup))
                File.Copy(path, backup);
            await File.WriteAllTextAsync(path, content, new UTF8Encoding(false), ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write UFW before.rules at {Path} (permissions?). Rules still applied via live iptables when possible.", path);
        }
    }

    private async Task RemoveMarkedBlockAsync(string path, CancellationToken ct)
    {
        try
        {
            if (!File.Exists(path)) return;
            var content = await File.ReadAllTextAsync(path, ct);
            content = RemoveMarkedSection(content);
            await File.WriteAllTextAsync(path, content, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not clean marked block from {Path}", path);
        }
    }

    private static string RemoveMarkedSection(string content)
    {
        var start = content.IndexOf(MarkerBegin, StringComparison.Ordinal);
        if (start < 0) return content;
        var end = content.IndexOf(MarkerEnd, start, StringComparison.Ordinal);
        if (end < 0) return content;
        end += MarkerEnd.Length;
        if (end < content.Length && content[end] == '\n')
            end++;
        return content.Remove(start, end - start);
    }

    private static FirewallMode ParseMode(string mode) =>
        string.Equals(mode, "Sole", StringComparison.OrdinalIgnoreCase)
            ? FirewallMode.Sole
            : FirewallMode.Integrate;

    private async Task<(int Code, string Stdout, string Stderr)> RunAsync(string file, IEnumerable<string> args, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var a in args)
                psi.ArgumentList.Add(a);

            using var proc = Process.Start(psi);
            if (proc == null)
                return (127, "", "failed to start");

            var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
            var stderr = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            if (proc.ExitCode != 0)
                _logger.LogDebug("{File} exited {Code}: {Err}", file, proc.ExitCode, stderr.Trim());

            return (proc.ExitCode, stdout, stderr);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Process {File} unavailable", file);
            return (127, "", ex.Message);
        }
    }
}
