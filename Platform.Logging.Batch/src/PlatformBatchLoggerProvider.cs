using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Platform.Logging;

/// <summary>
/// Base of the platform logger providers. It is given the configuration root: general settings come
/// from "Logging", the provider's own from "Logging:&lt;SectionName&gt;", and the provider is on when
/// "Logging:&lt;SectionName&gt;:IsEnabled" is true. Entries are queued and written in batches once a
/// second, or at once on FlushAsync, through the writer when one is given, else through
/// WriteMessagesAsync / WriteMessages. Configured cleanup runs once a day.
/// </summary>
public abstract class PlatformBatchLoggerProvider<T> : ILoggerProvider, ILoggerFlushProvider where T : PlatformBatchLoggerOptions, new()
{
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromDays(1);

    private readonly Func<IPlatformBatchLoggerWriter>? WriterFactory;
    private readonly IPlatformBatchLoggerWriter? Writer;
    private readonly ConcurrentQueue<PlatformBatchLoggerMessage> Queue = new();
    private readonly SemaphoreSlim WriteLock = new(1, 1);
    private readonly CancellationTokenSource Stopping = new();
    private readonly IDisposable ConfigurationChange;
    private DateTimeOffset NextCleanup = DateTimeOffset.MinValue;

    protected PlatformBatchLoggerProvider(IConfiguration configuration) : this(configuration, null, null)
    {
    }

    protected PlatformBatchLoggerProvider(IConfiguration configuration, Func<IPlatformBatchLoggerWriter>? writerFactory, IPlatformBatchLoggerWriter? writer)
    {
        Configuration = configuration;
        WriterFactory = writerFactory;
        Writer = writer;
        LoadConfiguration();
        ConfigurationChange = ChangeToken.OnChange(configuration.GetReloadToken, LoadConfiguration);
        ILoggerFlushRequestExtensions.FlushRequested += OnFlushRequested;
        _ = Task.Run(ProcessQueueAsync);
    }

    /// <summary>
    /// The configuration root the provider was given.
    /// </summary>
    protected IConfiguration Configuration { get; }

    /// <summary>
    /// "Logging:&lt;SectionName&gt;".
    /// </summary>
    protected IConfigurationSection ConfigurationSection { get; private set; } = null!;

    protected T ProviderOptions { get; private set; } = new();

    /// <summary>
    /// The general settings under "Logging".
    /// </summary>
    protected PlatformBatchLoggerOptions LoggingOptions { get; private set; } = new();

    protected abstract string SectionName { get; }

    internal bool IsEnabled { get; private set; }

    protected abstract PlatformBatchLogger<T> CreateLoggerImplementation(string categoryName);

    public ILogger CreateLogger(string categoryName) => CreateLoggerImplementation(categoryName);

    /// <summary>
    /// Rebinds the options; overrides call the base first and then read them.
    /// </summary>
    protected virtual void OnConfigurationChanged()
    {
        var logging = Configuration.GetSection("Logging");
        ConfigurationSection = logging.GetSection(SectionName);
        LoggingOptions = logging.Get<PlatformBatchLoggerOptions>() ?? new PlatformBatchLoggerOptions();
        ProviderOptions = ConfigurationSection.Get<T>() ?? new T();
    }

    protected virtual bool GetIsEnabled() => ProviderOptions.IsEnabled ?? false;

    protected virtual Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
    {
        WriteMessages(messages);
        return Task.CompletedTask;
    }

    protected virtual void WriteMessages(IEnumerable<PlatformBatchLoggerMessage> messages)
    {
    }

    protected virtual bool IsCleanupConfigured() => false;

    protected virtual Task CleanupLoggingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    internal void AddMessage(PlatformBatchLoggerMessage message) => Queue.Enqueue(message);

    /// <summary>
    /// Writes every queued entry as one batch; a write failure goes to the fallback log. A disabled
    /// provider with nothing queued has nothing to do.
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        if (!IsEnabled && Queue.IsEmpty)
        {
            return;
        }
        await WriteLock.WaitAsync(cancellationToken);
        try
        {
            var messages = new List<PlatformBatchLoggerMessage>();
            while (Queue.TryDequeue(out var message))
            {
                messages.Add(message);
            }
            if (messages.Count == 0)
            {
                return;
            }
            var writer = Writer ?? WriterFactory?.Invoke();
            if (writer is null)
            {
                await WriteMessagesAsync(messages, cancellationToken);
                return;
            }
            await writer.WriteMessagesAsync(messages, cancellationToken);
            writer.WriteMessages(messages);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            SimpleLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to write messages: {1}", SectionName, e.Message);
        }
        finally
        {
            WriteLock.Release();
        }
    }

    private void LoadConfiguration()
    {
        OnConfigurationChanged();
        IsEnabled = GetIsEnabled();
    }

    private void OnFlushRequested(object sender, PlatformBatchLoggerFlushEventArgs args) =>
        args.FlushTasks.Add(FlushAsync(args.CancellationToken));

    private async Task ProcessQueueAsync()
    {
        while (!Stopping.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(FlushInterval, Stopping.Token);
                await FlushAsync(Stopping.Token);
                if (DateTimeOffset.Now >= NextCleanup && IsCleanupConfigured())
                {
                    NextCleanup = DateTimeOffset.Now + CleanupInterval;
                    await CleanupLoggingAsync(Stopping.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                SimpleLogger.WriteLine(ConfigurationSection, "{0} Logger Failed to clean up: {1}", SectionName, e.Message);
            }
        }
    }

    /// <summary>
    /// Stops the batching loop and writes what is still queued.
    /// </summary>
    public void Dispose()
    {
        if (Stopping.IsCancellationRequested)
        {
            return;
        }
        ILoggerFlushRequestExtensions.FlushRequested -= OnFlushRequested;
        ConfigurationChange.Dispose();
        Stopping.Cancel();
        FlushAsync().GetAwaiter().GetResult();
    }
}
