using System.Threading;
using System.Threading.Tasks;
using Platform.DependencyInjection;
using Platform.Tasks;

namespace Platform.Services
{
    /// <summary>
    ///     <para>
    ///         Represents the signal service.
    ///     </para>
    /// </summary>
    /// <typeparam name="TSignalArgs">
    ///     <para>The type of the signal arguments.</para>
    ///     <para>Тип аргументов сигнала.</para>
    /// </typeparam>
    [Singleton]
    public class SignalService<TSignalArgs> : ISignalService<TSignalArgs>
    {
        /// <summary>
        ///     <para>
        ///         Occurs when the signal is raised.
        ///     </para>
        /// </summary>
        public event AsyncEventHandler<TSignalArgs> Signal;

        /// <summary>
        ///     <para>
        ///         Raises the signal with the specified signal arguments.
        ///     </para>
        ///     <para>
        ///         Вызывает сигнал с указанными аргументами сигнала.
        ///     </para>
        /// </summary>
        /// <param name="args">
        ///     <para>The signal arguments.</para>
        ///     <para>Аргументы сигнала.</para>
        /// </param>
        public void Raise(TSignalArgs args) => Signal.InvokeAsync(null, args, default(CancellationToken));

        /// <summary>
        ///     <para>
        ///         Raises the signal with the specified signal arguments.
        ///     </para>
        ///     <para>
        ///         Вызывает сигнал с указанными аргументами сигнала.
        ///     </para>
        /// </summary>
        /// <param name="args">
        ///     <para>The signal arguments.</para>
        ///     <para>Аргументы сигнала.</para>
        /// </param>
        /// <param name="cancellationToken">
        ///     <para>The cancellation token.</para>
        ///     <para>Токен отмены.</para>
        /// </param>
        public Task RaiseAsync(TSignalArgs args, CancellationToken cancellationToken) => Signal.InvokeAsync(null, args, cancellationToken);
    }
}
