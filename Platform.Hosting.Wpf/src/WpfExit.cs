/*
 * Maps the host-exit contract onto the generic host lifetime. Exit, Fail and Restart each record
 * an outcome and then ask the host to stop: a process exit code for Exit and Fail, a static
 * restart flag for Restart. The stopping tokens and the shutdown wait pass straight through to
 * IHostApplicationLifetime and the host.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting;

public class WpfExit : IHostExit
{
	private readonly IHostApplicationLifetime HostApplicationLifetime;

	public WpfExit(IHostApplicationLifetime hostApplicationLifetime)
	{
		HostApplicationLifetime = hostApplicationLifetime;
	}

	/// <summary>
	/// Static, so it outlives this instance and the host. Only Restart sets it, and nothing here
	/// clears it.
	/// </summary>
	public static bool RestartRequested = false;

	public void Exit()
	{
		Environment.ExitCode = 0;
		HostApplicationLifetime.StopApplication();
	}

	public void Fail(int code, Exception error)
	{
		Environment.ExitCode = code;
		HostApplicationLifetime.StopApplication();
	}
	public void Restart()
	{
		// Restart leaves Environment.ExitCode as it was.
		RestartRequested = true;
		HostApplicationLifetime.StopApplication();
	}

	/// <summary>
	/// The code that Exit and Fail set: the process's.
	/// </summary>
	public int ExitCode => Environment.ExitCode;

	public CancellationToken ApplicationStopping => HostApplicationLifetime.ApplicationStopping;

	public CancellationToken ApplicationStopped => HostApplicationLifetime.ApplicationStopped;
	public Task WaitForShutdownAsync(IHost host, CancellationToken token = default)
	{
		return host.WaitForShutdownAsync(token);
	}
}
