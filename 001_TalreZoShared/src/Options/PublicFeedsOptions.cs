/*
 * Holds the switches for the public threat feeds: a global Enabled flag and default interval, then
 * one FeedSourceOptions per source with its own flag, interval and, for list downloads, a URL. The
 * three feeds given no URL here are off by default. The four that do have a URL are on.
 */
namespace TalreZo.Shared.Options;

public sealed class PublicFeedsOptions
{
    public bool Enabled { get; set; } = true;
    
    /// <summary>
    /// Each feed below sets its own IntervalHours of 24 explicitly rather than leaving it to this
    /// value.
    /// </summary>
    public int DefaultIntervalHours { get; set; } = 24;

    // AbuseIPDB: account required → disabled by default.
    // The API key is entered in the Web admin panel (App settings), not here.
    public FeedSourceOptions AbuseIPDB { get; set; } = new FeedSourceOptions
    {
        Enabled = false,
        IntervalHours = 24,
    };

    /// <summary>
    /// No URL or key is set for this feed, and it starts disabled.
    /// </summary>
    public FeedSourceOptions ReportedIP { get; set; } = new FeedSourceOptions
    {
        Enabled = false,
        IntervalHours = 24
    };

    public FeedSourceOptions EmergingThreats { get; set; } = new FeedSourceOptions
    {
        Enabled = true,
        IntervalHours = 24,
        Url = "https://rules.emergingthreats.net/fwrules/emerging-Block-IPs.txt"
    };
    
    public FeedSourceOptions CinsArmy { get; set; } = new FeedSourceOptions
    {
        Enabled = true,
        IntervalHours = 24,
        Url = "https://cinsscore.com/list/ci-badguys.txt"
    };
    
    public FeedSourceOptions SpamhausDrop { get; set; } = new FeedSourceOptions
    {
        Enabled = true,
        IntervalHours = 24,
        Url = "https://www.spamhaus.org/drop/drop.txt"
    };
    
    public FeedSourceOptions DShield { get; set; } = new FeedSourceOptions
    {
        Enabled = true,
        IntervalHours = 24,
        Url = "https://www.dshield.org/block.txt"
    };
    
    public FeedSourceOptions GreyNoise { get; set; } = new FeedSourceOptions
    {
        Enabled = false, 
        IntervalHours = 24,
    };
}

/// <summary>
/// Holds the settings for one feed. Url and ApiKey stay null unless set, IntervalHours is 24 when
/// not given, and Enabled is false unless set.
/// </summary>
public sealed class FeedSourceOptions
{
    public bool Enabled { get; set; }
    public string? Url { get; set; }
    public string? ApiKey { get; set; }
    public int IntervalHours { get; set; } = 24;
}
