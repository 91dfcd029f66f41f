/*
 * Root options bound from the "TalreZo" configuration section, holding node identity, the
 * database connection string and nested option groups.
 */
namespace TalreZo.Shared.Options;

public sealed class TalreZoOptions
{
    public const string SectionName = "TalreZo";

    public string NodeId { get; set; } = Environment.MachineName;

    public string ConnectionString { get; set; } =
        "Server=127.0.0.1;Port=1666;Database=talrezo;User=talrezo;Password=change-me;";

    /// <summary>
    /// Nested groups start as new instances, so none is null when its section is absent.
    /// </summary>
    public CentralApiOptions CentralApi { get; set; } = new();
    public FirewallOptions Firewall { get; set; } = new();
    public PublicFeedsOptions PublicFeeds { get; set; } = new();
    public LoggingOptions Logging { get; set; } = new();
    public DaemonOptions Daemon { get; set; } = new();
    public HostScanOptions HostScan { get; set; } = new();
    public SecChainOptions SecChain { get; set; } = new();
}
