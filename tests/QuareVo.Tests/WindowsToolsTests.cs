using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Interface;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;
using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.WindowsTools;
using QuareVo.ChatUI.WindowsTools.Tools;
using WindowsMCP.Net.Services;

namespace QuareVo.Tests;

/// <summary>The Windows tool groups, called by name through WindowsToolProvider as the agent calls them.</summary>
public sealed class WindowsToolsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("quarevo-wintools-").FullName;
    private readonly JsonFileSettingsService _settings = new();
    private readonly WindowsToolProvider _provider;

    public WindowsToolsTests()
    {
        // The OCR service is only constructed, and the clipboard service is never reached here.
        _provider = new WindowsToolProvider(
            new DesktopService(), new FileSystemService(), new SystemControlService(), new WindowsOcrService(),
            _settings, NullLoggerFactory.Instance,
            new OfficeTools(NullLogger<OfficeTools>.Instance),
            new SystemManagementTools(NullLogger<SystemManagementTools>.Instance),
            new RegistryEnvTools(NullLogger<RegistryEnvTools>.Instance),
            new NotificationMediaTools(NullLogger<NotificationMediaTools>.Instance, null!));
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private IReadOnlyList<AITool> Tools(Action<AppSettings> enable)
    {
        var settings = new AppSettings();
        enable(settings);
        _settings.Save(settings);
        return _provider.GetTools(AgentMode.Act);
    }

    private string InDir(string name) => Path.Combine(_dir, name);

    [Fact]
    public void ToolGroupsFollowTheSettingsToggles()
    {
        Assert.Empty(Tools(_ => { }));

        var some = Tools(s => s.OfficeToolsEnabled = s.FileSystemToolsEnabled = true).Select(t => t.Name).ToList();
        Assert.Equal(11 + 12, some.Count);
        Assert.Contains("read_word_document", some);
        Assert.Contains("read_file", some);
        Assert.DoesNotContain("click", some);

        var all = Tools(s => s.DesktopToolsEnabled = s.FileSystemToolsEnabled = s.SystemControlToolsEnabled =
            s.PowerShellToolEnabled = s.OcrEnabled = s.OfficeToolsEnabled = s.ProcessServiceToolsEnabled =
            s.RegistryEnvToolsEnabled = s.NotificationMediaToolsEnabled = true).OfType<AIFunction>().ToList();
        Assert.Equal(71, all.Select(t => t.Name).Distinct().Count());
        // Every parameter carries a description, so the model sees a usable schema.
        foreach (var function in all)
            foreach (var parameter in function.JsonSchema.GetProperty("properties").EnumerateObject())
                Assert.True(parameter.Value.TryGetProperty("description", out _), $"{function.Name}.{parameter.Name} has no description");
    }

    [Fact]
    public async Task WordDocumentIsWrittenAppendedAndReadBack()
    {
        var tools = Tools(s => s.OfficeToolsEnabled = true);
        var path = InDir("docs/notes.docx");

        await tools.CallAsync("create_word_document", new { path, text = "First line\n  Indented <b> & more" });
        await tools.CallAsync("append_word_document", new { path, text = "Appended" });

        Assert.Equal("First line\n  Indented <b> & more\nAppended", await tools.CallAsync("read_word_document", new { path }));
        Assert.Contains("already exists", await tools.CallAsync("create_word_document", new { path, text = "again" }));
    }

    [Fact]
    public async Task ExcelCellsKeepRowAndColumnOrderWhenBlocksOverlap()
    {
        var tools = Tools(s => s.OfficeToolsEnabled = true);
        var path = InDir("book.xlsx");

        await tools.CallAsync("write_excel_cells", new { path, rows = new[] { new[] { "Name", "Age" }, new[] { "Ada", "36" } }, startCell = "B2" });
        // This block adds a row above the first one and a cell left of B2, and overwrites C3.
        await tools.CallAsync("write_excel_cells", new { path, rows = new[] { new[] { "Top" }, new[] { "Id" } }, startCell = "A1" });
        await tools.CallAsync("write_excel_cells", new { path, rows = new[] { new[] { "37" } }, startCell = "c3" });

        Assert.Equal("Sheet 'Sheet1' (3 row(s)):\nA1=Top\nA2=Id | B2=Name | C2=Age\nB3=Ada | C3=37",
            await tools.CallAsync("read_excel_sheet", new { path }));
        Assert.Contains("No sheet named 'Other'", await tools.CallAsync("read_excel_sheet", new { path, sheet = "Other" }));
    }

    [Fact]
    public async Task PowerPointSlidesAreWrittenThenReadBack()
    {
        var tools = Tools(s => s.OfficeToolsEnabled = true);
        var path = InDir("deck.pptx");

        await tools.CallAsync("create_powerpoint", new { path, slides = new[] { "Plan\nStep one\nStep two", "Done & dusted" } });

        Assert.Equal("2 slide(s).\n\nSlide 1:\nPlan\nStep one\nStep two\n\nSlide 2:\nDone & dusted",
            await tools.CallAsync("read_powerpoint_text", new { path }));
    }

    [Fact]
    public async Task FilesAreWrittenReadAndListed()
    {
        var tools = Tools(s => s.FileSystemToolsEnabled = true);
        var path = InDir("sub/a.txt");

        await tools.CallAsync("write_file", new { path, content = "one" });
        await tools.CallAsync("write_file", new { path, content = "+two", append = true });

        Assert.Equal("one+two", await tools.CallAsync("read_file", new { path }));
        var entries = JsonDocument.Parse(await tools.CallAsync("list_directory", new { path = InDir("sub") })).RootElement.GetProperty("entries");
        Assert.Equal("a.txt", Assert.Single(entries.EnumerateArray()).GetProperty("name").GetString());
        Assert.StartsWith("Couldn't read the file:", await tools.CallAsync("read_file", new { path = InDir("missing.txt") }));
    }

    [Fact]
    public async Task ChildProcessIsStartedListedAndKilled()
    {
        var tools = Tools(s => s.ProcessServiceToolsEnabled = true);

        var started = await tools.CallAsync("start_process", new { path = "sleep", arguments = "30" });
        var pid = int.Parse(Regex.Match(started, @"PID (\d+)").Groups[1].Value);
        using var child = Process.GetProcessById(pid);

        Assert.Contains($"\"pid\":{pid},", await tools.CallAsync("list_processes", new { nameFilter = "sleep" }));
        Assert.Equal($"Stopped process {pid} (sleep).", await tools.CallAsync("kill_process", new { pidOrName = pid.ToString() }));
        Assert.True(child.WaitForExit(5000));
    }

    [Fact]
    public async Task ProcessEnvironmentVariableIsSetReadAndRemoved()
    {
        var tools = Tools(s => s.RegistryEnvToolsEnabled = true);
        var name = "QUAREVO_TEST_" + Guid.NewGuid().ToString("N");

        await tools.CallAsync("set_environment_variable", new { name, value = "on", scope = "Process" });
        Assert.Equal($"{name} (Process) = on", await tools.CallAsync("get_environment_variable", new { name, scope = "Process" }));

        await tools.CallAsync("set_environment_variable", new { name, value = "", scope = "Process" });
        Assert.Equal($"'{name}' is not set (Process).", await tools.CallAsync("get_environment_variable", new { name, scope = "Process" }));
    }
}
