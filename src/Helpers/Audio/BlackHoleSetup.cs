namespace Calsara.Helpers.Audio;

/// <summary>The virtual call device: present when the engine lists it among its outputs.</summary>
public sealed class BlackHoleSetup(ISoundEngine engine)
{
    public const string DeviceName = "BlackHole 2ch";

    public bool IsInstalled => engine.GetOutputDevices().Contains(DeviceName, StringComparer.Ordinal);
}
