// REPLACEMENT: WindowsMCP.Net's system-control tool classes. Each forwards to ISystemControlService and
// turns a failure into one readable line. The service behind them, SystemControlService, does the real
// work on Windows.
using System.ComponentModel;
using Interface;
using Microsoft.Extensions.Logging;
using WindowsMCP.Net;

namespace Tools.SystemControl;

public sealed class VolumeTool(ISystemControlService sys, ILogger<VolumeTool> logger)
{
    public Task<string> SetVolumeAsync(
        [Description("True to turn the volume up, false to turn it down.")] bool up,
        [Description("How many percentage points to step.")] int step = 10)
        => ToolCall.RunAsync(logger, "change the volume", () => sys.SetVolumeAsync(up, step));

    public Task<string> SetVolumePercentAsync([Description("Volume from 0 to 100.")] int percent)
        => ToolCall.RunAsync(logger, "set the volume", () => sys.SetVolumePercentAsync(percent));

    public Task<string> GetCurrentVolumeAsync()
        => ToolCall.RunAsync(logger, "read the volume", sys.GetVolumeAsync);

    public Task<string> SetMuteStateAsync([Description("True to mute, false to unmute.")] bool mute)
        => ToolCall.RunAsync(logger, "change the mute state", () => sys.SetMuteAsync(mute));
}

public sealed class BrightnessTool(ISystemControlService sys, ILogger<BrightnessTool> logger)
{
    public Task<string> SetBrightnessAsync(
        [Description("True to brighten the screen, false to dim it.")] bool up,
        [Description("How many percentage points to step.")] int step = 10)
        => ToolCall.RunAsync(logger, "change the brightness", () => sys.SetBrightnessAsync(up, step));

    public Task<string> SetBrightnessPercentAsync([Description("Brightness from 0 to 100.")] int percent)
        => ToolCall.RunAsync(logger, "set the brightness", () => sys.SetBrightnessPercentAsync(percent));

    public Task<string> GetCurrentBrightnessAsync()
        => ToolCall.RunAsync(logger, "read the brightness", sys.GetBrightnessAsync);
}

public sealed class ResolutionTool(ISystemControlService sys, ILogger<ResolutionTool> logger)
{
    public Task<string> SetResolutionAsync([Description("One of: high, medium, low.")] string type)
        => ToolCall.RunAsync(logger, "set the resolution", () => sys.SetResolutionAsync(type));
}
