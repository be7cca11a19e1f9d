/*
 * Tracks one entity object for an EntityContext. It keeps two snapshots of the entity.
 * OriginalEntity is taken at the first write and drives State through HasChanges. EditingEntity is
 * taken by BeginEdit and drives IsEdited and rollback. Writes go through SetValue, SetText,
 * SetForeignKey and SetPrimaryKey. These check the property kind and the state, update the entity
 * through metadata accessors and raise an EntityChangedSignal naming what changed. AcceptChanges
 * closes the edit, drops the original snapshot and makes the current values the new baseline.
 */
using Platform.Metadata;
using Platform.Metadata.Models;
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using Platform.Signals;
using Platform.ChangeTracker.Signals;

namespace Platform.ChangeTracker
{
    /// <summary>
    /// TEntity needs a parameterless constructor because both snapshots are created with new
    /// TEntity() and then filled from the live entity.
    /// </summary>
    public class EntityEntry<TEntity>
        : IEntityEntry<TEntity>, IEditableObject where TEntity : class, new()
    {
        readonly EntityContext Context;
        IMetadataEntity _Metadata;
        /// <summary>
        /// Resolved from the context's metadata service on first access, then cached in _Metadata.
        /// </summary>
        public IMetadataEntity Metadata => _Metadata??(_Metadata = Context.MetadataService.GetMetadata(typeof(TEntity)));
        /// <summary>
        /// The setters here only move an entry between Unchanged and Changed, or from Deleted to
        /// Unchanged on accept; Added and Deleted must be assigned from outside.
        /// </summary>
        public EntityEntryState State { get; set; }

        public TEntity Entity { get; }
        object IEntityEntry.Entity => Entity;

        /// <summary>
        /// Snapshot taken before the first write after construction or AcceptChanges; while it is
        /// null, HasChanges reports false.
        /// </summary>
        TEntity OriginalEntity;
        /// <summary>
        /// Non-null exactly while an edit transaction is open; CancelEdit copies its values back
        /// onto the entity.
        /// </summary>
        TEntity EditingEntity;

        public bool IsEditing => EditingEntity!=null;
        /// <summary>
        /// Recomputed by HasEdits after each write and reset to false by EndEdit and CancelEdit.
        /// </summary>
        public bool IsEdited { get; private set; }


        /// <summary>
        /// State is not assigned, so a new entry starts Detached (value 0) and every edit method
        /// throws until State is set.
        /// </summary>
        public EntityEntry(EntityContext context, TEntity entity)
        {
            Context = context;
            Entity = entity;
        }

        public void AcceptChanges()
        {
            // EndEdit throws for a Detached entry, so AcceptChanges on a detached entry fails
            // before reaching the switch.
            EndEdit();
            // Dropping the snapshot makes the current values the new baseline, so HasChanges
            // returns false until the next write.
            OriginalEntity = default(TEntity);
            switch (State)
            {
                case EntityEntryState.Detached:
                case EntityEntryState.Unchanged:
                    return;
                // A deleted entry is accepted by removing it from the context; its state is set to
                // Unchanged before the detach.
                case EntityEntryState.Deleted:
                    State = EntityEntryState.Unchanged;
                    Context.Detach(Entity);
                    break;
                default:
                    State = EntityEntryState.Unchanged;
                    break;
            }
            // Reached only for Added, Changed and Deleted; Unchanged returns earlier without a
            // signal.
            SignalHost.Raise(this, new EntityChangedSignal(this, new[] { "Entry.State" }));
        }

        public void BeginEdit()
        {
            if (State == EntityEntryState.Detached)
                throw new InvalidOperationException($"Edit transactions are only supported on attached entities");
            // A second BeginEdit keeps the first snapshot, so a later cancel rolls back to the
            // outermost start.
            if (EditingEntity == null)
            {
                EditingEntity = new TEntity();
                CopyTo(EditingEntity);
                SignalHost.Raise(this, new EntityChangedSignal(this, new[] { "Entry.IsEdited", "Entry.IsEditing" }));
            }
        }

        public void CancelEdit()
        {
            if (State == EntityEntryState.Detached)
                throw new InvalidOperationException($"Edit transactions are only supported on attached entities");
            if (EditingEntity != null)
            {
                // Restoring goes through SetValue and SetForeignKey, so each restored value
                // recomputes State against OriginalEntity and raises its own signal. EditingEntity
                // is cleared only afterwards because those setters compare against it.
                CopyFrom(EditingEntity);
                EditingEntity = default;
                IsEdited = false;
                SignalHost.Raise(this, new EntityChangedSignal(this, new[] { "Entry.IsEdited", "Entry.IsEditing" }));
            }
        }

        public void UndoPropertyEdit(IMetadataProperty property)
        {
            if (State == EntityEntryState.Detached)
                throw new InvalidOperationException($"Edit transactions are only supported on attached entities");
            // Keys are skipped silently because SetValue throws for primary and foreign key
            // properties.
            if (EditingEntity != null && property.IsValueProperty && !property.IsPrimaryKeyProperty && !property.IsForeignKeyProperty)
                SetValue(property.PropertyName, property.GetValue(EditingEntity));
        }

        public void UndoNavigationEdit(MetadataNavigation navigation)
        {
            if (State == EntityEntryState.Detached)
                throw new InvalidOperationException($"Edit transactions are only supported on attached entities");
            if (EditingEntity != null)
            {
                // Only the key is passed, so SetForeignKey finds the parent object in the context
                // by that key.
                SetForeignKey(navigation, Metadata.GetForeignKey(navigation, EditingEntity));
            }
        }

        /// <summary>
        /// Keeps the current values; only the snapshot is discarded.
        /// </summary>
        public void EndEdit()
        {
            if (State == EntityEntryState.Detached)
                throw new InvalidOperationException($"Edit transactions are only supported on attached entities");
            if (EditingEntity != null)
            {
                EditingEntity = default;
                IsEdited = false;
                SignalHost.Raise(this, new EntityChangedSignal(this, new[] { "Entry.IsEdited", "Entry.IsEditing" }));
            }
        }

        void CopyTo(TEntity target)
        {
            // Used to fill both OriginalEntity and EditingEntity from the live entity.
            Metadata.Copy(Entity, target);
        }

        void CopyFrom(TEntity source)
        {
            // Plain values go first, through SetValue, which rejects key properties.
            foreach (var property in Metadata.Properties)
                if (property.Value.IsValueProperty && !property.Value.IsPrimaryKeyProperty && !property.Value.IsForeignKeyProperty)
                    SetValue(property.Key, property.Value.GetValue(source));
            // Several foreign key properties can share one navigation; Distinct makes each
            // navigation be restored once.
            foreach (var navigation in Metadata.Properties.Values.Where(p=>p.IsForeignKeyProperty).Select(p=>p.Navigation).Distinct())
                SetForeignKey(navigation, Metadata.GetForeignKey(navigation, source));
        }

        public object this[string name] { 
            get => GetValue(name);
            set => SetValue(name, value);
        }

        /// <summary>
        /// The expression overloads accept only a direct member access such as e =&gt; e.Name; any
        /// other body fails the MemberExpression cast.
        /// </summary>
        public TValue GetValue<TValue>(Expression<Func<TEntity, TValue>> property) => (TValue)GetValue(((MemberExpression)property.Body).Member.Name);
        public string GetText<TValue>(Expression<Func<TEntity, TValue>> property) => GetText(((MemberExpression)property.Body).Member.Name);

        public object GetValue(string name)
        {
            // An unknown name throws EntryPointNotFoundException rather than returning null.
            if (!Metadata.Properties.TryGetValue(name, out var p))
                throw new EntryPointNotFoundException($"Property {Metadata.EntityName}.{name} does not exist");
            return p.GetValue(Entity);
        }
        
        public string GetText(string name)
        {
            if (!Metadata.Properties.TryGetValue(name, out var p))
                throw new EntryPointNotFoundException($"Property {Metadata.EntityName}.{name} does not exist");
            return p.GetText(Entity);
        }

        public EntityKey GetPrimaryKey() => Metadata.GetPrimaryKey(Entity);
        public EntityKey GetForeignKey(MetadataNavigation navigation) => Metadata.GetForeignKey(navigation, Entity);

        public bool SetValue<TValue>(Expression<Func<TEntity, TValue>> property, TValue value) => SetValue(((MemberExpression)property.Body).Member.Name, value);

        public bool SetValue(string name, object value)
        {
            if (!Metadata.Properties.TryGetValue(name, out var p))
                throw new EntryPointNotFoundException($"Property {Metadata.EntityName}.{name} does not exist");
            return SetValue(p, value);
        }

        /// <summary>
        /// Key and collection properties are rejected first, then Deleted entries. A reference
        /// navigation is routed to SetForeignKey, and a value property is compared, snapshotted and
        /// written. Any other kind returns false.
        /// </summary>
        public bool SetValue(IMetadataProperty property, object value)
        {
            if (property.IsPrimaryKeyProperty)
                throw new EntryPointNotFoundException($"Primary key property {Metadata.EntityName}.{property.PropertyName} cannot be set with SetValue. Use SetPrimaryKey instead");
            if (property.IsForeignKeyProperty)
                throw new EntryPointNotFoundException($"Foreign key property {Metadata.EntityName}.{property.PropertyName} cannot be set with SetValue . Use SetForeignKey instead");
            if (property.IsPrincipalKeyNavigation)
                throw new EntryPointNotFoundException($"Foreign key collection {Metadata.EntityName}.{property.PropertyName} cannot be set");
            if (State == EntityEntryState.Deleted)
                throw new InvalidOperationException($"Deleted entity {Metadata.EntityName} cannnot be modified");
            if (property.IsForeignKeyNavigation)
            {
                // A parent object the context does not track yet is attached first, so the context
                // holds it before the link is set.
                if (value != null && !Context.TryGetEntry(value, out IEntityEntry? e))
                    e = Context.Attach(value);
                // The key is left null so SetForeignKey takes it from the parent's primary key; a
                // null value clears the link.
                SetForeignKey(property.Navigation, null, value);
                return true;
            }
            if (property.IsValueProperty)
            {
                // An equal value returns false without taking a snapshot or raising a signal.
                if (Equals(property.GetValue(Entity), value))
                    return false;
                // Taken before the write, so the snapshot holds the pre-change values.
                if (OriginalEntity == null)
                {
                    OriginalEntity = new TEntity();
                    CopyTo(OriginalEntity);
                }
                property.SetValue(Entity, value);
                // State is derived by comparing all values with the snapshot. Name "A" to "B"
                // gives Changed, and writing "A" back returns the entry to Unchanged. Added and
                // Deleted keep their state.
                if (State != EntityEntryState.Added && State != EntityEntryState.Deleted)
                    State = HasChanges() ? EntityEntryState.Changed : EntityEntryState.Unchanged;
                IsEdited = HasEdits();
                SignalHost.Raise(this, new EntityChangedSignal(this, new[] { "Entry.State", "Entry.IsEdited", property.PropertyName }));
                return true;
            }
            return false;
        }

        public bool SetText<TValue>(Expression<Func<TEntity, TValue>> property, string value) => SetText(((MemberExpression)property.Body).Member.Name, value);

        public bool SetText(string name, string value)
        {
            if (!Metadata.Properties.TryGetValue(name, out var p))
                throw new EntryPointNotFoundException($"Property {Metadata.EntityName}.{name} does not exist");
            return SetText(p, value);
        }

        public bool SetText(IMetadataProperty property, string value)
        {
            if (!property.IsValueProperty)
                throw new EntryPointNotFoundException($"Property {Metadata.EntityName}.{property.PropertyName} cannot be set with SetText. Use SetValue instead");
            if (property.IsPrimaryKeyProperty)
                throw new EntryPointNotFoundException($"Primary key property {Metadata.EntityName}.{property.PropertyName} cannot be set with SetText. Use SetPrimaryKey instead");
            if (State == EntityEntryState.Deleted)
                throw new InvalidOperationException($"Deleted entity {Metadata.EntityName} cannnot be modified");
            // The comparison is on the text form. Differing texts always write and signal, while
            // State still comes from the value comparison in HasChanges.
            if (Equals(property.GetText(Entity), value))
                return false;
            if (OriginalEntity == null)
            {
                OriginalEntity = new TEntity();
                CopyTo(OriginalEntity);
            }
            property.SetText(Entity, value);
            if (State != EntityEntryState.Added && State != EntityEntryState.Deleted)
                State = HasChanges() ? EntityEntryState.Changed : EntityEntryState.Unchanged;
            IsEdited = HasEdits();
            SignalHost.Raise(this, new EntityChangedSignal(this, new[] { "Entry.State", "Entry.IsEdited", property.PropertyName }));
            return true;
        }

        public bool SetPrimaryKey(EntityKey key)
        {
            // The primary key can only be assigned before attaching; no snapshot or state change
            // is involved, and the signal lists every key property.
            if (State != EntityEntryState.Detached)
                throw new InvalidOperationException($"Primary key of {Metadata.EntityName} cannot be changed when attached");
            Metadata.SetPrimaryKey(Entity, key);
            SignalHost.Raise(this, new EntityChangedSignal(this, Metadata.KeyProperties.Select(p=>p.PropertyName).ToArray()));
            return true;
        }

        public bool SetForeignKey(MetadataNavigation navigation, EntityKey key = null, object entity = null)
        {
            // A missing key is taken from the given parent object; otherwise it becomes an empty
            // key, which clears the link.
            if (key == null && entity != null)
            {
                var primaryKey = navigation.PrincipalEntity.GetPrimaryKey(entity);
                // A parent whose own key is not set yet supplies no key, so the foreign key fields
                // are emptied although the parent object is passed.
                if (primaryKey.IsSet())
                    key = primaryKey;
            }
            key ??= new EntityKey();
            if (State == EntityEntryState.Deleted)
                throw new InvalidOperationException($"Deleted entity {Metadata.EntityName} cannnot be modified");
            // An unchanged key returns false with no snapshot and no signal.
            if (Metadata.GetForeignKey(navigation, Entity) == key)
                return false;
            // Unlike SetValue, no snapshot is taken for a Detached entry.
            if (State != EntityEntryState.Detached && OriginalEntity == null)
            {
                OriginalEntity = new TEntity();
                CopyTo(OriginalEntity);
            }
            // The old parent must be resolved before the key is overwritten; afterwards the lookup
            // would find the new one.
            var oldParent = Context.GetPrimaryEntry(this, navigation);
            Metadata.SetForeignKey(navigation, Entity, key);
            // When only a key is given, the parent object is fetched from the context so the
            // reference navigation can be filled.
            if (key.IsSet() && entity == null && Context.TryGetEntry(navigation.PrincipalEntity.EntityType, key, out var principalEntry))
                entity = principalEntry.Entity;
            if (navigation.ForeignKeyNavigation != null)
                navigation.ForeignKeyNavigation.SetValue(Entity, entity);
            // The new parent is resolved after the key and reference are written, so the lookup
            // reflects the new link.
            var newParent = Context.GetPrimaryEntry(this, navigation);
            IsEdited = HasEdits();
            // Keeps the principal-side collection in step: the entity leaves the old parent's
            // collection and joins the new one's.
            if (navigation.PrincipalKeyNavigation != null)
            {
                if (oldParent != null)
                    navigation.ForeignEntity.RemoveFromPrincipalCollection(navigation, oldParent.Entity, Entity);
                if (newParent != null)
                    navigation.ForeignEntity.AddToPrincipalCollection(navigation, newParent.Entity, Entity);
            }
            // The reference is reassigned to whatever the context resolved; it is null when no
            // tracked parent matches the key.
            if (navigation.ForeignKeyNavigation != null)
                navigation.ForeignKeyNavigation.SetValue(Entity, newParent != null ? newParent.Entity : null);
            // Only Unchanged and Changed entries are re-evaluated; Added and Detached keep their
            // state.
            if (State == EntityEntryState.Unchanged || State == EntityEntryState.Changed)
                State = HasChanges() ? EntityEntryState.Changed : EntityEntryState.Unchanged;
            // Detached entries raise no signal; otherwise the signal lists the foreign key
            // property names of the navigation.
            if (State != EntityEntryState.Detached)
                SignalHost.Raise(this, new EntityChangedSignal(this, navigation.ForeignKey.Select(k=>k.PropertyName).ToArray()));
            return true;
        }

        public bool HasChanges()
        {
            // Compares value and foreign key properties with object.Equals; the first difference
            // returns true.
            if (OriginalEntity != null)
                foreach (var property in Metadata.Properties.Values.Where(p => p.IsValueProperty || p.IsForeignKeyProperty))
                    if (!Equals(property.GetValue(Entity), property.GetValue(OriginalEntity)))
                        return true;
            return false;
        }

        public bool HasChanges(IMetadataProperty property)
        {
            // Works for any property kind, but stays false until a first write created the
            // snapshot.
            if (OriginalEntity != null && !Equals(property.GetValue(Entity), property.GetValue(OriginalEntity)))
                return true;
            return false;
        }

        public bool HasEdits()
        {
            // Same comparison as HasChanges, but against the BeginEdit snapshot, so it is false
            // outside an edit.
            if (EditingEntity != null)
                foreach (var property in Metadata.Properties.Values.Where(p => p.IsValueProperty || p.IsForeignKeyProperty))
                    if (!Equals(property.GetValue(Entity), property.GetValue(EditingEntity)))
                        return true;
            return false;
        }

        public bool HasEdits(IMetadataProperty property)
        {
            if (EditingEntity != null && !Equals(property.GetValue(Entity), property.GetValue(EditingEntity)))
                return true;
            return false;
        }
    }
}
