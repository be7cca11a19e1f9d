/*
 * Runs each registered CodeGenerator once, starting with the first registered and running a
 * generator's required generators before it. RunAsync keeps a working list and repeatedly hands
 * its first entry to RunGeneratorAsync, which removes a generator after running or skipping it;
 * that removal is what ends the loop. CurrentName holds the generator being processed and feeds
 * the log prefix.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.Codegen.Options;
using Platform.DependencyInjection;
using Platform.Hosting;
using Platform.Logging;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace Platform.Codegen {
    
    [Singleton<IHostApplication>]
    internal class HostApplication : IHostApplication {
        private readonly ILogger                           Logger;
        private readonly IOptions<CodegenOptions> Options;
        private readonly CodeGenerator[]   CodeGenerators;

        public HostApplication(ILogger<HostApplication> logger, IEnumerable<CodeGenerator> codeGenerators, IOptions<CodegenOptions> options) {
            Logger = logger;
            CodeGenerators = codeGenerators.ToArray();
            Options = options;
            Logger.SetMessagePrefix(() => $"[{CurrentName}] ");
        }

        private string CurrentName { get; set; }

        public async Task RunAsync(CancellationToken cancellationToken) {
            var generators = CodeGenerators.ToList();
            while (generators.Any()) {
                await RunGeneratorAsync(generators, generators.First(), cancellationToken);
            }
        }

        private async Task RunGeneratorAsync(List<CodeGenerator> generators, CodeGenerator generator, CancellationToken cancellationToken) {
            // If any required generator is still pending, that one runs, resolving its own
            // requirements recursively, and this call returns without running the current
            // generator; the outer loop reaches it again later. With [A, B] and A requiring B, the
            // first pass runs B and the second runs A. Requirements already removed or unknown are
            // ignored.
            foreach (var required in generator.Requirements) {
                var requiredGenerator = generators.FirstOrDefault(g => g.Name == required);
                if (requiredGenerator != null) {
                    await RunGeneratorAsync(generators, requiredGenerator, cancellationToken);
                    return;
                }
            }

            CurrentName = generator.Name;
            // A generator that is disabled or named in ExcludeGenerators, matched
            // case-insensitively, is logged and removed unrun; a null exclusion list excludes
            // nothing.
            if (!generator.IsEnabled || (Options.Value.ExcludeGenerators?.Contains(generator.Name, System.StringComparer.InvariantCultureIgnoreCase) ?? false)) {
                Logger.Information("Skipping Generator");
                generators.Remove(generator);
                return;
            }

            Logger.Information("Running Generator");
            await generator.RunAsync(cancellationToken);
            // Removal happens only after RunAsync completes, so an exception leaves the generator
            // in the list and propagates out of the host's RunAsync.
            generators.Remove(generator);

        }
    }
}
