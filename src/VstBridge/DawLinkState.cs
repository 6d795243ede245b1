namespace PribeZa.VstBridge;

/// <summary>
/// The reason the DAW side of the Audio Link is lost.
/// </summary>
public enum DawLinkLossReason
{
    None,

    /// <summary>
    /// The plugin instance went away, as distinct from the DAW halting playback.
    /// </summary>
    PluginGone,

    DawStopped,
}

/// <summary>
/// The state of the DAW's participation in the Audio Link.
/// </summary>
public enum DawLinkState
{
    NotVst,

    Waiting,

    Live,

    /// <summary>
    /// Unlike NotVst, Lost means a link existed and may recover.
    /// </summary>
    Lost,
}

/// <summary>
/// A change of the DAW side of the Audio Link.
/// </summary>
public enum DawLinkTransition
{
    None,

    Connected,

    Lost,

    /// <summary>
    /// Raised when the link returns after Lost, unlike Connected from Waiting.
    /// </summary>
    Recovered,
}
