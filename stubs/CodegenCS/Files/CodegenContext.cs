// Stand-in for the CodegenCS library (not served by NuGet), written from this project's callers:
// a set of output files, each a CodegenTextWriter, saved under a folder. Kept in Files/ because
// Platform.DependencyInjection.SourceGenerators (a Roslyn component, which may not write files) compiles only the top folder.
using System.Collections.Generic;
using System.IO;

namespace CodegenCS
{
    public interface ICodegenContext
    {
        /// <summary>
        /// The writer for the file at this path (relative to the folder given to SaveFiles); made on first use.
        /// </summary>
        CodegenTextWriter this[string relativePath] { get; }

        /// <summary>
        /// Writes every file under the folder and returns their full paths.
        /// </summary>
        IReadOnlyList<string> SaveFiles(string outputFolder);
    }

    public class CodegenContext : ICodegenContext
    {
        private readonly Dictionary<string, CodegenTextWriter> _files = new Dictionary<string, CodegenTextWriter>();
        private readonly string _defaultFolder;

        public CodegenContext(string defaultFolder) => _defaultFolder = defaultFolder;

        public CodegenTextWriter this[string relativePath]
        {
            get
            {
                if (!_files.TryGetValue(relativePath, out var writer))
                    _files[relativePath] = writer = new CodegenTextWriter();
                return writer;
            }
        }

        public IReadOnlyList<string> SaveFiles(string outputFolder)
        {
            var saved = new List<string>();
            foreach (var file in _files)
            {
                var path = Path.GetFullPath(Path.Combine(string.IsNullOrEmpty(outputFolder) ? _defaultFolder : outputFolder, file.Key));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, file.Value.GetContents());
                saved.Add(path);
            }
            return saved;
        }
    }
}
