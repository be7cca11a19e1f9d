/*
 * Declares a host contract that adds a configuration property and a cancellable shutdown wait to
 * the standard IHost.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Platform.Hosting;

/// <summary>
/// Interface for Hosting.BlazorHost.
/// </summary>
public interface IBlazorHost : IHost, IDisposable
{
	IConfiguration Configuration { get; }

	Task WaitForShutdownAsync(CancellationToken token = default);
}
