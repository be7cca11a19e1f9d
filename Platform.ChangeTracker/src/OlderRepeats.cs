// Older repeats kept out of the build (see the project file): moved unchanged out of the files named
// above each block, where the current declarations (IEntityEntry.cs, EntityEntryState.cs) stand beside them.
using System.ComponentModel;
using Platform.Metadata;
using Platform.Metadata.Models;

namespace Platform.ChangeTracker
{
	// from IEntityEntry.cs
	/// <summary>
	/// Backed by a byte, so Unchanged is the default value 0 of a new or zeroed field.
	/// </summary>
	public enum EntityEntryState : byte
	{
		Unchanged,
		Created,
		Modified,
		Deleted,
		Detached
	}

	// from EntityEntry.cs
    /// <summary>
    /// Change-tracking view of one in-memory entity: original values for change detection, an
    /// optional edit snapshot for undo, and key and parent–child link upkeep.
    /// </summary>
    public interface IEntityEntry : IEditableObject
    {
        public IMetadataEntity Metadata { get; }
        public EntityEntryState State { get; }
        public bool IsEditing { get; }
        public bool IsEdited { get; }
        public object Entity { get; }

        public object this[string name] { get; set; }

        public object GetValue(string name);
        public bool SetValue(string name, object value);
        public bool SetValue(IMetadataProperty property, object value);

        public string GetText(string name);
        public bool SetText(string name, string value);
        public bool SetText(IMetadataProperty property, string value);

        public bool SetPrimaryKey(EntityKey key);
        public bool SetForeignKey(MetadataNavigation navigation, EntityKey key, object entity = null);
        public EntityKey GetPrimaryKey();
        public EntityKey GetForeignKey(MetadataNavigation navigation);

        public void UndoPropertyEdit(IMetadataProperty property);
        public void UndoNavigationEdit(MetadataNavigation navigation);

        public bool HasChanges();
        public bool HasChanges(IMetadataProperty property);
        public bool HasEdits();
        public bool HasEdits(IMetadataProperty property);
    }

	// from EntityEntryCollection.cs
    /// <summary>
    /// Set of selected entries treated as one unit for editing and for combined field values.
    /// </summary>
    public interface IEntityEntryCollection : IList<IEntityEntry>, IEditableObject
    {
        bool IsNew { get; }
        bool IsEmpty { get; }
        bool IsMultipleEntities { get; }
        bool IsSingleEntity { get; }
        bool IsEditing { get; }

        public IEntityEntryCollectionProperty this[string name] { get; }
        public EntityKey[] GetKeys();

        public bool HasChanges();
        public bool HasChanges(IMetadataProperty property);
        public bool HasEdits();
        public bool HasEdits(IMetadataProperty property);

        public void UndoPropertyEdit(IMetadataProperty property);
        public void UndoNavigationEdit(MetadataNavigation navigation);
    }

    public interface IEntityEntryCollectionProperty
    {
        public IMetadataProperty Metadata { get; }
        public IEntityEntryCollection Entries { get; }
        public bool IsEmpty { get; }
        public bool IsMultipleEntities { get; }
        public bool IsMultipleValues { get; }
        public bool IsSingleValue { get; }
        public bool IsReadOnly { get; }
        public object Value { get; set; }
        public object[] Values { get; }
        public string Text { get; set; }
        public string[] Texts { get; }
        public bool HasChanges();
        public bool HasEdits();
        public void UndoPropertyEdit();
        public void SetToDefaultValue();
    }

}
