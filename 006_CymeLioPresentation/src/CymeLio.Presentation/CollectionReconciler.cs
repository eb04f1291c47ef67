using System.Collections.ObjectModel;

namespace CymeLio.Presentation;

/// <summary>
/// Updates a bound collection in place so that it equals the new list, keeping
/// equal items where they are (the view keeps its selection and scroll position).
/// </summary>
public static class CollectionReconciler
{
    public static void Apply<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        var comparer = EqualityComparer<T>.Default;
        var wanted = new HashSet<T>(items, comparer);
        for (int i = target.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(target[i])) { target.RemoveAt(i); }
        }
        for (int i = 0; i < items.Count; i++)
        {
            if (i < target.Count && comparer.Equals(target[i], items[i])) { continue; }
            int existing = -1;
            for (int j = i + 1; j < target.Count && existing < 0; j++)
            {
                if (comparer.Equals(target[j], items[i])) { existing = j; }
            }
            if (existing >= 0) { target.Move(existing, i); }
            else { target.Insert(i, items[i]); }
        }
        while (target.Count > items.Count) { target.RemoveAt(target.Count - 1); }
    }
}
