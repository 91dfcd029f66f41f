/*
 * Holds the settings for sealing evidence records: a switch that is on by default, the site and
 * deploy evidence identifiers, and the key pair used for HMAC signing.
 */
namespace TalreZo.Shared.Options;

/// <summary>Options for SECCHAIN evidence logging (seal of evidence) in the manager.</summary>
public sealed class SecChainOptions
{
    public bool Enabled { get; set; } = true;
    // SECCHAIN site UUID from the address bar of /secchain (optional; empty
    // = sealing is skipped until the site is registered in SECCHAIN).
    public string SiteId { get; set; } = "";
    // Our deploy evidence event UUID.
    public string DeployEvidenceId { get; set; } = "";
    // HMAC key pair: the raw X-Api-Key value + the 64-char hex secret.
    public string ApiKey { get; set; } = "";
    /// <summary>
    /// A 64-character hex string encodes 32 bytes.
    /// </summary>
    public string SecretKey { get; set; } = "";
}
