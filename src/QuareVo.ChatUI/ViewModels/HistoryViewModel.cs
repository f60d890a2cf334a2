using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuareVo.ChatUI.Core.History;

namespace QuareVo.ChatUI.ViewModels;

/// <summary>
/// The recent-chats list. Loads every saved session up front and filters in
/// memory on each keystroke -- these are small local JSON files, so there's no
/// need to query the store once per character typed.
/// </summary>
public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly IChatHistoryStore _store;
    private readonly MainViewModel _main;

    /// <summary>The sessions currently shown, after the search filter. HistorySessionViewModel items sharing identity with the full list, not copies.</summary>
    public ObservableCollection<HistorySessionViewModel> Sessions { get; } = new();

    /// <summary>Raised after the user opens a chat, so the dialog can close itself.</summary>
    public event EventHandler? CloseRequested;

    private List<HistorySessionViewModel> _all = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>True once there are no sessions to show at all -- distinct from "the current filter matched nothing".</summary>
    [ObservableProperty]
    private bool _isEmpty = true;

    public HistoryViewModel(IChatHistoryStore store, MainViewModel main)
    {
        _store = store;
        _main = main;
    }

    public async Task LoadAsync()
    {
        _all = (await _store.ListAsync()).Select(s => new HistorySessionViewModel(s)).ToList();
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        // Trim then lowercase, so a whitespace-only query shows every session. Matching is
        // ordinal, so it ignores case only as far as Haystack is itself lowercase.
        string? query = SearchText?.Trim().ToLowerInvariant();
        IEnumerable<HistorySessionViewModel> matches = _all;
        if (!string.IsNullOrEmpty(query))
            matches = _all.Where(s => s.Haystack.Contains(query, StringComparison.Ordinal));

        // Refilled in place so bindings keep the same collection instance.
        Sessions.Clear();
        foreach (HistorySessionViewModel match in matches)
            Sessions.Add(match);
        IsEmpty = _all.Count == 0;
    }

    [RelayCommand]
    private async Task Reopen(HistorySessionViewModel? item)
    {
        if (item is null)
            return;
        await _main.ReopenSessionAsync(item.Session);
        // Raised only after the reopen completes, so a failed reopen leaves the dialog open.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task Delete(HistorySessionViewModel? item)
    {
        if (item is null)
            return;
        // The store delete runs first, so if it throws, the item stays listed rather than
        // vanishing while still on disk.
        await _store.DeleteAsync(item.Session.Id);
        // Removal is by reference. This works because Sessions holds the same instances as _all.
        _all.Remove(item);
        ApplyFilter();
    }
}
