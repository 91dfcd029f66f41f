/*
 * Holds the settings for wiring the blocklist into the host firewall. These cover the integration
 * mode, the set name, the rule and include files written, the rollback delay for sole mode, an
 * emergency port, the backup directory and drop logging with its rate limits. Property
 * initialisers supply every default.
 */
namespace TalreZo.Shared.Options;

public sealed class FirewallOptions
{
    // How the blocklist integrates into the host firewall.
    public string Mode { get; set; } = "Integrate";

    // ipset set name, IPv4 & IPv6 separate (created if missing).
    public string IpsetName { get; set; } = "talrezo_block";

    // UFW path: the `before.rules` file the manager injects the `<ipset> src -j DROP` block into.
    // (It lives on the host under /etc — bind-mounted into the containers.)
    public string UfwBeforeRulesPath { get; set; } = "/etc/ufw/before.rules";

    // nftables path: the file the manager writes `table inet talrezo_fw` to
    // and which is `include`d in `/etc/nftables.conf`.
    public string NftIncludePath { get; set; } = "/etc/nftables.d/talrezo.nft";

    // Sole mode: minutes until rollback if not confirmed.
    public int SoleRollbackMinutes { get; set; } = 10;

    public int EmergencyPort { get; set; } = 5088;

    // directory where pre-apply backups of existing firewall rulesets are stored (restore path).
    public string BackupDirectory { get; set; } = "/var/lib/talrezo/firewall-backups";

    /// <summary>
    /// This is a separate file from NftIncludePath, used for the paranoid ruleset.
    /// </summary>
    public string ParanoidNftPath { get; set; } = "/etc/nftables.d/talrezo-paranoid.nft";

    public bool DropLogEnabled { get; set; } = true;

    /// <summary>
    /// Read together with DropLogBurst below; the defaults allow 10 log entries per minute with a
    /// burst of 20.
    /// </summary>
    public int DropLogLimitPerMinute { get; set; } = 10;

    public int DropLogBurst { get; set; } = 20;

    // Cleanup on shutdown: remove the rules again.
    public bool CleanupOnShutdown { get; set; } = false;
}
