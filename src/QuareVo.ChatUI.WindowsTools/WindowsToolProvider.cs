/*
 * Exposes Windows automation features to a chat agent as AITool lists that are filtered by the
 * current settings each time they are requested. GetTools reads the settings, checks one flag per
 * category in a fixed order, and appends that category's tools. Each category's list is built on
 * first use and cached in a nullable field, so later calls reuse the same AITool objects. Each
 * Build method either wraps an injected service in per-tool objects with their own typed loggers,
 * or binds methods of an injected tool host directly. It then registers the methods through
 * AIFunctionFactory.Create under the snake_case name and description the model sees.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Tools;

// Provides Windows native tools directly from the local WindowsMCP.Net copy.
using Interface;
using WindowsMCP.Net.Interface;
using QuareVo.ChatUI.WindowsTools.Tools;

namespace QuareVo.ChatUI.WindowsTools;

public sealed class WindowsToolProvider : IWindowsToolProvider
{
    /// <summary>
    /// Low-level services shared by the per-tool wrapper objects. One service instance backs every
    /// wrapper in its category, for example the fifteen desktop tools and the PowerShell tool all
    /// share _desktop.
    /// </summary>
    private readonly IDesktopService _desktop;
    private readonly IFileSystemService _fs;
    private readonly ISystemControlService _sys;
    private readonly IOcrService _ocr;
    /// <summary>
    /// Read on every GetTools call, so changes to the enabled flags show up the next time tools are
    /// requested, without rebuilding this provider.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly ILoggerFactory _loggers;
    /// <summary>
    /// Tool hosts supplied already built, unlike the services above. Their methods are bound
    /// directly, and no wrappers or loggers are created for them here.
    /// </summary>
    private readonly OfficeTools _office;
    private readonly SystemManagementTools _systemManagement;
    private readonly RegistryEnvTools _registryEnv;
    private readonly NotificationMediaTools _notificationMedia;

    /// <summary>
    /// Per-category caches that stay null until GetTools first sees that category enabled. Nothing
    /// ever resets them, so a category that is switched off and on again gets back the same AITool
    /// instances. Settings decide only which cached lists are included, not what they contain.
    /// </summary>
    private IReadOnlyList<AITool>? _desktopTools;
    private IReadOnlyList<AITool>? _fileSystemTools;
    private IReadOnlyList<AITool>? _systemControlTools;
    private IReadOnlyList<AITool>? _powerShellTools;
    private IReadOnlyList<AITool>? _ocrTools;
    private IReadOnlyList<AITool>? _officeTools;
    private IReadOnlyList<AITool>? _processServiceTools;
    private IReadOnlyList<AITool>? _registryEnvTools;
    private IReadOnlyList<AITool>? _notificationMediaTools;

    public WindowsToolProvider(
        IDesktopService desktop, IFileSystemService fs, ISystemControlService sys, IOcrService ocr,
        ISettingsService settings, ILoggerFactory loggers,
        OfficeTools office, SystemManagementTools systemManagement, RegistryEnvTools registryEnv,
        NotificationMediaTools notificationMedia)
    {
        _desktop = desktop;
        _fs = fs;
        _sys = sys;
        _ocr = ocr;
        _settings = settings;
        _loggers = loggers;
        _office = office;
        _systemManagement = systemManagement;
        _registryEnv = registryEnv;
        _notificationMedia = notificationMedia;
    }

    /// <summary>
    /// Builds a new list on each call and copies the cached entries into it, so callers never hold
    /// the cache lists themselves. Categories always appear in the order checked below. For
    /// example, with only file system and OCR enabled, the result holds the 12 file tools followed
    /// by the 5 OCR tools, 17 entries in all. With every flag off it returns an empty list.
    /// </summary>
    public IReadOnlyList<AITool> GetTools(AgentMode mode)
    {
        // Reading Current once means every flag check below tests the same settings object.
        var currentSettings = _settings.Current;
        var tools = new List<AITool>();

        if (currentSettings.DesktopToolsEnabled)
        {
            // The ??= runs BuildDesktopTools only while the cache is null. The first call with
            // this flag on pays the construction cost, and later calls reuse the stored list.
            tools.AddRange(_desktopTools ??= BuildDesktopTools());
        }

        if (currentSettings.FileSystemToolsEnabled)
        {
            tools.AddRange(_fileSystemTools ??= BuildFileSystemTools());
        }

        if (currentSettings.SystemControlToolsEnabled)
        {
            tools.AddRange(_systemControlTools ??= BuildSystemControlTools());
        }

        // PowerShell has its own flag even though its wrapper uses the desktop service. It can be
        // on while the other desktop tools are off, and the reverse.
        if (currentSettings.PowerShellToolEnabled)
        {
            tools.AddRange(_powerShellTools ??= BuildPowerShellTools());
        }

        if (currentSettings.OcrEnabled)
        {
            tools.AddRange(_ocrTools ??= BuildOcrTools());
        }

        // The remaining four categories bind methods of injected hosts, but they are cached and
        // gated the same way as the others.
        if (currentSettings.OfficeToolsEnabled)
        {
            tools.AddRange(_officeTools ??= BuildOfficeTools());
        }

        if (currentSettings.ProcessServiceToolsEnabled)
        {
            tools.AddRange(_processServiceTools ??= BuildProcessServiceTools());
        }

        if (currentSettings.RegistryEnvToolsEnabled)
        {
            tools.AddRange(_registryEnvTools ??= BuildRegistryEnvTools());
        }

        if (currentSettings.NotificationMediaToolsEnabled)
        {
            tools.AddRange(_notificationMediaTools ??= BuildNotificationMediaTools());
        }

        return tools;
    }

    /// <summary>
    /// Creates a logger whose category is the tool's type. Each wrapper gets its own logger once,
    /// when its category is first built.
    /// </summary>
    private ILogger<T> Log<T>() => _loggers.CreateLogger<T>();

    /// <summary>
    /// Builds fifteen wrapper objects over the shared desktop service and registers one function
    /// from each, giving fifteen tools.
    /// </summary>
    private IReadOnlyList<AITool> BuildDesktopTools()
    {
        var tools = new List<AITool>();

        // The global:: prefix is needed here. Inside this namespace an unqualified Tools would
        // resolve first to QuareVo.ChatUI.WindowsTools.Tools, not to the top-level Tools namespace
        // that holds these wrappers.
        var clickTool = new global::Tools.Desktop.ClickTool(_desktop, Log<global::Tools.Desktop.ClickTool>());
        var clipboardTool = new global::Tools.Desktop.ClipboardTool(_desktop, Log<global::Tools.Desktop.ClipboardTool>());
        var dragTool = new global::Tools.Desktop.DragTool(_desktop, Log<global::Tools.Desktop.DragTool>());
        var getWindowInfoTool = new global::Tools.Desktop.GetWindowInfoTool(_desktop, Log<global::Tools.Desktop.GetWindowInfoTool>());
        var keyTool = new global::Tools.Desktop.KeyTool(_desktop, Log<global::Tools.Desktop.KeyTool>());
        var launchTool = new global::Tools.Desktop.LaunchTool(_desktop, Log<global::Tools.Desktop.LaunchTool>());
        var moveTool = new global::Tools.Desktop.MoveTool(_desktop, Log<global::Tools.Desktop.MoveTool>());
        var openBrowserTool = new global::Tools.Desktop.OpenBrowserTool(_desktop, Log<global::Tools.Desktop.OpenBrowserTool>());
        var resizeTool = new global::Tools.Desktop.ResizeTool(_desktop, Log<global::Tools.Desktop.ResizeTool>());
        var scrapeTool = new global::Tools.Desktop.ScrapeTool(_desktop, Log<global::Tools.Desktop.ScrapeTool>());
        var scrollTool = new global::Tools.Desktop.ScrollTool(_desktop, Log<global::Tools.Desktop.ScrollTool>());
        var shortcutTool = new global::Tools.Desktop.ShortcutTool(_desktop, Log<global::Tools.Desktop.ShortcutTool>());
        var switchTool = new global::Tools.Desktop.SwitchTool(_desktop, Log<global::Tools.Desktop.SwitchTool>());
        var typeTool = new global::Tools.Desktop.TypeTool(_desktop, Log<global::Tools.Desktop.TypeTool>());
        var waitTool = new global::Tools.Desktop.WaitTool(_desktop, Log<global::Tools.Desktop.WaitTool>());

        // Create takes its parameter schema from the bound method's signature. The string
        // argument, not the C# method name, is the tool name the model calls, and the description
        // is the only guidance it gets on when to use the tool.
        tools.Add(AIFunctionFactory.Create(clickTool.ClickAsync, "click", "Click on UI elements at specific coordinates."));
        tools.Add(AIFunctionFactory.Create(clipboardTool.ClipboardAsync, "clipboard", "Copy text to the clipboard, or retrieve the current clipboard content."));
        tools.Add(AIFunctionFactory.Create(dragTool.DragAsync, "drag", "Drag and drop from source coordinates to destination coordinates."));
        tools.Add(AIFunctionFactory.Create(getWindowInfoTool.GetWindowInfoAsync, "get_window_info", "Get the position and size of a specific application window."));
        tools.Add(AIFunctionFactory.Create(keyTool.KeyAsync, "press_key", "Press a single keyboard key."));
        tools.Add(AIFunctionFactory.Create(launchTool.LaunchAppAsync, "launch_app", "Launch an application from the Windows Start Menu by name."));
        tools.Add(AIFunctionFactory.Create(moveTool.MoveAsync, "move_mouse", "Move the mouse cursor to specific coordinates without clicking."));
        tools.Add(AIFunctionFactory.Create(openBrowserTool.OpenBrowserAsync, "open_browser", "Open a URL (or a web search) in the default browser."));
        tools.Add(AIFunctionFactory.Create(resizeTool.ResizeAppAsync, "resize_app", "Resize or move a specific application window."));
        tools.Add(AIFunctionFactory.Create(scrapeTool.ScrapeAsync, "scrape_url", "Fetch a web page and convert its content to markdown."));
        tools.Add(AIFunctionFactory.Create(scrollTool.ScrollAsync, "scroll", "Scroll vertically or horizontally at coordinates or the current mouse position."));
        tools.Add(AIFunctionFactory.Create(shortcutTool.ShortcutAsync, "shortcut", "Execute a keyboard shortcut (key combination)."));
        tools.Add(AIFunctionFactory.Create(switchTool.SwitchAppAsync, "switch_app", "Switch to a specific application window and bring it to the foreground."));
        tools.Add(AIFunctionFactory.Create(typeTool.TypeAsync, "type_text", "Type text into an input field or focused element at coordinates."));
        tools.Add(AIFunctionFactory.Create(waitTool.WaitAsync, "wait", "Pause for a specified number of seconds."));

        return tools;
    }

    /// <summary>
    /// Builds eleven wrappers but registers twelve functions, because the search wrapper provides
    /// two entry points.
    /// </summary>
    private IReadOnlyList<AITool> BuildFileSystemTools()
    {
        var tools = new List<AITool>();

        var copyFileTool = new global::Tools.FileSystem.CopyFileTool(_fs, Log<global::Tools.FileSystem.CopyFileTool>());
        var createDirTool = new global::Tools.FileSystem.CreateDirectoryTool(_fs, Log<global::Tools.FileSystem.CreateDirectoryTool>());
        var createFileTool = new global::Tools.FileSystem.CreateFileTool(_fs, Log<global::Tools.FileSystem.CreateFileTool>());
        var deleteDirTool = new global::Tools.FileSystem.DeleteDirectoryTool(_fs, Log<global::Tools.FileSystem.DeleteDirectoryTool>());
        var deleteFileTool = new global::Tools.FileSystem.DeleteFileTool(_fs, Log<global::Tools.FileSystem.DeleteFileTool>());
        var getFileInfoTool = new global::Tools.FileSystem.GetFileInfoTool(_fs, Log<global::Tools.FileSystem.GetFileInfoTool>());
        var listDirTool = new global::Tools.FileSystem.ListDirectoryTool(_fs, Log<global::Tools.FileSystem.ListDirectoryTool>());
        var moveFileTool = new global::Tools.FileSystem.MoveFileTool(_fs, Log<global::Tools.FileSystem.MoveFileTool>());
        var readFileTool = new global::Tools.FileSystem.ReadFileTool(_fs, Log<global::Tools.FileSystem.ReadFileTool>());
        var searchFilesTool = new global::Tools.FileSystem.SearchFilesTool(_fs, Log<global::Tools.FileSystem.SearchFilesTool>());
        var writeFileTool = new global::Tools.FileSystem.WriteFileTool(_fs, Log<global::Tools.FileSystem.WriteFileTool>());

        tools.Add(AIFunctionFactory.Create(copyFileTool.CopyFileAsync, "copy_file", "Copy a file from source to destination."));
        tools.Add(AIFunctionFactory.Create(createDirTool.CreateDirectoryAsync, "create_directory", "Create a new directory."));
        tools.Add(AIFunctionFactory.Create(createFileTool.CreateFileAsync, "create_file", "Create a new file with the specified content."));
        tools.Add(AIFunctionFactory.Create(deleteDirTool.DeleteDirectoryAsync, "delete_directory", "Delete a directory."));
        tools.Add(AIFunctionFactory.Create(deleteFileTool.DeleteFileAsync, "delete_file", "Delete a file."));
        tools.Add(AIFunctionFactory.Create(getFileInfoTool.GetFileInfoAsync, "get_file_info", "Get information about a file or directory."));
        tools.Add(AIFunctionFactory.Create(listDirTool.ListDirectoryAsync, "list_directory", "List the contents of a directory."));
        tools.Add(AIFunctionFactory.Create(moveFileTool.MoveFileAsync, "move_file", "Move a file from source to destination."));
        tools.Add(AIFunctionFactory.Create(readFileTool.ReadFileAsync, "read_file", "Read the content of a file."));
        // The same SearchFilesTool instance backs both search functions. Name matching and
        // extension matching are separate tools, so the model picks one explicitly.
        tools.Add(AIFunctionFactory.Create(searchFilesTool.SearchFilesByNameAsync, "search_files_by_name", "Search for files by name pattern within a directory."));
        tools.Add(AIFunctionFactory.Create(searchFilesTool.SearchFilesByExtensionAsync, "search_files_by_extension", "Search for files by extension within a directory."));
        tools.Add(AIFunctionFactory.Create(writeFileTool.WriteFileAsync, "write_file", "Write (or append) content to a file."));

        return tools;
    }

    /// <summary>
    /// Builds three wrappers over the system control service that yield eight functions: four for
    /// volume, three for brightness and one for resolution.
    /// </summary>
    private IReadOnlyList<AITool> BuildSystemControlTools()
    {
        var tools = new List<AITool>();

        var volumeTool = new global::Tools.SystemControl.VolumeTool(_sys, Log<global::Tools.SystemControl.VolumeTool>());
        var brightnessTool = new global::Tools.SystemControl.BrightnessTool(_sys, Log<global::Tools.SystemControl.BrightnessTool>());
        var resolutionTool = new global::Tools.SystemControl.ResolutionTool(_sys, Log<global::Tools.SystemControl.ResolutionTool>());

        // Stepping and percentage setting are separate tools so the model can choose between a
        // relative change and an absolute level.
        tools.Add(AIFunctionFactory.Create(volumeTool.SetVolumeAsync, "set_volume", "Step the system volume up or down."));
        tools.Add(AIFunctionFactory.Create(volumeTool.SetVolumePercentAsync, "set_volume_percent", "Set the system volume to a specific percentage."));
        tools.Add(AIFunctionFactory.Create(volumeTool.GetCurrentVolumeAsync, "get_volume", "Get the current system volume level."));
        tools.Add(AIFunctionFactory.Create(volumeTool.SetMuteStateAsync, "set_mute", "Mute or unmute the system audio."));
        tools.Add(AIFunctionFactory.Create(brightnessTool.SetBrightnessAsync, "set_brightness", "Step the screen brightness up or down."));
        tools.Add(AIFunctionFactory.Create(brightnessTool.SetBrightnessPercentAsync, "set_brightness_percent", "Set the screen brightness to a specific percentage."));
        tools.Add(AIFunctionFactory.Create(brightnessTool.GetCurrentBrightnessAsync, "get_brightness", "Get the current screen brightness level."));
        // The description lists the three accepted words so the model sends one of them rather
        // than pixel dimensions.
        tools.Add(AIFunctionFactory.Create(resolutionTool.SetResolutionAsync, "set_resolution", "Set the screen resolution ('high', 'medium', or 'low')."));

        return tools;
    }

    /// <summary>
    /// Kept apart from BuildDesktopTools so its own settings flag can include or exclude it
    /// independently.
    /// </summary>
    private IReadOnlyList<AITool> BuildPowerShellTools()
    {
        var tools = new List<AITool>();

        var powershellTool = new global::Tools.Desktop.PowershellTool(_desktop, Log<global::Tools.Desktop.PowershellTool>());

        // The description tells the model to use this only as a last resort. The trailing null is
        // passed for Create's optional fourth parameter, which leaves it at its default value.
        tools.Add(AIFunctionFactory.Create(powershellTool.ExecuteCommandAsync, "run_powershell", "Execute an arbitrary PowerShell command and return its output. Use ONLY when no dedicated tool exists for the task.", null));

        return tools;
    }

    /// <summary>
    /// The OCR wrappers live under WindowsMCP.Net.Tools.OCR and are named in full. Five wrappers
    /// over the OCR service give five functions.
    /// </summary>
    private IReadOnlyList<AITool> BuildOcrTools()
    {
        var tools = new List<AITool>();

        var ocrFileTool = new WindowsMCP.Net.Tools.OCR.ExtractTextFromFileTool(_ocr, Log<WindowsMCP.Net.Tools.OCR.ExtractTextFromFileTool>());
        var ocrRegionTool = new WindowsMCP.Net.Tools.OCR.ExtractTextFromRegionTool(_ocr, Log<WindowsMCP.Net.Tools.OCR.ExtractTextFromRegionTool>());
        var ocrScreenTool = new WindowsMCP.Net.Tools.OCR.ExtractTextFromScreenTool(_ocr, Log<WindowsMCP.Net.Tools.OCR.ExtractTextFromScreenTool>());
        var findTextTool = new WindowsMCP.Net.Tools.OCR.FindTextOnScreenTool(_ocr, Log<WindowsMCP.Net.Tools.OCR.FindTextOnScreenTool>());
        var getCoordsTool = new WindowsMCP.Net.Tools.OCR.GetTextCoordinatesTool(_ocr, Log<WindowsMCP.Net.Tools.OCR.GetTextCoordinatesTool>());

        tools.Add(AIFunctionFactory.Create(ocrFileTool.ExtractTextFromFileAsync, "extract_text_from_file", "Extract text from an image file using OCR."));
        tools.Add(AIFunctionFactory.Create(ocrRegionTool.ExtractTextFromRegionAsync, "extract_text_from_region", "Extract text from a region of the screen using OCR."));
        tools.Add(AIFunctionFactory.Create(ocrScreenTool.ExtractTextFromScreenAsync, "extract_text_from_screen", "Extract text from the entire screen using OCR."));
        // find_text_on_screen and get_text_coordinates are separate tools. A coordinate result
        // from the second can feed the desktop click or move tools when both categories are
        // enabled.
        tools.Add(AIFunctionFactory.Create(findTextTool.FindTextOnScreenAsync, "find_text_on_screen", "Find specific text on the screen using OCR."));
        tools.Add(AIFunctionFactory.Create(getCoordsTool.GetTextCoordinatesAsync, "get_text_coordinates", "Get the screen coordinates of specific text using OCR."));

        return tools;
    }

    /// <summary>
    /// An expression-bodied builder of eleven functions bound to the injected office host. Seven
    /// descriptions say no Office install is needed. Sending email names Outlook, and export, print
    /// and open say the matching Office app is required, so the model can tell which calls depend
    /// on installed software.
    /// </summary>
    private IReadOnlyList<AITool> BuildOfficeTools() => new List<AITool>
    {
        AIFunctionFactory.Create(_office.CreateWordDocumentAsync, "create_word_document", "Create a new Word (.docx) document from text. No Office install needed."),
        AIFunctionFactory.Create(_office.AppendWordDocumentAsync, "append_word_document", "Append text to an existing Word (.docx) document. No Office install needed."),
        AIFunctionFactory.Create(_office.ReadWordDocumentAsync, "read_word_document", "Read all text from a Word (.docx) document. No Office install needed."),
        AIFunctionFactory.Create(_office.ReadExcelSheetAsync, "read_excel_sheet", "Read a worksheet from an Excel (.xlsx) file. No Office install needed."),
        AIFunctionFactory.Create(_office.WriteExcelCellsAsync, "write_excel_cells", "Write a block of cells to an Excel (.xlsx) file. No Office install needed."),
        AIFunctionFactory.Create(_office.CreatePowerPointAsync, "create_powerpoint", "Create a basic PowerPoint (.pptx) from slide title/body text. No Office install needed."),
        AIFunctionFactory.Create(_office.ReadPowerPointTextAsync, "read_powerpoint_text", "Read all slide text from a PowerPoint (.pptx). No Office install needed."),
        AIFunctionFactory.Create(_office.SendOutlookEmailAsync, "send_outlook_email", "Send an email via the installed Microsoft Outlook."),
        AIFunctionFactory.Create(_office.ExportDocumentToPdfAsync, "export_document_to_pdf", "Export a Word/Excel/PowerPoint document to PDF (needs the relevant Office app)."),
        AIFunctionFactory.Create(_office.PrintDocumentAsync, "print_document", "Print a Word/Excel/PowerPoint document (needs the relevant Office app)."),
        AIFunctionFactory.Create(_office.OpenInOfficeAsync, "open_in_office", "Open a document in its Office app (needs the relevant Office app).")
    };

    /// <summary>
    /// Seven process and service functions bound to the system management host. The descriptions
    /// carry the only warnings the model sees here: that killing a process cannot be undone, and
    /// that starting or stopping a service may need admin rights.
    /// </summary>
    private IReadOnlyList<AITool> BuildProcessServiceTools() => new List<AITool>
    {
        AIFunctionFactory.Create(_systemManagement.ListProcessesAsync, "list_processes", "List running processes (name, PID, memory)."),
        AIFunctionFactory.Create(_systemManagement.StartProcessAsync, "start_process", "Start a program by path or name."),
        AIFunctionFactory.Create(_systemManagement.KillProcessAsync, "kill_process", "Force-stop a process by PID or name (irreversible)."),
        AIFunctionFactory.Create(_systemManagement.ListServicesAsync, "list_services", "List Windows services and their status."),
        AIFunctionFactory.Create(_systemManagement.GetServiceStatusAsync, "get_service_status", "Get the status of a Windows service by name."),
        AIFunctionFactory.Create(_systemManagement.StartServiceAsync, "start_service", "Start a Windows service by name (may need admin)."),
        AIFunctionFactory.Create(_systemManagement.StopServiceAsync, "stop_service", "Stop a Windows service by name (may need admin).")
    };

    /// <summary>
    /// Seven registry and environment functions bound to their host. The descriptions state which
    /// scopes work without elevation, current user registry values and User environment variables,
    /// and which need admin, so the model can predict failures.
    /// </summary>
    private IReadOnlyList<AITool> BuildRegistryEnvTools() => new List<AITool>
    {
        AIFunctionFactory.Create(_registryEnv.ReadRegistryValueAsync, "read_registry_value", "Read a single registry value."),
        AIFunctionFactory.Create(_registryEnv.ListRegistryValuesAsync, "list_registry_values", "List the values and subkeys under a registry key."),
        AIFunctionFactory.Create(_registryEnv.WriteRegistryValueAsync, "write_registry_value", "Write a registry value (HKCU free; machine hives need admin)."),
        AIFunctionFactory.Create(_registryEnv.DeleteRegistryValueAsync, "delete_registry_value", "Delete a registry value (HKCU free; machine hives need admin)."),
        AIFunctionFactory.Create(_registryEnv.GetEnvironmentVariableAsync, "get_environment_variable", "Get an environment variable's value."),
        AIFunctionFactory.Create(_registryEnv.ListEnvironmentVariablesAsync, "list_environment_variables", "List environment variables for a scope."),
        AIFunctionFactory.Create(_registryEnv.SetEnvironmentVariableAsync, "set_environment_variable", "Set an environment variable (User free; Machine needs admin).")
    };

    /// <summary>
    /// Five notification and media functions. The clipboard image tools here sit behind a different
    /// flag from the text clipboard tool in BuildDesktopTools, so image and text clipboard access
    /// can be enabled separately.
    /// </summary>
    private IReadOnlyList<AITool> BuildNotificationMediaTools() => new List<AITool>
    {
        AIFunctionFactory.Create(_notificationMedia.ShowNotificationAsync, "show_notification", "Show a Windows toast notification."),
        AIFunctionFactory.Create(_notificationMedia.GetClipboardImageAsync, "get_clipboard_image", "Save the clipboard's image to a PNG file."),
        AIFunctionFactory.Create(_notificationMedia.SetClipboardImageAsync, "set_clipboard_image", "Copy an image file onto the clipboard."),
        AIFunctionFactory.Create(_notificationMedia.GetNowPlayingAsync, "get_now_playing", "Report what media is currently playing."),
        AIFunctionFactory.Create(_notificationMedia.MediaTransportAsync, "media_transport", "Control media playback (play_pause/next/previous/stop).")
    };
}
