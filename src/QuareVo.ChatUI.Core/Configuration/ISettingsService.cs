/*
 * Exposes the current AppSettings plus explicit Load and Save of a whole AppSettings object.
 */
namespace QuareVo.ChatUI.Core.Configuration;

public interface ISettingsService
{
    AppSettings Current { get; }

    AppSettings Load();

    void Save(AppSettings settings);
}
