using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ZALNEVIK.App.ViewModels;

/// <summary>An ObservableCollection that can be refilled with a single
/// Reset notification instead of one per item — otherwise every WPF
/// binding re-reads the collection on each of them.</summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Writing to Items bypasses the per-item notifications.
        Items.Clear();
        foreach (var item in items) Items.Add(item);

        // These are the same three notices ObservableCollection raises itself, sent once, with
        // Reset last.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
