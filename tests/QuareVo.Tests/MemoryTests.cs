using QuareVo.ChatUI.Core.Memory;

namespace QuareVo.Tests;

public class MemoryTests
{
    private static IReadOnlyList<Microsoft.Extensions.AI.AITool> Tools() =>
        MemoryToolFactory.Create(new GuardedMemoryStore(new SqliteUserMemoryStore(), new SensitiveDataDetector()));

    [Fact]
    public async Task RememberRecallAndForget()
    {
        var tools = Tools();

        var remembered = await tools.CallAsync("remember_fact", new { fact = "Prefers a blue wallpaper", category = "preferences" });
        var id = long.Parse(System.Text.RegularExpressions.Regex.Match(remembered, @"id (\d+)").Groups[1].Value);

        Assert.Contains($"(id {id}, preferences) Prefers a blue wallpaper", await Tools().CallAsync("recall_facts", new { query = "wallpaper" }));
        Assert.Equal($"Forgot fact id {id}.", await tools.CallAsync("forget_fact", new { id }));
        Assert.Equal($"No fact with id {id}.", await tools.CallAsync("forget_fact", new { id }));
        Assert.Equal("No matching facts are stored.", await tools.CallAsync("recall_facts", new { query = "wallpaper" }));
    }

    [Fact]
    public async Task PasswordIsRefusedAndNeverStored()
    {
        var tools = Tools();

        var answer = await tools.CallAsync("remember_fact", new { fact = "My email password: hunter22" });

        Assert.StartsWith("Not stored — that looks like a password or secret", answer);
        Assert.DoesNotContain("hunter22", await tools.CallAsync("recall_facts"));
    }
}
