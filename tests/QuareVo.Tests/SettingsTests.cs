using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Mcp;

namespace QuareVo.Tests;

public class SettingsTests
{
    [Fact]
    public void FirstRunGetsDefaultsAndTheWindowsServer()
    {
        AppPaths.EnsureRoot();
        File.Delete(AppPaths.SettingsFile);

        var settings = new JsonFileSettingsService().Current;

        Assert.True(settings.MemoryEnabled);
        Assert.False(settings.OcrEnabled);
        Assert.False(settings.PowerShellToolEnabled);
        Assert.Equal(ProviderSource.OwnKey, settings.SourceFor(ProviderKind.Anthropic));
        var server = Assert.Single(settings.ToMcpServerConfigs());
        Assert.Equal(McpTransport.Stdio, server.Transport);
        Assert.True(server.Enabled);
        Assert.False(string.IsNullOrWhiteSpace(server.Command));
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var service = new JsonFileSettingsService();
        service.Save(new AppSettings
        {
            AnthropicModel = "claude-test",
            LmStudioBaseUrl = "http://localhost:9999",
            DeepSeekSource = ProviderSource.Subscription,
            MemoryEnabled = false,
            ScreenshotScreen = ScreenshotScreen.AllMonitors,
            ThemeMode = AppTheme.HighContrast,
            McpServers = [new McpServerSettings { Name = "local", Transport = McpTransport.Http, Endpoint = "http://127.0.0.1:3001/mcp" }],
        });

        var loaded = new JsonFileSettingsService().Current;

        Assert.Equal("claude-test", loaded.ModelFor(ProviderKind.Anthropic));
        Assert.Equal("http://localhost:9999", loaded.BaseUrlFor(ProviderKind.LmStudio));
        Assert.Null(loaded.BaseUrlFor(ProviderKind.OpenAI));
        Assert.Equal(ProviderSource.Subscription, loaded.SourceFor(ProviderKind.DeepSeek));
        Assert.False(loaded.MemoryEnabled);
        Assert.Equal(ScreenshotScreen.AllMonitors, loaded.ScreenshotScreen);
        Assert.Equal(AppTheme.HighContrast, loaded.ThemeMode);
        var server = Assert.Single(loaded.ToMcpServerConfigs());
        Assert.Equal(("local", McpTransport.Http, "http://127.0.0.1:3001/mcp"), (server.Name, server.Transport, server.Endpoint));
        Assert.Contains("\"HighContrast\"", File.ReadAllText(AppPaths.SettingsFile));
    }

    [Fact]
    public void UnreadableFileFallsBackToDefaults()
    {
        AppPaths.EnsureRoot();
        File.WriteAllText(AppPaths.SettingsFile, "{ not json");

        var settings = new JsonFileSettingsService().Current;

        Assert.True(settings.MemoryEnabled);
        Assert.Single(settings.McpServers);
    }
}
