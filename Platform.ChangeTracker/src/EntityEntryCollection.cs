/*
 * Treats a list of entries of one entity type as a multi-selection. Edit transactions and undo are
 * passed to each entry. The change and edit checks are true if any entry reports true. The indexer
 * hands out cached per-property views. An EntityEntryCollectionProperty reads one property across
 * all entries, collapses equal values, and writes a value to each entry through the entry setters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Platform.Metadata;
using Platform.Metadata.Models;

namespace Platform.ChangeTracker
{

    public class EntityEntryCollection : List<IEntityEntry>, IEntityEntryCollection
    {
        /// <summary>
        /// Caches property views by name so that repeated indexer lookups return the same object.
        /// </summary>
        readonly Dictionary<string, EntityEntryCollectionProperty> Values = new Dictionary<string, EntityEntryCollectionProperty>();
        public IMetadataEntity Metadata { get; }

        public EntityEntryCollection(IMetadataEntity metadata)
        {
            Metadata = metadata;
        }

        public EntityEntryCollection(IEnumerable<IEntityEntry> entities, IMetadataEntity metadata) : base(entities)
        {
            Metadata = metadata;
        }

        /// <summary>
        /// True as soon as any single entry is Added, even if the others are tracked.
        /// </summary>
        public bool IsNew => this.Any(e => e.State == EntityEntryState.Added);
        public bool IsEmpty => Count == 0;
        public bool IsMultipleEntities => Count > 1;
        public bool IsSingleEntity => !IsEmpty && !IsMultipleEntities;
        public bool IsEditing { get; private set; }

        /// <summary>
        /// Keys come back in list order, one per entry.
        /// </summary>
        public EntityKey[] GetKeys() => this.Select(entry => entry.GetPrimaryKey()).ToArray();

        public IEntityEntryCollectionProperty this[string name]
        {
            get
            {
                if (Values.TryGetValue(name, out var e))
                    return e;
                if (!Metadata.Properties.TryGetValue(name, out var p))
                    throw new KeyNotFoundException($"No {name} property on type {Metadata.EntityType.Name}");
                // A view is created on first request; it reads the list live, so the cached object
                // reflects later additions and removals. Unknown names throw KeyNotFoundException.
                return Values[name] = new EntityEntryCollectionProperty(this, p);
            }
        }

        public bool HasChanges() => this.Any(e => e.HasChanges());
        public bool HasChanges(IMetadataProperty property) => this.Any(e => e.HasChanges(property));
        public bool HasEdits() => this.Any(e => e.HasEdits());
        public bool HasEdits(IMetadataProperty property) => this.Any(e => e.HasEdits(property));

        public void UndoPropertyEdit(IMetadataProperty property)
        {
            foreach(var entity in this)
                entity.UndoPropertyEdit(property);
        }

        public void UndoNavigationEdit(MetadataNavigation navigation)
        {
            foreach (var entity in this)
                entity.UndoNavigationEdit(navigation);
        }

        public void BeginEdit()
        {
            // A second BeginEdit is ignored, and an empty list never enters editing.
            if (IsEditing || IsEmpty)
                return;
            foreach (var entry in this)
                entry.BeginEdit();
            IsEditing = true;
        }

        public void CancelEdit()
        {
            // Does nothing unless this collection's own BeginEdit ran; each entry's CancelEdit
            // restores its snapshot.
            if (!IsEditing || IsEmpty)
                return;
            foreach (var entry in this)
                entry.CancelEdit();
            IsEditing = false;
        }

        public void EndEdit()
        {
            // Entries keep their current values; only the snapshots and the editing flag are
            // cleared.
            if (!IsEditing || IsEmpty)
                return;
            foreach (var entry in this)
                entry.EndEdit();
            IsEditing = false;
        }
    }

    /// <summary>
    /// One metadata property seen across every entry of a collection.
    /// </summary>
    public class EntityEntryCollectionProperty : IEntityEntryCollectionProperty
    {
        public EntityEntryCollectionProperty(IEntityEntryCollection entries, IMetadataProperty property)
        {
            Metadata = property;
            Entries = entries;
        }

        public IMetadataProperty Metadata { get; }
        public IEntityEntryCollection Entries { get; }
        public bool IsEmpty => Entries.Count()==0;
        public bool IsReadOnly => Metadata.IsReadOnlyProperty;
        public bool IsMultipleEntities => Entries.Count() > 1;
        /// <summary>
        /// Uses Distinct on the values: 1, 1, 2 collapses to {1, 2}, so the result is true.
        /// </summary>
        public bool IsMultipleValues => Values.Count() > 1;
        public bool IsSingleValue => !IsEmpty && !IsMultipleValues;
        public object[] Values => Entries.Select(e => Metadata.GetValue(e.Entity)).Distinct().ToArray();
        public string[] Texts => Entries.Select(e => Metadata.GetText(e.Entity)).Distinct().ToArray();

        /// <summary>
        /// One entry returns its value directly. Several entries return their common value, or null
        /// when they differ: 5, 5, 5 gives 5, while 5, 5, 7 gives null. An empty list gives null.
        /// </summary>
        public object Value {
            get
            {
                if (IsMultipleEntities || IsEmpty)
                {
                    var values = Values;
                    return values.Count() == 1 ? values[0] : null;
                }
                else
                    return Metadata.GetValue(Entries[0].Entity);
            }
            set
            {
                // Writes to each entry in turn. Entries that already hold the value return false
                // and raise nothing. A Deleted entry throws partway, after earlier entries have
                // been written.
                foreach (var entry in Entries)
                    entry.SetValue(Metadata, value);
            }
        }

        public string Text {
            get
            {
                if (IsMultipleEntities || IsEmpty)
                {
                    var texts = Texts;
                    // When all texts agree, the first entry's text is returned, which equals the
                    // common text.
                    return texts.Count() == 1 ? Metadata.GetText(Entries[0].Entity) : null;
                }
                else
                    return Metadata.GetText(Entries[0].Entity);
            }
            set
            {
                foreach (var entry in Entries)
                    entry.SetText(Metadata, value);
            }
        }

        public void SetToDefaultValue() => Value = Metadata.Sentinal;

        public bool HasChanges() => Entries.Any(e => e.HasChanges(Metadata));

        public bool HasEdits() => Entries.Any(e => e.HasEdits(Metadata));

        public void UndoPropertyEdit()
        {
            foreach (var entry in Entries)
                entry.UndoPropertyEdit(Metadata);
        }

        /// <summary>
        /// Empty shows ∅ and a single null shows ␀. Up to three distinct values are listed; more
        /// are abbreviated, so five values a to e give "Name = { a .. 3x .. e }".
        /// </summary>
        public override string ToString()
        {
            if (IsEmpty)
                return "∅";
            var values = Values;
            if (values.Length == 1)
                return values[0]?.ToString()??"␀";
            else if (values.Length > 3)
                return $"{Metadata.PropertyName} = " + "{ " + $"{values.First()} .. {values.Length-2}x .. {values.Last()}" + " }";
            else
                return $"{Metadata.PropertyName} = " + "{ " + string.Join(", ", values) + " }";
        }
    }
}
