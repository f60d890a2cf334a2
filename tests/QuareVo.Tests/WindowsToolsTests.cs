using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;
using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Diagnostics;
using QuareVo.ChatUI.Core.Mcp;
using QuareVo.ChatUI.Core.Memory;

namespace QuareVo.Tests;

/// <summary>The Windows tool groups, called by name through AgentToolset as the agent gets them.</summary>
public sealed class WindowsToolsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("quarevo-wintools-").FullName;
    private readonly JsonFileSettingsService _settings = new();
    private readonly Confirmer _confirmer = new();
    private readonly List<ActivityEntry> _activity = [];
    private readonly AgentToolset _toolset;

    public WindowsToolsTests()
    {
        var activity = new ActivityLog();
        activity.Recorded += (_, e) => _activity.Add(e);
        _toolset = new AgentToolset(new McpClientManager([]), _confirmer, audit: new FileAuditLog(InDir("audit.log")), settings: _settings,
            redactor: new SensitiveDataDetector(), windowsTools: TestSetup.WindowsTools(_settings), activity: activity);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private async Task<IReadOnlyList<AITool>> Tools(Action<AppSettings> enable)
    {
        var settings = new AppSettings();
        enable(settings);
        _settings.Save(settings);
        return await _toolset.GetToolsAsync(AgentMode.Act);
    }

    /// <summary>The audit log's lines as "tool outcome".</summary>
    private IEnumerable<string> Audit() => File.ReadLines(InDir("audit.log"))
        .Select(l => JsonDocument.Parse(l).RootElement).Select(e => $"{e.GetProperty("tool")} {e.GetProperty("outcome")}");

    private string InDir(string name) => Path.Combine(_dir, name);

    [Fact]
    public async Task ToolGroupsFollowTheSettingsToggles()
    {
        Assert.Empty(await Tools(_ => { }));

        var some = (await Tools(s => s.OfficeToolsEnabled = s.FileSystemToolsEnabled = true)).Select(t => t.Name).ToList();
        Assert.Equal(11 + 12, some.Count);
        Assert.Contains("read_word_document", some);
        Assert.Contains("read_file", some);
        Assert.DoesNotContain("click", some);

        var all = (await Tools(s => s.DesktopToolsEnabled = s.FileSystemToolsEnabled = s.SystemControlToolsEnabled =
            s.PowerShellToolEnabled = s.OcrEnabled = s.OfficeToolsEnabled = s.ProcessServiceToolsEnabled =
            s.RegistryEnvToolsEnabled = s.NotificationMediaToolsEnabled = true)).OfType<AIFunction>().ToList();
        Assert.Equal(71, all.Select(t => t.Name).Distinct().Count());
        // Every parameter carries a description, so the model sees a usable schema.
        foreach (var function in all)
            foreach (var parameter in function.JsonSchema.GetProperty("properties").EnumerateObject())
                Assert.True(parameter.Value.TryGetProperty("description", out _), $"{function.Name}.{parameter.Name} has no description");
    }

    [Fact]
    public async Task WordDocumentIsWrittenAppendedAndReadBack()
    {
        var tools = await Tools(s => s.OfficeToolsEnabled = true);
        var path = InDir("docs/notes.docx");

        await tools.CallAsync("create_word_document", new { path, text = "First line\n  Indented <b> & more" });
        await tools.CallAsync("append_word_document", new { path, text = "Appended" });

        Assert.Equal("First line\n  Indented <b> & more\nAppended", await tools.CallAsync("read_word_document", new { path }));
        Assert.Contains("already exists", await tools.CallAsync("create_word_document", new { path, text = "again" }));
    }

    [Fact]
    public async Task ExcelCellsKeepRowAndColumnOrderWhenBlocksOverlap()
    {
        var tools = await Tools(s => s.OfficeToolsEnabled = true);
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
        var tools = await Tools(s => s.OfficeToolsEnabled = true);
        var path = InDir("deck.pptx");

        await tools.CallAsync("create_powerpoint", new { path, slides = new[] { "Plan\nStep one\nStep two", "Done & dusted" } });

        Assert.Equal("2 slide(s).\n\nSlide 1:\nPlan\nStep one\nStep two\n\nSlide 2:\nDone & dusted",
            await tools.CallAsync("read_powerpoint_text", new { path }));
    }

    [Fact]
    public async Task FilesAreWrittenReadAndListed()
    {
        var tools = await Tools(s => s.FileSystemToolsEnabled = true);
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
        var tools = await Tools(s => s.ProcessServiceToolsEnabled = true);

        var started = await tools.CallAsync("start_process", new { path = "node", arguments = "-e \"setTimeout(() => {}, 30000)\"" });
        var pid = int.Parse(Regex.Match(started, @"PID (\d+)").Groups[1].Value);
        using var child = Process.GetProcessById(pid);

        Assert.Contains($"\"pid\":{pid},", await tools.CallAsync("list_processes", new { nameFilter = "node" }));
        Assert.Equal($"Stopped process {pid} (node).", await tools.CallAsync("kill_process", new { pidOrName = pid.ToString() }));
        Assert.True(child.WaitForExit(5000));
    }

    [Fact]
    public async Task ProcessEnvironmentVariableIsSetReadAndRemoved()
    {
        var tools = await Tools(s => s.RegistryEnvToolsEnabled = true);
        var name = "QUAREVO_TEST_" + Guid.NewGuid().ToString("N");

        await tools.CallAsync("set_environment_variable", new { name, value = "on", scope = "Process" });
        Assert.Equal($"{name} (Process) = on", await tools.CallAsync("get_environment_variable", new { name, scope = "Process" }));

        await tools.CallAsync("set_environment_variable", new { name, value = "", scope = "Process" });
        Assert.Equal($"'{name}' is not set (Process).", await tools.CallAsync("get_environment_variable", new { name, scope = "Process" }));
    }

    [Fact]
    public async Task DestructiveToolsAskEvenWithAutoApproveAndEveryRunIsLogged()
    {
        var tools = await Tools(s => s.FileSystemToolsEnabled = s.ProcessServiceToolsEnabled = true);
        _confirmer.AutoApprove = true;

        await tools.CallAsync("write_file", new { path = InDir("a.txt"), content = "one" });
        await tools.CallAsync("start_process", new { path = "node", arguments = "-e 0" });
        await Assert.ThrowsAsync<ArgumentException>(() => tools.CallAsync("write_file", new { content = "Card 4111 1111 1111 1111" }));

        Assert.Equal(["start_process"], _confirmer.Asked);
        Assert.Equal("Close the “node” window you just opened — and nothing else.", _activity[1].UndoInstruction);
        Assert.Equal(ActivityOutcome.Failed, _activity[2].Outcome);
        Assert.StartsWith("write_file error: ", Audit().Last());
        Assert.Contains("Card [redacted]", File.ReadLines(InDir("audit.log")).Last());
    }

    [Fact]
    public async Task StateChangingToolAsksAndIsAuditedWhileAReadOnlyOneDoesNotAsk()
    {
        var tools = await Tools(s => s.FileSystemToolsEnabled = true);
        var path = InDir("kept.txt");
        File.WriteAllText(path, "kept");
        _confirmer.Approve = false;

        Assert.StartsWith("The user declined", await tools.CallAsync("write_file", new { path, content = "changed" }));
        Assert.Equal("kept", await tools.CallAsync("read_file", new { path }));

        Assert.Equal(["write_file"], _confirmer.Asked);
        Assert.Equal(["write_file denied", "read_file ok"], Audit());
    }

    /// <summary>Answers as the app's ActionConfirmer does: with AutoApprove on it says yes unasked, unless the request must always ask.</summary>
    private sealed class Confirmer : IActionConfirmer
    {
        public bool AutoApprove { get; set; }
        public bool Approve { get; set; } = true;
        public List<string> Asked { get; } = [];

        public ValueTask<bool> ConfirmAsync(ActionConfirmationRequest request, CancellationToken cancellationToken = default)
        {
            if (AutoApprove && !request.AlwaysConfirm) return new(true);
            Asked.Add(request.ToolName);
            return new(Approve);
        }
    }
}
