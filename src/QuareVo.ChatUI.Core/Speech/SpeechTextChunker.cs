using System.Text;
using System.Text.RegularExpressions;

namespace QuareVo.ChatUI.Core.Speech;

/// <summary>
/// Buffers a streaming token feed and emits speakable chunks on sentence boundaries. Feed each
/// streamed text fragment through an instance, then <see cref="Flush"/> at the end.
/// </summary>
public sealed class SpeechTextChunker
{
    /// <summary>
    /// Newline is a terminator so list items and short lines are spoken as they arrive rather than
    /// waiting for punctuation.
    /// </summary>
    private static readonly char[] Terminators = ['.', '!', '?', '\n'];
    private readonly StringBuilder _buffer = new();

    /// <summary>Appends a streamed fragment and returns any completed, cleaned sentences.</summary>
    public IEnumerable<string> Add(string delta)
    {
        if (string.IsNullOrEmpty(delta))
        {
            yield break;
        }

        _buffer.Append(delta);
        // The whole buffer is rescanned each call; any unterminated tail stays buffered for the
        // next fragment.
        var text = _buffer.ToString();
        var consumed = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (Array.IndexOf(Terminators, text[i]) < 0)
            {
                continue;
            }

            // The slice includes the terminator; a chunk that cleans to nothing, such as a lone
            // "\n", is dropped but still consumed.
            var sentence = Clean(text[consumed..(i + 1)]);
            if (sentence.Length > 0)
            {
                yield return sentence;
            }

            consumed = i + 1;
        }

        _buffer.Clear();
        // Keeps only the text after the last terminator, e.g. "Hi. Th" yields "Hi." and leaves
        // "Th".
        _buffer.Append(text[consumed..]);
    }

    /// <summary>Returns any remaining buffered text at end of stream, or null.</summary>
    public string? Flush()
    {
        // Flush empties the buffer, so a second call returns null.
        var remaining = Clean(_buffer.ToString());
        _buffer.Clear();
        return remaining.Length > 0 ? remaining : null;
    }

    /// <summary>Strips markdown so the result reads as natural spoken prose.</summary>
    public static string Clean(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Links must be replaced before markers are stripped, or the brackets of "[Settings](url)"
        // would be split apart first; this turns it into "Settings".
        text = Regex.Replace(text, @"\[([^\]]+)\]\([^)]+\)", "$1");    // links → label
        text = Regex.Replace(text, @"[*_`#>]+", " ");                  // emphasis / code / quote markers
        text = Regex.Replace(text, @"^\s*[-+]\s+", " ", RegexOptions.Multiline); // bullets
        // Collapses runs of spaces left by the removals, including newlines, into one space.
        text = Regex.Replace(text, @"\s{2,}", " ");
        return text.Trim();
    }
}
