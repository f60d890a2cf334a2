// REPLACEMENT: the shared error path of the WindowsMCP.Net tool classes here. A failing call is logged
// and answered in one readable line, so the model sees what went wrong instead of an exception.
using Microsoft.Extensions.Logging;

namespace WindowsMCP.Net;

internal static class ToolCall
{
    /// <summary>Runs <paramref name="work"/>; an exception becomes "Couldn't {what}: {message}".</summary>
    public static async Task<string> RunAsync(ILogger logger, string what, Func<Task<string>> work)
    {
        try
        {
            return await work();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "WindowsMCP tool failed to {What}", what);
            return $"Couldn't {what}: {ex.Message}";
        }
    }
}
