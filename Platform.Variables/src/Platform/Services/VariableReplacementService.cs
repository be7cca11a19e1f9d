/*
 * Expands variable references by repeatedly running the escape and variable token parsers over the
 * text. Each name found is resolved from context values, then context services, then injected
 * resolvers. The first non-null value goes through repeated conversion and formatting rounds
 * before it is written back as text. Passes repeat while a pass found variables and the context
 * allows nesting, so values that contain references get expanded too.
 */
using Platform.Logging;
using Microsoft.Extensions.Logging;
using Platform.Variables;
using Platform.Variables.Models;
using Platform.DependencyInjection;

namespace Platform.Services
{
    [Singleton(typeof(IVariableReplacementService))]
    internal class VariableReplacementService : IVariableReplacementService
    {
        private readonly ILogger Logger;
        private readonly ITextParserService TextParserService;
        private readonly ITokenParserFactory TokenParserFactory;
        private readonly IEnumerable<IVariableResolvingService> ResolvingServices;
        private readonly IEnumerable<IVariableFormattingService> FormattingServices;

        public VariableReplacementService(ILogger<VariableReplacementService> logger, ITextParserService textParserService, ITokenParserFactory tokenParserFactory, IEnumerable<IVariableResolvingService> variableServices, IEnumerable<IVariableFormattingService> formattingServices)
        {
            Logger = logger;
            TextParserService = textParserService;
            TokenParserFactory = tokenParserFactory;
            ResolvingServices = variableServices;
            FormattingServices = formattingServices;
        }

        public async Task<string> ReplaceAsync(string source, VariablesContext context, CancellationToken cancellationToken)
        {
            if (source is null)
                return null;

            // Escape comes first so a backslash is handled before a brace can start a variable,
            // letting \{ produce a literal brace in this pass.
            var services = TokenParserFactory.Create(typeof(Variables.TokenParsers.EscapeTokenParserService), typeof(Variables.TokenParsers.VariableTokenParserService));
            var nesting = 0;

            // Caps expansion at 100 passes, so a value that keeps yielding new references, such as
            // a variable whose value contains itself, cannot loop forever.
            while (nesting < 100)
            {
                try
                {
                    // A new parser context is built for each pass, so HadVariables reflects only
                    // the text of this pass.
                    var parserContext = new TextParserContext(source, context, services, ResolveVariableValueAsync);
                    source = await TextParserService.ParseTextAsync(parserContext, cancellationToken);

                    if (!parserContext.HadVariables) return source;
                    if (!context.Nesting) return source;
                }
                catch (Exception exception)
                {
                    // A cancelled token rethrows here instead of being logged. Other errors are
                    // logged and count as a pass, and source keeps its value from before the
                    // failed pass.
                    cancellationToken.ThrowIfCancellationRequested();
                    Logger.Error(exception, $"Replace Variables run failed '{source}'");
                }
                nesting++;
            }

            // Reached after 100 passes. The text from the last completed pass is returned instead
            // of failing.
            Logger.Error($"Replace Variables maximum nesting reached '{source}'");
            return source;
        }

        private async Task<object> ResolveVariableValueAsync(string name, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
        {          
            // A value held in the context takes precedence over every service and gets only the
            // injected formatters, because there is no resolving service to pass.
            if (context.TryGetValue<object>(name, out var result)) return await FormatValueAsync(name, null, result, options, context, cancellationToken);
            // Services passed with the call come before the injected ones. A resolver that also
            // implements IVariableFormattingService converts and formats its own value first.
            foreach (var service in context.Services)
            {
                result = await service.ResolveValueAsync(name, options, context, cancellationToken);
                if (result != null) return await FormatValueAsync(name, service as IVariableFormattingService, result, options, context, cancellationToken);
            }
            foreach (var service in ResolvingServices)
            {
                result = await service.ResolveValueAsync(name, options, context, cancellationToken);
                if (result != null) return await FormatValueAsync(name, service as IVariableFormattingService, result, options, context, cancellationToken);
            }
            return null;
        }

        private async Task<string> FormatValueAsync(string name, IVariableFormattingService service, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
        {
            do
            {
                // Each round clears the flag, and any formatter that sets it to true forces
                // another full round, so conversions can chain until none reports a change.
                context.SetEntry(VariableFormattingBase.ValueConverted, false);
                if (service is not null) value = await service.GetValueAsync(name, value, options, context, cancellationToken);
                foreach (var formatter in FormattingServices) value = await formatter.GetValueAsync(name, value, options, context, cancellationToken);
            }
            while (context.GetValue<bool>(VariableFormattingBase.ValueConverted));

            // Formatting starts only after conversion has settled and uses the same flag-reset
            // pattern with ValueFormatted.
            do
            {
                context.SetEntry(VariableFormattingBase.ValueFormatted, false);

                if (service is not null) value = await service.FormatValueAsync(name, value, options, context, cancellationToken);
                foreach (var formatter in FormattingServices) value = await formatter.FormatValueAsync(name, value, options, context, cancellationToken);
            }
            while (context.GetValue<bool>(VariableFormattingBase.ValueFormatted));

            return value.ToString() ?? "";
        }
    }
}
