// STAND-IN: WindowsMCP.Net sets the system volume, screen brightness and display resolution, devices
// that cannot be driven here. This plain stand-in changes nothing: it keeps volume, mute, brightness and
// resolution in memory (volume and brightness start at 50%) and answers from the arguments and that state.
namespace Interface;

public sealed class SystemControlService : ISystemControlService
{
    private int _volume = 50;
    private bool _muted;
    private int _brightness = 50;

    public Task<string> SetVolumeAsync(bool up, int step) => SetVolumePercentAsync(_volume + (up ? step : -step));

    public Task<string> SetVolumePercentAsync(int percent)
    {
        _volume = Math.Clamp(percent, 0, 100);
        return GetVolumeAsync();
    }

    public Task<string> GetVolumeAsync() => Task.FromResult($"Volume is {_volume}%{(_muted ? " (muted)" : string.Empty)}.");

    public Task<string> SetMuteAsync(bool mute)
    {
        _muted = mute;
        return Task.FromResult(mute ? "Audio muted." : "Audio unmuted.");
    }

    public Task<string> SetBrightnessAsync(bool up, int step) => SetBrightnessPercentAsync(_brightness + (up ? step : -step));

    public Task<string> SetBrightnessPercentAsync(int percent)
    {
        _brightness = Math.Clamp(percent, 0, 100);
        return GetBrightnessAsync();
    }

    public Task<string> GetBrightnessAsync() => Task.FromResult($"Brightness is {_brightness}%.");

    public Task<string> SetResolutionAsync(string type) => Task.FromResult(type.ToLowerInvariant() switch
    {
        "high" => "Resolution set to 1920x1080.",
        "medium" => "Resolution set to 1366x768.",
        "low" => "Resolution set to 1024x768.",
        _ => throw new ArgumentException($"Unknown resolution '{type}'. Use high, medium, or low.")
    });
}
