using QuareVo.ChatUI.Core.Speech;

namespace QuareVo.Tests;

public class SpeechTextChunkerTests
{
    [Fact]
    public void SentencesSplitAcrossFragmentsComeOutWholeAndClean()
    {
        var chunker = new SpeechTextChunker();
        var spoken = new List<string>();

        foreach (var fragment in new[] { "Open **Set", "tings**. Th", "en click [Bluetooth](ms-settings:bt)!\n- Done", " soon" })
            spoken.AddRange(chunker.Add(fragment));

        Assert.Equal(["Open Settings .", "Then click Bluetooth!"], spoken);
        Assert.Equal("Done soon", chunker.Flush());
        Assert.Null(chunker.Flush());
    }
}
