/*
 * Names the four chat providers; AppSettings sends LmStudio and unmatched values to its fallback
 * branches.
 */
namespace QuareVo.ChatUI.Core.Configuration;

public enum ProviderKind
{
    Anthropic,
    OpenAI,
    LmStudio,
    DeepSeek,
}
