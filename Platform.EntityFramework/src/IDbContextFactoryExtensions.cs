/*
 * Declares a static class for extensions, with no members defined.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework
{
    public static class IDbContextFactoryExtensions
    {
    }
}
