/*
 * Holds a titled create, edit and delete permission row set, where one flag decides whether the
 * edit row is offered; the edit-related booleans all derive from that flag.
 */
namespace CymeLio.Presentation.Modules;

public sealed class FunctionPermissionGroup
{
    public FunctionPermissionGroup(string title, ListRow create, ListRow edit, ListRow delete, bool supportsEdit = true)
    {
        Title = title;
        Create = create;
        Edit = edit;
        Delete = delete;
        SupportsEdit = supportsEdit;
    }

    public string Title { get; }
    public ListRow Create { get; }
    public ListRow Edit { get; }
    public ListRow Delete { get; }
    public bool SupportsEdit { get; }
    public bool HasEdit => SupportsEdit;
    public bool HasNoEdit => !SupportsEdit;
    public bool NoEdit => HasNoEdit;
    /// <summary>
    /// When SupportsEdit is false, Edit stays stored but is skipped, giving two rows: create, then
    /// delete.
    /// </summary>
    public IEnumerable<ListRow> Permissions => SupportsEdit
        ? [Create, Edit, Delete]
        : [Create, Delete];
}
