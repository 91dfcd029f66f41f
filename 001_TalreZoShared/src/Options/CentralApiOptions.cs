/*
 * Holds the settings for talking to the central API: its base address, a key, an optional owner
 * identity and how many minutes pass between polls.
 */
namespace TalreZo.Shared.Options;

/// <summary>
/// Options for the communication with the central API.
/// </summary>
public sealed class CentralApiOptions
{
    public string BaseUrl { get; set; } = "https://centralapi.example";
    public string ApiKey { get; set; } = "";
    
    // Optional: Identifies the owner (can also be passed in every request)
    public string OwnerEmail { get; set; } = "";
    public string OwnerUserId { get; set; } = "";
    
    /// <summary>
    /// The default of 15 minutes gives four polls an hour.
    /// </summary>
    public int PollIntervalMinutes { get; set; } = 15;
}
