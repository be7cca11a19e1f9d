/*
 * Tracks entity instances and their states, keyed by the entity object itself, and keeps related
 * entities consistent through the navigations that metadata describes. Attach, Add and Delete each
 * run a validation pass first. That pass walks the navigation graph with commit set to false, and
 * registers entries only for a moment so that recursion sees them as tracked. The execution pass
 * then commits: it registers entries, tracks related entities and wires references and collections
 * in both directions. Each navigation is handled from the foreign-key side, the principal side or
 * both. During a delete, the shared Cycles list records entities already visited so that cascades
 * stop on circular graphs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Platform.Metadata;
using Platform.Metadata.Models;
using System.Linq;
using Platform.DependencyInjection;

namespace Platform.ChangeTracker
{
    [Transient(typeof(IEntityContext))]
    public class EntityContext : IEntityContext
    {
        /// <summary>
        /// Supplies the metadata that Load uses to read a primary key before any entry exists for
        /// the entity.
        /// </summary>
        internal readonly IMetadataService MetadataService;

        /// <summary>
        /// Lookups by instance are direct, while lookups by primary key scan all values. The
        /// validation methods add entries here for a moment and remove them again in finally
        /// blocks.
        /// </summary>
        private readonly Dictionary<object, IEntityEntry> Entries = new Dictionary<object, IEntityEntry>();

        /// <summary>
        /// Holds the entities already visited in the current delete pass. ValidateDelete and
        /// ExecuteDelete return early on a repeat, which stops cascades from looping over circular
        /// navigations.
        /// </summary>
        private List<object> Cycles = new List<object>();

        public EntityContext(IMetadataService metadataService)
        {
            MetadataService = metadataService;
        }

        /// <summary>
        /// Builds an entry but does not register it; each caller decides whether and when it goes
        /// into Entries.
        /// </summary>
        private IEntityEntry<TEntity> CreateEntry<TEntity>(TEntity entity, EntityEntryState state)
            where TEntity : class, new()
        {
            return new EntityEntry<TEntity>(this, entity) {State = state};
        }

        /// <summary>
        /// Closes EntityEntry&lt;&gt; over the entity's runtime type, so an entity passed as object
        /// still gets an entry typed to its concrete class, which the casts in the generic methods
        /// rely on.
        /// </summary>
        private IEntityEntry CreateEntry(object entity, EntityEntryState state)
        {
            var entry = (IEntityEntry) Activator.CreateInstance(typeof(EntityEntry<>).MakeGenericType(entity.GetType()), this, entity);
            entry.State = state;
            return entry;
        }


        public IEnumerable<IEntityEntry<TEntity>> GetEntries<TEntity>() where TEntity : class, new()
        {
            // OfType matches the exact closed type EntityEntry<TEntity>, so entries created for a
            // subclass of TEntity are not returned.
            return Entries.Values.OfType<EntityEntry<TEntity>>();
        }

        public IEnumerable<IEntityEntry<TEntity>> GetChanges<TEntity>() where TEntity : class, new()
        {
            // Anything other than Unchanged counts as a change, including the Detached entries
            // that GetEntry leaves in the dictionary.
            return GetEntries<TEntity>().Where(e => e.State != EntityEntryState.Unchanged);
        }

        public IEnumerable<IEntityEntry> GetEntries()
        {
            return Entries.Values;
        }

        public IEnumerable<IEntityEntry> GetChanges()
        {
            return GetEntries().Where(e => e.State != EntityEntryState.Unchanged);
        }

        public bool TryGetEntry<TEntity>(
            EntityKey key, 
            [MaybeNullWhen(false)] out IEntityEntry<TEntity> entry
            ) where TEntity : class, new()
        {
            // Scans every entry and recomputes each primary key from its entity, so a key that
            // changed after tracking is found under its new value.
            entry = Entries.Values.FirstOrDefault(e => e.Metadata.EntityType == typeof(TEntity) && e.Metadata.GetPrimaryKey(e.Entity) == key) as IEntityEntry<TEntity>;
            return entry != null;
        }

        public bool TryGetEntry(
            Type type, 
            EntityKey key, 
            [MaybeNullWhen(false)] out IEntityEntry entry
            )
        {
            entry = Entries.Values.FirstOrDefault(e => e.Metadata.EntityType == type && e.Metadata.GetPrimaryKey(e.Entity) == key);
            return entry != null;
        }

        public bool TryGetEntry<TEntity>(TEntity entity, [MaybeNullWhen(false)] out IEntityEntry<TEntity> entry
            ) where TEntity : class, new()
        {
            // Looks up by instance only: a different object with an equal key is not found here.
            entry = Entries.TryGetValue(entity, out var e) ? (IEntityEntry<TEntity>) e : null;
            return entry != null;
        }

        public bool TryGetEntry(object entity, [MaybeNullWhen(false)] out IEntityEntry entry
            )
        {
            return Entries.TryGetValue(entity, out entry);
        }

        public IEntityEntry<TEntity> GetEntry<TEntity>(TEntity entity) where TEntity : class, new()
        {
            // An untracked entity is registered as Detached without validation or a navigation
            // walk, so repeated calls return the same entry.
            if(!Entries.TryGetValue(entity, out var e))
                return (IEntityEntry<TEntity>) (Entries[entity] = CreateEntry(entity, EntityEntryState.Detached));
            return (IEntityEntry<TEntity>) e;
        }

        public IEntityEntry GetEntry(object entity)
        {
            // Same as the generic overload, with the entry typed to the entity's runtime class.
            if(!Entries.TryGetValue(entity, out var e))
                return Entries[entity] = CreateEntry(entity, EntityEntryState.Detached);
            return e;
        }

        public IEntityEntry<TEntity> Attach<TEntity>(TEntity entity) where TEntity : class, new()
        {
            // Goes through the object overload so that validation and the navigation walk live in
            // one place.
            return (IEntityEntry<TEntity>)Attach((object)entity);
        }

        public IEntityEntry<TEntity> Load<TEntity>(TEntity entity) where TEntity : class, new()
        {
            return (IEntityEntry<TEntity>)Load((object)entity);
        }

        public IEntityEntry Load(object entity)
        {
            // Prefers the tracked entity with the same type and key. Example: if key 5 is tracked
            // and a fresh copy with key 5 is loaded, the existing entry is returned and the copy
            // stays untracked; otherwise the copy is attached.
            if(TryGetEntry(entity.GetType(), MetadataService.GetMetadata(entity.GetType()).GetPrimaryKey(entity), out var e))
                return e;
            return Attach(entity);
        }

        public IEntityEntry Attach(object entity)
        {
            Cycles = new List<object>();
            // Validation covers the whole reachable graph and leaves Entries as it found it, so a
            // failure anywhere throws before anything is tracked.
            ValidateAttach(entity);
            Cycles = new List<object>();
            return ExecuteAttach(entity);
        }

        private IEntityEntry ExecuteAttach(object entity)
        {
            var entry = CreateEntry(entity, EntityEntryState.Unchanged);
            // Registering before the navigation walk lets related entities that point back here
            // find this one already tracked, instead of attaching it a second time.
            Entries[entity] = entry;
            AttachNavigations(entry, false, true);
            return entry;
        }

        private void ValidateAttach(object entity)
        {
            // Three rules are checked: the instance is not tracked yet, its primary key is set,
            // and no other tracked instance of the same type has that key.
            if (TryGetEntry(entity, out IEntityEntry? _))
                throw new InvalidOperationException("Entity cannot be attached beacause it is allready attached");
            var entry = CreateEntry(entity, EntityEntryState.Unchanged);
            if(!entry.Metadata.GetPrimaryKey(entry.Entity).IsSet())
                throw new InvalidOperationException($"Entity cannot be attached beacause the primary key is not set");
            if(TryGetEntry(entry.Metadata.EntityType, entry.Metadata.GetPrimaryKey(entity), out _))
                throw new InvalidOperationException($"Entity cannot be attached beacause another entity with the same primary key is allready attached");
            // The temporary registration ends the recursion on circular references, because
            // back-references find this entity tracked and skip validating it. The finally block
            // removes it whether validation passed or threw.
            Entries[entity] = entry;
            try
            {
                AttachNavigations(entry, false, false);
            }
            finally
            {
                Entries.Remove(entity);
            }
        }
        
        /// <summary>
        /// A navigation whose two sides are the same metadata runs both branches. isNew chooses
        /// between Add and Attach for related entities that are not tracked, and commit set to
        /// false only validates.
        /// </summary>
        private void AttachNavigations(IEntityEntry entry, bool isNew, bool commit)
        {
            foreach(var navigation in entry.Metadata.Navigations)
            {
                if(navigation.ForeignEntity == entry.Metadata)
                    AttachForeignKeyNavigation(entry, navigation, isNew, commit);
                if(navigation.PrincipalEntity == entry.Metadata)
                    AttachPrimaryKeyNavigation(entry, navigation, isNew, commit);
            }
        }

        /// <summary>
        /// The reference property takes priority; the foreign key is used only when that property
        /// is null. Example: with no principal object set and foreign key 7, the tracked principal
        /// with key 7 is used. With the key unset, or nothing tracked under 7, the method returns
        /// without doing anything.
        /// </summary>
        private void AttachForeignKeyNavigation(IEntityEntry foreignEntry, MetadataNavigation navigation, bool isNew, bool commit)
        {
            var key = foreignEntry.GetForeignKey(navigation);
            object? primaryEntity = navigation.ForeignKeyNavigation?.GetValue(foreignEntry.Entity);
            IEntityEntry? primaryEntry = null;
            if(primaryEntity == null)
            {
                if(!key.IsSet() || !TryGetEntry(navigation.PrincipalEntity.EntityType, key, out primaryEntry))
                    return;
                primaryEntity = primaryEntry.Entity;
            }

            // primaryEntry is non-null here only when it was found by key, in which case the key
            // matches by construction; the check guards a principal taken from the navigation
            // against a differing foreign key.
            if(primaryEntry == null && key.IsSet() && key != navigation.PrincipalEntity.GetPrimaryKey(primaryEntity))
                throw new InvalidOperationException($"Foreign key doesn't match navigations primary key");

            if(primaryEntry != null || TryGetEntry(primaryEntity, out primaryEntry)) 
            {
                // A principal that is already deleted is not wired. Instead its principal side of
                // this navigation is processed, which applies the navigation's delete action to
                // the tracked dependents, this one included.
                if(primaryEntry.State == EntityEntryState.Deleted)
                {
                    DeletePrimaryKeyNavigation(primaryEntry, navigation, commit);
                    return;
                }
            }

            // The validation pass only checks untracked principals, recursively, with the same Add
            // or Attach rules that the commit pass will apply.
            if(!commit)
            {
                if(primaryEntry == null)
                {
                    if(isNew)
                        ValidateAdd(primaryEntity);
                    else
                        ValidateAttach(primaryEntity);
                }
                return;
            }

            // On commit an untracked principal is tracked first, then both directions are set: the
            // dependent's reference and the principal's collection.
            if(primaryEntry == null)
                primaryEntry = isNew ? Add(primaryEntity) : Attach(primaryEntity);

            if(navigation.ForeignKeyNavigation != null)
                navigation.ForeignKeyNavigation.SetValue(foreignEntry.Entity, primaryEntry.Entity);

            if(navigation.PrincipalKeyNavigation != null)
                navigation.ForeignEntity.AddToPrincipalCollection(navigation, primaryEntry.Entity, foreignEntry.Entity);
        }

        /// <summary>
        /// Dependents found in the principal's collection are tracked and pointed back at it. Then
        /// tracked dependents whose foreign key equals this primary key are wired as well. Without
        /// a collection property, nothing is done from this side, and that includes the key scan.
        /// </summary>
        private void AttachPrimaryKeyNavigation(IEntityEntry primaryEntry, MetadataNavigation navigation, bool isNew, bool commit)
        {
            if(navigation.PrincipalKeyNavigation == null)
                return;

            var foreignEntities = navigation.ForeignEntity.GetPrincipalCollection(navigation, primaryEntry.Entity);
            if(!commit)
            {
                foreach(var foreignEntity in foreignEntities)
                {
                    if(!TryGetEntry(foreignEntity, out IEntityEntry? _))
                    {
                        if(isNew)
                            ValidateAdd(foreignEntity);
                        else
                            ValidateAttach(foreignEntity);
                    }
                }
                return;
            }

            foreach(var foreignEntity in foreignEntities)
            {
                if(!TryGetEntry(foreignEntity, out IEntityEntry? foreignEntry))
                    foreignEntry = isNew ? Add(foreignEntity) : Attach(foreignEntity);
                // A dependent that is already deleted is taken out of its principal's collection
                // instead of being pointed at this principal.
                if(foreignEntry.State == EntityEntryState.Deleted)
                {
                    DeleteForeignKeyNavigation(foreignEntry, navigation, commit);
                }
                else
                {
                    if(navigation.ForeignKeyNavigation != null)
                        navigation.ForeignKeyNavigation.SetValue(foreignEntry.Entity, primaryEntry.Entity);
                }
            }

            var primaryKey = primaryEntry.GetPrimaryKey();
            // An unset primary key cannot match any foreign key, so the scan is skipped.
            if(!primaryKey.IsSet())
                return;
            // check if any foreign entities references this primary key
            foreach(var foreignEntry in Entries.Values.Where(e => e.Metadata == navigation.ForeignEntity && e.GetForeignKey(navigation) == primaryKey).Distinct().ToList())
            {
                // Deleted matches are unlinked; live ones get the reference and the collection
                // entry.
                if(foreignEntry.State == EntityEntryState.Deleted)
                {
                    DeleteForeignKeyNavigation(foreignEntry, navigation, true);
                    continue;
                }
                if(navigation.ForeignKeyNavigation != null)
                    navigation.ForeignKeyNavigation.SetValue(foreignEntry.Entity, primaryEntry.Entity);
                if(navigation.PrincipalKeyNavigation != null)
                    navigation.ForeignEntity.AddToPrincipalCollection(navigation, primaryEntry.Entity, foreignEntry.Entity);
            }
        }

        /// <summary>
        /// Validates the whole graph first. Then the entity is tracked as Added, and any related
        /// entities that are not tracked are added too.
        /// </summary>
        public IEntityEntry<TEntity> Add<TEntity>(TEntity entity) where TEntity : class, new()
        {
            ValidateAdd(entity);
            var entry = CreateEntry(entity, EntityEntryState.Added);
            Entries[entity] = entry;
            AttachNavigations(entry, true, true);
            return entry;
        }

        public IEntityEntry Add(object entity)
        {
            // Same steps as the generic overload, with the entry typed to the runtime class.
            ValidateAdd(entity);
            var entry = CreateEntry(entity, EntityEntryState.Added);
            Entries[entity] = entry;
            AttachNavigations(entry, true, true);
            return entry;
        }

        /// <summary>
        /// Unlike attach, an unset key is allowed. Example: a new object with key unset passes,
        /// while one with key 5 fails if another instance with key 5 is tracked.
        /// </summary>
        private void ValidateAdd(object entity)
        {
            if (Entries.TryGetValue(entity, out _))
                throw new InvalidOperationException("entity cannot be added because it is allready tracked");
            var entry = CreateEntry(entity, EntityEntryState.Added);
            var key = entry.Metadata.GetPrimaryKey(entity);
            if(key.IsSet() && TryGetEntry(entry.Metadata.EntityType, key, out _))
                throw new InvalidOperationException("Entity cannot be added because another entity with the same primary key is allready attached");
            try
            {
                // Registered only for the recursive check, so that back-references see it as
                // tracked; the finally block always removes it.
                Entries[entity] = entry;
                AttachNavigations(entry, true, false);
            }
            finally
            {
                Entries.Remove(entity);
            }
        }

        public void Detach(object entity)
        { 
            // Accepts either an entity or its entry and ignores untracked ones. Navigations and
            // related entities are left untouched.
            if(entity is IEntityEntry entry)
                entity = entry.Entity;
            if(!Entries.TryGetValue(entity, out entry))
                return;
            entry.State = EntityEntryState.Detached;
            Entries.Remove(entity);
        }

        public IEntityEntry<TEntity> Delete<TEntity>(TEntity entity) where TEntity : class, new()
        {
            return (EntityEntry<TEntity>) Delete((object)entity);
        }

        public IEntityEntry Delete(object entity)
        {
            if(entity is IEntityEntry e)
                entity = e.Entity;
            // Deleting twice is rejected here. ExecuteDelete instead returns quietly on an entity
            // that is already deleted, and cascades rely on that.
            if(Entries.TryGetValue(entity, out var entry) && entry.State == EntityEntryState.Deleted)
                throw new InvalidOperationException("Cannot delete entity when it is allready deleted");

            Cycles = new List<object>();
            // Validation follows cascades and restrictions without changing any state, so a
            // Restrict violation anywhere throws before any entity is marked.
            ValidateDelete(entity);
            Cycles = new List<object>();
            return ExecuteDelete(entity);
        }

        private IEntityEntry? ExecuteDelete(object entity)
        {
            if(entity is IEntityEntry e)
                entity = e.Entity;
            // Returns null when a cascade circles back to an entity already handled in this pass.
            if(Cycles.Contains(entity))
                return null;
            Cycles.Add(entity);
            if(!Entries.TryGetValue(entity, out var entry))
                entry = Attach(entity);
            if(entry.State == EntityEntryState.Deleted)
                return entry;

            // Navigations are processed before the state changes. After that, an Added entity is
            // dropped from tracking, while others are marked Deleted.
            DeleteNavigations(entry, true);
            if(entry.State == EntityEntryState.Added)
                Detach(entry);
            else
                entry.State = EntityEntryState.Deleted;
            return entry;
        }

        private void ValidateDelete(object entity)
        {
            if(entity is IEntityEntry e)
                entity = e.Entity;
            if(Cycles.Contains(entity))
                return;
            Cycles.Add(entity);
            var previousState = EntityEntryState.Detached;
            // Set only when the entity is attached just for validation: every entity that attach
            // tracks is removed again.
            List<object>? tracked = null;
            try
            {
                // The key snapshot lets the finally block remove every entity this Attach brings
                // in, including related ones.
                if(!Entries.TryGetValue(entity, out var entry))
                {
                    tracked = Entries.Keys.ToList();
                    entry = Attach(entity);
                }
                else
                    previousState = entry.State;
                if(entry.State == EntityEntryState.Deleted)
                    return;
                DeleteNavigations(entry, false);
                // Only entities that are not Added need a key. An Added entity with its key unset
                // passes, while an Unchanged one throws.
                if(entry.State != EntityEntryState.Added && !entry.Metadata.GetPrimaryKey(entry.Entity).IsSet())
                    throw new InvalidOperationException($"Cannot delete entity when primary key is not set");
            }
            finally
            {
                // An entry that already existed in the Detached state, such as one GetEntry
                // creates, is removed here as well.
                if(previousState == EntityEntryState.Detached)
                    Entries.Remove(entity);
                if(tracked != null)
                    foreach(var attached in Entries.Keys.Except(tracked).ToList())
                        Entries.Remove(attached);
            }
        }

        private void DeleteNavigations(IEntityEntry entry, bool commit)
        {
            // Handles both sides of each navigation, as AttachNavigations does.
            foreach(var navigation in entry.Metadata.Navigations)
            {
                if(navigation.ForeignEntity == entry.Metadata)
                    DeleteForeignKeyNavigation(entry, navigation, commit);
                if(navigation.PrincipalEntity == entry.Metadata)
                    DeletePrimaryKeyNavigation(entry, navigation, commit);
            }
        }

        internal IEntityEntry? GetPrimaryEntry(IEntityEntry foreignEntry, MetadataNavigation navigation)
        {
            // Tries the key lookup first and the reference property second, which is the reverse
            // of the order in AttachForeignKeyNavigation. Returns null when neither leads to a
            // tracked principal.
            var key = foreignEntry.GetForeignKey(navigation);
            if(key.IsSet() && TryGetEntry(navigation.PrincipalEntity.EntityType, key, out var primaryEntry))
                return primaryEntry;
            var primaryEntity = navigation.ForeignKeyNavigation?.GetValue(foreignEntry.Entity);
            if(primaryEntity == null)
                return null;
            if(!TryGetEntry(primaryEntity, out primaryEntry))
                return null;
            return primaryEntry;
        }

        private void DeleteForeignKeyNavigation(IEntityEntry foreignEntry, MetadataNavigation navigation, bool commit)
        {
            // Runs only on commit and only when the principal has a collection; the dependent's
            // own reference and foreign key are left as they are.
            if(!commit || navigation.PrincipalKeyNavigation == null)
                return;
            var primaryEntry = GetPrimaryEntry(foreignEntry, navigation);
            if (primaryEntry != null)
            {
                navigation.ForeignEntity.RemoveFromPrincipalCollection(navigation, primaryEntry.Entity, foreignEntry.Entity);
            }
        }

        private void DeletePrimaryKeyNavigation(IEntityEntry primaryEntry, MetadataNavigation navigation, bool commit)
        {
            var key = primaryEntry.GetPrimaryKey();

            // Dependents are tracked, non-deleted entries of the foreign type whose foreign key
            // equals this key, or whose reference is this exact principal instance.
            var foreignEntries = Entries.Values.Where(e => e.State != EntityEntryState.Deleted).Where(e => e.Metadata == navigation.ForeignEntity).Where(e => e.GetForeignKey(navigation) == key || navigation.ForeignKeyNavigation?.GetValue(e.Entity) == primaryEntry.Entity).Distinct().ToList();
            // Restrict throws on the first dependent it finds, in either pass; with no dependents
            // there is no error.
            if(navigation.DeleteAction == MetadataNavigationCascadeAction.Restrict)
            {
                foreach(var foreignEntry in foreignEntries)
                {
                    throw new InvalidOperationException("Foreign key constraint " + navigation.Name);
                }
            }
            // Cascade recurses into the dependents, and Cycles stops repeats on circular graphs.
            if(navigation.DeleteAction == MetadataNavigationCascadeAction.Cascade)
            {
                foreach(var foreignEntry in foreignEntries)
                {
                    if(commit)
                        ExecuteDelete(foreignEntry.Entity); 
                    else
                        ValidateDelete(foreignEntry.Entity);
                }
            }
            // SetNull changes data only on commit; the validation pass has nothing to check for
            // it.
            if(navigation.DeleteAction == MetadataNavigationCascadeAction.SetNull && commit)
            {
                foreach(var foreignEntry in foreignEntries)
                {
                    foreignEntry.SetForeignKey(navigation, null, null);
                }
            }
        }

        public void AcceptChanges()
        {
            // Iterates over a snapshot, so the loop is unaffected if the dictionary changes while
            // entries accept their changes.
            foreach(var entry in Entries.Values.ToList())
                entry.AcceptChanges();
        }

        public IEnumerable<IEntityEntry<TEntity>> AttachRange<TEntity>(IEnumerable<TEntity> entities) where TEntity : class, new()
        {
            // Instances that are already tracked keep their entry. Each of the others is validated
            // and attached separately, so a failure partway through leaves the earlier ones
            // attached.
            return entities.Select(e => TryGetEntry(e, out var entry) ? entry : Attach(e)).ToList();
        }

        public IEnumerable<IEntityEntry<TEntity>> LoadRange<TEntity>(IEnumerable<TEntity> entities) where TEntity : class, new()
        {
            // ToList runs Load for every entity at call time, rather than on enumeration.
            return entities.Select(Load).ToList();
        }

        public void DetachRange(IEnumerable entities)
        {
            // Items may be entities or entries; untracked ones are skipped.
            foreach(var entity in entities)
                Detach(entity);
        }

    }
}
