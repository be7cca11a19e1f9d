/*
 * Lets the shared hosting layer treat a browser app like other hosts. Waiting for shutdown is
 * handed to the IBlazorHost. Both lifetime tokens are CancellationToken.None, so they never
 * signal, and the exit code is fixed at 0.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Platform.Hosting;

internal class BlazorExit : IHostExit {
    public void Exit() {
    }

    public void Fail(int code, System.Exception error = null) {
    }

    public void Restart() {
    }

    /// <summary>
    /// The host must be an IBlazorHost; any other IHost makes this cast throw InvalidCastException.
    /// </summary>
    public async Task WaitForShutdownAsync(IHost host, System.Threading.CancellationToken token = default) {
        await ((IBlazorHost)host).WaitForShutdownAsync(token);
    }

    public System.Threading.CancellationToken ApplicationStopping => System.Threading.CancellationToken.None;

    public System.Threading.CancellationToken ApplicationStopped => System.Threading.CancellationToken.None;

    public int ExitCode => 0;

}
