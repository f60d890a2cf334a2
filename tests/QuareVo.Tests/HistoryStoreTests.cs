using QuareVo.ChatUI.Core.History;

namespace QuareVo.Tests;

public class HistoryStoreTests
{
    [Fact]
    public async Task SavesListsNewestFirstAndDeletes()
    {
        // A fresh folder per run, so no earlier sessions are listed.
        var store = new JsonChatHistoryStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var older = new ChatSession { Title = "Older", UpdatedAt = DateTimeOffset.Now.AddHours(-1), Messages = [new("User", "hi"), new("Assistant", "hello")] };
        var newer = new ChatSession { Title = "Newer" };
        await store.SaveAsync(older);
        await store.SaveAsync(newer);

        var listed = await store.ListAsync();

        // Listed newest first by UpdatedAt; "Older" is an hour back.
        Assert.Equal(["Newer", "Older"], listed.Select(s => s.Title));
        // Messages round-trip with role and text intact.
        Assert.Equal([new("User", "hi"), new ChatSessionMessage("Assistant", "hello")], listed[1].Messages);

        await store.DeleteAsync(newer.Id);
        Assert.Equal(older.Id, Assert.Single(await store.ListAsync()).Id);
    }
}
