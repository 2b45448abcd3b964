/*
 * An ObservableCollection whose ReplaceRange swaps in all new contents with one Reset notification
 * instead of one per item. It raises nothing when the new sequence equals the current one in
 * order.
 */
using System.Collections.ObjectModel;

namespace Talbevia.Avalonia.ViewModels;

public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceRange(IEnumerable<T> values)
    {
        // Lists are used as they are, and any other sequence is copied once, so it is never
        // enumerated twice.
        var desired = values as IList<T> ?? values.ToArray();
        // Items are compared in order with the default comparer, which is case-sensitive for
        // strings, so "A" replacing "a" counts as a change.
        if (Items.Count == desired.Count)
        {
            var comparer = EqualityComparer<T>.Default;
            var unchanged = true;
            for (var index = 0; index < desired.Count; index++)
            {
                if (!comparer.Equals(Items[index], desired[index]))
                {
                    unchanged = false;
                    break;
                }
            }

            if (unchanged)
            {
                return;
            }
        }

        // Throws if this runs inside a CollectionChanged handler while more than one handler is
        // attached.
        CheckReentrancy();
        // Writing to Items directly bypasses the per-item events that Add and Clear would raise.
        Items.Clear();
        foreach (var value in desired)
        {
            Items.Add(value);
        }

        // These are the property names ObservableCollection raises itself, so count and indexer
        // bindings refresh.
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(
            System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
