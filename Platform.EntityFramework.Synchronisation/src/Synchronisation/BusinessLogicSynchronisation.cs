/*
 * Before saving, stamps every tracked ISyncState entity with the change time and host, and turns
 * hard deletes into soft deletes. A deleted entity is marked Modified with IsDeleted set, and its
 * loaded or lazily loaded dependents are handled according to each foreign key's delete behaviour.
 * Nothing is done while the context is applying a synchronisation. RunAsync reports whether any
 * stamp or soft delete changed the tracked data.
 */
using Platform.DependencyInjection;
using Platform.EntityFramework.BusinessLogic;
using Platform.EntityFramework.ExceptionProcessing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Synchronisation
{
    [ServiceRegistration(typeof(IBusinessLogic<>))]
    public class BusinessLogicSynchronisation<TContext> : IBusinessLogic<TContext> where TContext : DbContext, IDbContextWithSynchronisation
    {
        /// <summary>
        /// Returns true only when at least one entity was stamped or soft deleted during this call.
        /// </summary>
        public async Task<bool> RunAsync(TContext context, DateTimeOffset now, CancellationToken cancellationToken)
        {
            var changed = false;

            // Changes applied by a synchronisation keep the origin and date they arrived with, so
            // they are not restamped with this host.
            if (context.IsInSynchronisationContext)
            {
                return false;
            }

            // ToArray snapshots the entries, because changing states and loading navigations below
            // alters the change tracker during the loop.
            foreach (var e in context.ChangeTracker.Entries().Where(e => e.Entity is ISyncState).ToArray())
            {
                var entity = e.Entity as ISyncState;
                switch (e.State)
                {
                    // soft delete
                    case EntityState.Deleted:
                        // Switching to Modified makes SaveChanges update the row with IsDeleted
                        // set instead of removing it.
                        e.State = EntityState.Modified;
                        entity.IsDeleted = true;
                        entity.LastChangeDate = now;
                        entity.LastChangeOrigin = context.HostFullName;
                        await SoftDeleteRelatedEntitiesAsync(e, cancellationToken);
                        changed = true;
                        break;

                    case EntityState.Added:
                    case EntityState.Modified:
                        // Stamps only when different, so an entity already stamped with this now
                        // and host leaves changed false.
                        if (entity.LastChangeDate != now
                            || entity.LastChangeOrigin != context.HostFullName)
                        {
                            entity.LastChangeDate = now;
                            entity.LastChangeOrigin = context.HostFullName;
                            changed = true;
                        }

                        break;
                }
            }
            return changed;

        }

        private async Task SoftDeleteRelatedEntitiesAsync(EntityEntry entry, CancellationToken cancellationToken)
        {

            // Walks only navigations on the principal side, so the entities reached are the
            // dependents of the deleted entity.
            foreach (var navigationEntry in entry.Navigations)
            {
                if (navigationEntry.Metadata is INavigation navigation && !navigation.IsOnDependent)
                {
                    // Dependents not yet in memory are loaded first; otherwise their foreign keys
                    // could not be nulled or their states changed.
                    if (!navigationEntry.IsLoaded)
                    {
                        await navigationEntry.LoadAsync(cancellationToken);
                    }

                    if (navigationEntry is CollectionEntry collectionEntry)
                    {
                        // Only collection items that implement ISyncState are handled; a reference
                        // navigation below passes any non-null value.
                        foreach (var relatedEntity in collectionEntry.CurrentValue.OfType<ISyncState>())
                        {
                            SoftDeleteRelatedEntity(entry.Context.Entry(relatedEntity), navigation);
                        }
                    }
                    else if (navigationEntry.CurrentValue is object)
                    {
                        SoftDeleteRelatedEntity(entry.Context.Entry(navigationEntry.CurrentValue), navigation);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the handling by the foreign key's delete behaviour: both SetNull kinds clear the
        /// key, both Cascade kinds change the dependent's state, and any other behaviour throws.
        /// </summary>
        private void SoftDeleteRelatedEntity(EntityEntry entry, INavigation navigation)
        {
            if (navigation.ForeignKey.DeleteBehavior == DeleteBehavior.ClientSetNull || navigation.ForeignKey.DeleteBehavior == DeleteBehavior.SetNull)
            {
                SoftDeleteRelatedEntitySetNull(entry, navigation);
            }
            else if (navigation.ForeignKey.DeleteBehavior == DeleteBehavior.Cascade || navigation.ForeignKey.DeleteBehavior == DeleteBehavior.ClientCascade)
            {
                SoftDeleteRelatedEntityCascade(entry, navigation);
            }
            else
            {
                SoftDeleteRelatedEntityRestrict(entry, navigation);
            }
        }

        private void SoftDeleteRelatedEntityCascade(EntityEntry entry, INavigation navigation)
        {
            // A dependent that is still Added is set to Unchanged rather than Deleted; any other
            // dependent is marked Deleted.
            if (entry.State == EntityState.Added)
            {
                entry.State = EntityState.Unchanged;
            }
            else
            {
                entry.State = EntityState.Deleted;
            }
        }

        private void SoftDeleteRelatedEntitySetNull(EntityEntry entry, INavigation navigation)
        {
            // An Unchanged dependent must become Modified so the nulled foreign key is written
            // when saving.
            if (entry.State == EntityState.Unchanged)
            {
                entry.State = EntityState.Modified;
            }
            // A composite foreign key has several properties, and each one is set to null.
            foreach (var dependentProperty in navigation.ForeignKey.Properties)
            {
                entry.CurrentValues[dependentProperty] = null;
            }
        }

        private void SoftDeleteRelatedEntityRestrict(EntityEntry entry, INavigation navigation)
        {
            // Deleting the principal is refused because a dependent still references it under a
            // restricting behaviour.
            throw new DbUpdateReferenceConstraintException(entry);
        }

    }
}
