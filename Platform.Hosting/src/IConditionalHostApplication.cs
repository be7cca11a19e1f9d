using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    /// <summary>
    /// <para>
    /// Represents the conditional host application interface.
    /// </para>
    /// </summary>
    public interface IConditionalHostApplication
    {
        /// <summary>
        /// Like IHostApplication, but the result reports whether the application actually ran.
        /// </summary>
        Task<bool> RunAsync(CancellationToken cancellationToken);
    }
}
