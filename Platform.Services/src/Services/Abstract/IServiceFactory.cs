/*
 * Declares a covariant factory returning one service or a sequence of them.
 */
namespace Platform.Services.Abstract;

using System.Collections.Generic;

public interface IServiceFactory<out T>
{
    IEnumerable<T> GetServices();

    T GetService();
}
