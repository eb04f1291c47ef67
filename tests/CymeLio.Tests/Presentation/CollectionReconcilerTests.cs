using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CymeLio.Presentation;

namespace CymeLio.Tests.Presentation;

public class CollectionReconcilerTests
{
    [Fact]
    public void Apply_keeps_equal_items_in_place_and_makes_the_collection_equal_the_new_list()
    {
        var target = new ObservableCollection<PickerOption>([new(1, "A"), new(2, "B"), new(3, "C"), new(4, "D")]);
        var kept = target[0];
        var events = new List<NotifyCollectionChangedAction>();
        target.CollectionChanged += (_, e) => events.Add(e.Action);

        CollectionReconciler.Apply(target, [new PickerOption(1, "A"), new(3, "C"), new(5, "E"), new(2, "B")]);

        Assert.Equal([1L, 3, 5, 2], target.Select(item => item.Id));
        Assert.Same(kept, target[0]);
        // D is removed, C moves before B, E is inserted: no Reset and no rebuild of the unchanged A.
        Assert.Equal([NotifyCollectionChangedAction.Remove, NotifyCollectionChangedAction.Move, NotifyCollectionChangedAction.Add], events);
    }
}
