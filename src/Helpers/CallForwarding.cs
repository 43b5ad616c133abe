using Calsara.Localization;
using Calsara.Models;

namespace Calsara.Helpers;

public enum CallLinkState
{
    Ready,
    Recording,
    OwnRoute,
    Failed,
    NotSetUp,
}

public enum CallReconnect
{
    NotTried,
    Failed,
    Connected,
}

/// <summary>
/// The macOS call-forwarding helper, which carries clips and voice into the call. These machines
/// have none, so no instance is registered; the static rules read the configuration.
/// </summary>
public abstract class CallForwarding
{
    /// <summary>Clips go to an output of the user's own choosing instead of the call route.</summary>
    public static bool IsOwnRouteFor(Config config) =>
        !config.IntegratedCallAudio && !string.IsNullOrEmpty(config.OutputDeviceName);

    /// <summary>The integrated call route is configured with its microphone and local output.</summary>
    public static bool IsSetUpFor(Config config) =>
        config.IntegratedCallAudio && !string.IsNullOrEmpty(config.CallMicrophoneUid) && !string.IsNullOrEmpty(config.CallLocalOutputUid);

    /// <summary>The call link's state, as the main window and the diagnostic report give it.</summary>
    public static CallLinkState StateFor(Config config, bool callAudioActive, CallForwarding? forwarding) => callAudioActive
        ? CallLinkState.Ready
        : forwarding?.State ??
          (IsOwnRouteFor(config)
              ? CallLinkState.OwnRoute
              : IsSetUpFor(config)
                  ? CallLinkState.Failed
                  : CallLinkState.NotSetUp);

    public static string StatusFor(CallLinkState state, Config config) => state == CallLinkState.OwnRoute
        ? Localizer.Instance.Format(
            "CallStatusOwnRoute",
            config.OutputDeviceName)
        : Localizer.Instance[state switch
        {
            CallLinkState.Ready => "CallStatusReady",
            CallLinkState.NotSetUp => "CallStatusNotSetUp",
            CallLinkState.Recording => "CallStatusRecording",
            _ => "CallStatusFailed",
        }];

    public abstract CallLinkState State { get; }
    public abstract event EventHandler? StateChanged;
    public abstract event EventHandler? ShakeRequested;
    public abstract Task<CallReconnect> ReconnectAsync();
}
