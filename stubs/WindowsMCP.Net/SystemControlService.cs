// REPLACEMENT (working on Windows): WindowsMCP.Net's system volume, screen brightness and display
// resolution. Volume and mute are the default output device's endpoint volume (NAudio.Wasapi),
// brightness is WMI's WmiMonitorBrightness (System.Management; most desktop screens offer none), and
// the resolution is one of the primary display's modes (user32 EnumDisplaySettings/ChangeDisplaySettings).
// Off Windows, without an output device or where Windows refuses the change, the member throws, so the
// tool answers with that failure.
using System.Management;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Interface;

public sealed class SystemControlService : ISystemControlService
{
    private const int EnumCurrentSettings = -1;
    private const uint DmBitsPerPel = 0x40000, DmPelsWidth = 0x80000, DmPelsHeight = 0x100000, DmDisplayFrequency = 0x400000;
    private const uint CdsUpdateRegistry = 0x1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplaySettings(string? device, int mode, ref DevMode devMode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ChangeDisplaySettings(ref DevMode devMode, uint flags);

    public Task<string> SetVolumeAsync(bool up, int step) => SetVolumePercentAsync(Speakers(Percent) + (up ? step : -step));

    public Task<string> SetVolumePercentAsync(int percent)
    {
        Speakers(v => v.MasterVolumeLevelScalar = Math.Clamp(percent, 0, 100) / 100f);
        return GetVolumeAsync();
    }

    public Task<string> GetVolumeAsync() =>
        Task.FromResult(Speakers(v => $"Volume is {Percent(v)}%{(v.Mute ? " (muted)" : string.Empty)}."));

    public Task<string> SetMuteAsync(bool mute)
    {
        Speakers(v => v.Mute = mute);
        return Task.FromResult(mute ? "Audio muted." : "Audio unmuted.");
    }

    public Task<string> SetBrightnessAsync(bool up, int step) => SetBrightnessPercentAsync(Brightness() + (up ? step : -step));

    public Task<string> SetBrightnessPercentAsync(int percent)
    {
        using var methods = Monitor("WmiMonitorBrightnessMethods");
        methods.InvokeMethod("WmiSetBrightness", [1u, (byte)Math.Clamp(percent, 0, 100)]); // timeout 1 s, level
        return GetBrightnessAsync();
    }

    public Task<string> GetBrightnessAsync() => Task.FromResult($"Brightness is {Brightness()}%.");

    public Task<string> SetResolutionAsync(string type)
    {
        var level = Array.IndexOf(["high", "medium", "low"], type.ToLowerInvariant());
        if (level < 0)
            throw new ArgumentException($"Unknown resolution '{type}'. Use high, medium, or low.");
        RequireWindows();

        // The primary display's sizes at the current colour depth, largest first; within the size picked,
        // the current refresh rate where it has it, else its highest.
        var current = Mode(EnumCurrentSettings) ?? throw new InvalidOperationException("The primary display's mode can't be read.");
        var modes = new List<DevMode>();
        for (var i = 0; Mode(i) is { } mode; i++)
            if (mode.BitsPerPel == current.BitsPerPel)
                modes.Add(mode);
        var sizes = modes.GroupBy(m => (m.PelsWidth, m.PelsHeight))
            .OrderByDescending(g => (long)g.Key.PelsWidth * g.Key.PelsHeight).ToList();
        var target = sizes[level * (sizes.Count - 1) / 2]
            .OrderByDescending(m => m.DisplayFrequency == current.DisplayFrequency).ThenByDescending(m => m.DisplayFrequency).First();

        target.Fields = DmBitsPerPel | DmPelsWidth | DmPelsHeight | DmDisplayFrequency;
        var result = ChangeDisplaySettings(ref target, CdsUpdateRegistry);
        if (result != 0)
            throw new InvalidOperationException($"Windows did not switch to {target.PelsWidth}x{target.PelsHeight} (ChangeDisplaySettings returned {result}).");
        var set = Mode(EnumCurrentSettings) ?? target;
        return Task.FromResult($"Resolution set to {set.PelsWidth}x{set.PelsHeight}.");
    }

    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("This works only on Windows.");
    }

    private static int Percent(AudioEndpointVolume volume) => (int)MathF.Round(volume.MasterVolumeLevelScalar * 100);

    /// <summary>Runs <paramref name="work"/> on the endpoint volume of the default output device.</summary>
    private static T Speakers<T>(Func<AudioEndpointVolume, T> work)
    {
        RequireWindows();
        using var devices = new MMDeviceEnumerator();
        if (!devices.TryGetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia, out var device))
            throw new InvalidOperationException("There is no audio output device.");
        using (device)
            return work(device.AudioEndpointVolume);
    }

    private static int Brightness()
    {
        using var monitor = Monitor("WmiMonitorBrightness");
        return (byte)monitor["CurrentBrightness"];
    }

    /// <summary>The first instance of a root\WMI brightness class; a screen without WMI brightness has none.</summary>
    private static ManagementObject Monitor(string wmiClass)
    {
        RequireWindows();
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", $"SELECT * FROM {wmiClass}");
            using var found = searcher.Get();
            return found.OfType<ManagementObject>().FirstOrDefault() ?? throw NoBrightness();
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.NotSupported)
        {
            throw NoBrightness();
        }
    }

    private static InvalidOperationException NoBrightness() =>
        new("This screen does not offer brightness control through WMI (most desktop monitors don't).");

    private static DevMode? Mode(int index)
    {
        var mode = new DevMode { Size = (ushort)Marshal.SizeOf<DevMode>() };
        return EnumDisplaySettings(null, index, ref mode) ? mode : null;
    }

    // DEVMODEW as the display calls fill it; the printer-only fields are kept for the layout.
#pragma warning disable CS0649
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int PositionX, PositionY;
        public uint DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }
#pragma warning restore CS0649
}
