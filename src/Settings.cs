/*
 * Holds the configuration read from the plugin's first packet as JSON; any property the JSON omits
 * keeps the default set here.
 */
namespace MelviLia;

sealed record Settings
{
    public string BaseUrl { get; init; } = "";
    public bool Cloud { get; init; }
    /// <summary>
    /// Token, Code and SourceIdentity have setters, so they can change after deserialization; the
    /// other properties are init-only.
    /// </summary>
    public string Token { get; set; } = "";
    public string Code { get; set; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string Identity { get; init; } = "";
    public string DisplayName { get; init; } = "Unreal Camera";
    public string SourceId { get; init; } = "";
    public string SourceIdentity { get; set; } = "";
    /// <summary>
    /// Passed straight to the session's Run call.
    /// </summary>
    public bool Publish { get; init; } = true;
    public bool Alpha { get; init; } = true;
    public bool AutoNdi { get; init; } = true;
    public bool ReceiveAlpha { get; init; }
    public int Fps { get; init; } = 30;
}
