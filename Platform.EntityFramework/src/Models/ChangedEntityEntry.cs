/*
 * Pairs an entity with the EntityState recorded for it.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Models;

public record ChangedEntityEntry(EntityState State, object Entity);
