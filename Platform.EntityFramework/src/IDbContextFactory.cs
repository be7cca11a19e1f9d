/*
 * Declares an obsolete contract that creates a DbContext of whatever type the caller requests.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Platform.DependencyInjection;
using Platform.EntityFramework.Models;

namespace Platform.EntityFramework;

[Obsolete("Use from .net framework")]
public interface IDbContextFactory 
{
    T CreateContext<T>() where T : DbContext;
}
