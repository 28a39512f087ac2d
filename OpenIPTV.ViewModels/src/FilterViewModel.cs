using System.Collections.ObjectModel;
using OpenIPTV.Core.Services;

namespace OpenIPTV.ViewModels;

/// <summary>One tick box of a facet panel.</summary>
public sealed class FilterOption : ObservableObject
{
    private readonly Action<FilterOption> _toggled;
    private bool _isSelected;

    internal FilterOption(FacetItem item, bool selected, Action<FilterOption> toggled)
    {
        (Value, Label, Count) = (item.Value, item.Label, item.Count);
        _isSelected = selected;
        _toggled = toggled;
    }

    public string Value { get; }
    public string Label { get; }
    public int Count { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set { if (Set(ref _isSelected, value)) _toggled(this); }
    }

    internal void SetQuietly(bool selected) => Set(ref _isSelected, selected, nameof(IsSelected));
}

/// <summary>
/// A facet panel (Category / Language / Country). The selection is kept apart from the options, so a
/// selected value keeps filtering while no option carries it (a filter restored before the first sync).
/// </summary>
public sealed class FilterViewModel : ObservableObject
{
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);

    public FilterViewModel(string kind, string title) => (Kind, Title) = (kind, title);

    public string Kind { get; }
    public string Title { get; }
    public ObservableCollection<FilterOption> Options { get; } = [];
    public IReadOnlyCollection<string> SelectedValues => _selected.ToList();

    /// <summary>Raised only when the user ticks or unticks an option.</summary>
    public event Action? Changed;

    public void SetOptions(IReadOnlyList<FacetItem> items)
    {
        Options.Clear();
        foreach (var item in items) Options.Add(new FilterOption(item, _selected.Contains(item.Value), OnToggled));
    }

    /// <summary>Sets the selection without raising <see cref="Changed"/>.</summary>
    public void Restore(IEnumerable<string>? values)
    {
        _selected.Clear();
        _selected.UnionWith(values ?? []);
        foreach (var o in Options) o.SetQuietly(_selected.Contains(o.Value));
    }

    public void Clear() => Restore(null);

    private void OnToggled(FilterOption o)
    {
        if (o.IsSelected) _selected.Add(o.Value);
        else _selected.Remove(o.Value);
        Changed?.Invoke();
    }
}
