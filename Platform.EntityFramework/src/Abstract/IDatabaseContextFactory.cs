/*
 * Defines creation of a context of any requested DbContext subtype.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Abstract
{
    public interface IDatabaseContextFactory
    {
        T CreateContext<T>() where T : DbContext;
    }
}
