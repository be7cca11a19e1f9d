using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.EntityFramework.Concurrency;
using Platform.EntityFramework.Interceptors;
using Platform.EntityFramework.Options;
using Platform.EntityFramework.Services;


namespace Platform.EntityFramework;


[ GenerateRegistrations(false) ]
public static partial class Module
{
}
