using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.WindowsTools;
using QuareVo.ChatUI.WindowsTools.Tools;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuareVo.Tests;

internal static class TestSetup
{
    /// <summary>Moves the app's local data folder (AppPaths.Root) into a fresh temp folder, away from the real profile.</summary>
    [ModuleInitializer]
    internal static void IsolateProfile()
    {
        var home = Path.Combine(Path.GetTempPath(), "quarevo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", home);
    }

    /// <summary>The Windows tool groups as App.OnStartup builds them; the clipboard service is never reached in the tests.</summary>
    internal static WindowsToolProvider WindowsTools(ISettingsService settings) => new(
        new Interface.DesktopService(), new Interface.FileSystemService(), new Interface.SystemControlService(), new WindowsMCP.Net.Services.WindowsOcrService(),
        settings, NullLoggerFactory.Instance,
        new OfficeTools(NullLogger<OfficeTools>.Instance),
        new SystemManagementTools(NullLogger<SystemManagementTools>.Instance),
        new RegistryEnvTools(NullLogger<RegistryEnvTools>.Instance),
        new NotificationMediaTools(NullLogger<NotificationMediaTools>.Instance, null!));

    /// <summary>Calls a tool by name, as the function-invocation loop does, and returns its answer as text.</summary>
    internal static async Task<string> CallAsync(this IEnumerable<AITool> tools, string name, object? args = null)
    {
        var function = tools.OfType<AIFunction>().Single(t => t.Name == name);
        var arguments = new AIFunctionArguments();
        if (args is not null)
            foreach (var p in JsonSerializer.SerializeToElement(args).EnumerateObject())
                arguments[p.Name] = p.Value;
        var result = await function.InvokeAsync(arguments);
        return result is JsonElement { ValueKind: JsonValueKind.String } e ? e.GetString()! : result?.ToString() ?? string.Empty;
    }
}
