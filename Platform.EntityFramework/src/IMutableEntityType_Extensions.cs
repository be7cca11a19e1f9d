/*
 * Answers whether an entity type's CLR class, or the class of any of its base entity types,
 * implements a given interface, by gathering the interfaces of each type in that chain and
 * searching them.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.EntityFrameworkCore.Metadata;


namespace Platform.EntityFramework
{
    public static class IMutableEntityType_Extensions
    {
        // Get all ImplementedInterfaces where including base types
        public static IEnumerable<Type> GetAllImplementedInterfaces(this IMutableEntityType entityType) => entityType.GetAllBaseTypesInclusiveAscending().SelectMany(t => t.ClrType.GetInterfaces());
        public static bool ImplementsInterface<TInterface>(this IMutableEntityType entityType) => entityType.ImplementsInterface(typeof(TInterface));
        /// <summary>
        /// GetInterfaces already includes inherited interfaces, so the sequence can repeat one;
        /// Contains stops at the first match.
        /// </summary>
        public static bool ImplementsInterface(this IMutableEntityType entityType, Type interfaceType) => entityType.GetAllImplementedInterfaces().Contains(interfaceType);
    }
}
