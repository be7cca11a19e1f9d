using System.Threading;
using System.Threading.Tasks;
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
    public interface ISignalService<TSignalArgs>
    {
        /// <summary>
        ///     <para>
        ///         Occurs when the signal is raised.
        ///     </para>
        /// </summary>
        event AsyncEventHandler<TSignalArgs> Signal;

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
        void Raise(TSignalArgs args);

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
        Task RaiseAsync(TSignalArgs args, CancellationToken cancellationToken);
    }
}
