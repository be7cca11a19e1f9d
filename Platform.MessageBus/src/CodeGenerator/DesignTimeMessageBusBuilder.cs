using Platform.Abstract;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Platform.MessageBus.CodeGenerator
{
    /// <summary>
    /// Class to generate a simple message bus from a builder object
    /// </summary>
    public abstract class DesignTimeMessageBusBuilder : IGenerateCode
    {
        /// <summary>
        /// Each builder owns its generator, so the Add calls collect state only for this instance.
        /// </summary>
        private MessageBusCodeGenerator Generator = new MessageBusCodeGenerator();

        /// <summary>
        /// The name of the bus
        /// </summary>
        protected virtual string BusName { get; set; } = "My";

        /// <summary>
        /// Construct a design time message bus builder.
        /// </summary>
        protected DesignTimeMessageBusBuilder()
        {
        }

        /// <summary>
        /// The type of code that is generated.
        /// </summary>
        public static string TypeOfCode
        {
            get
            {
                return "MessageBus";
            }
        }

        /// <summary>
        /// Add a client to some interface
        /// </summary>
        public void AddClient<TService>()
        {
            Generator.AddClient(typeof(TService));
        }

        /// <summary>
        /// Add a data client for some topic (set)
        /// </summary>
        public void AddDataClient<TEntity>(string setName) where TEntity : class
        {
            Generator.AddDataClient(setName, typeof(TEntity));
        }

        /// <summary>
        /// Add a implementation of some interface, to support a client
        /// </summary>
        public void AddServer<TService>()
        {
            Generator.AddServer(typeof(TService));
        }

        /// <summary>
        /// Add a implementation to implement some set as a topic
        /// </summary>
        public void AddDataServer<TEntity>() where TEntity : class
        {
            Generator.AddDataServer(typeof(TEntity));
        }

        /// <summary>
        /// Add a implementation to implement all sets in a context as topics
        /// </summary>
        public void AddDataServer<TContext, TEntity>() where TContext : global::Microsoft.EntityFrameworkCore.DbContext where TEntity : class
        {
            Generator.AddDataServer(typeof(TContext), typeof(TEntity));
        }

        /// <summary>
        /// Generate a message bus and write to disk
        /// </summary>
        protected void WriteCode([CallerFilePath] string path = "")
        {
            // Defaults are filled in before logging so the console shows the values actually used.
            if (string.IsNullOrEmpty(Namespace))
            {
                // Without an explicit namespace, the generated class shares the namespace of the
                // derived builder type.
                Namespace = GetType().Namespace;
            }
            if (string.IsNullOrEmpty(OutputFilename))
            {
                OutputFilename = "MessageBus.cs";
            }
            if (string.IsNullOrEmpty(OutputDirectory))
            {
                // CallerFilePath is empty only when the caller passes an empty path, and then the
                // directory stays empty.
                if (string.IsNullOrEmpty(path))
                {
                    OutputDirectory = "";
                }
                else
                {
                    // By default the output goes beside the source file that called WriteCode,
                    // since the compiler fills in that file's path.
                    OutputDirectory = Path.GetDirectoryName(path);
                }
            }
            // Covers both an empty caller path and a path with no directory part, which falls back
            // to the working directory.
            if (string.IsNullOrEmpty(OutputDirectory))
            {
                OutputDirectory = Directory.GetCurrentDirectory();
            }

            Console.WriteLine("Generating Message Bus");
            Console.WriteLine($"Namespace: {Namespace}");
            Console.WriteLine($"Directory: {OutputDirectory}");
            Console.WriteLine($"Filename : {OutputFilename}");

            string code;

            try
            {
                // An empty BusName keeps the generator's own name instead of overwriting it.
                if (!string.IsNullOrEmpty(BusName))
                {
                    Generator.BusName = BusName;
                }
                Generator.Namespace = Namespace;
                code = Generator.GenerateCode();
            }
            catch (Exception e)
            {
                Console.WriteLine("Code generation Failed:");
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                // On generation failure nothing is written, so an existing output file stays
                // untouched.
                return;
            }
            try
            {
                // OutputFilename may hold subfolders, so the directory is taken from the combined
                // path, not from OutputDirectory.
                var realPath = Path.Combine(OutputDirectory, OutputFilename);
                var targetDirectory = Path.GetDirectoryName(realPath);
                if (!string.IsNullOrEmpty(targetDirectory) && !Directory.Exists(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }
                // A read-only flag on an existing output file would make WriteAllText throw, so it
                // is cleared before overwriting.
                if (File.Exists(realPath))
                {
                    var fileInfo = new FileInfo(realPath);
                    if ((fileInfo.Attributes & FileAttributes.ReadOnly) != 0)
                    {
                        fileInfo.Attributes &= ~FileAttributes.ReadOnly;
                    }
                }
                File.WriteAllText(realPath, code);
                Console.WriteLine("Code generation succeeded");
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to write outputfile:");
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Generate a message bus and write to disk
        /// </summary>
        public abstract void GenerateCode();

        /// <summary>
        /// The namespace of the MessageBus class it will generate.
        /// </summary>
        protected virtual string Namespace { get; set; }

        /// <summary>
        /// The directory where the class will be generated.
        /// </summary>
        protected virtual string OutputDirectory { get; set; }

        /// <summary>
        /// The filename the class will be generated into. default "MessageBus.cs"
        /// </summary>
        protected virtual string OutputFilename { get; set; }
    }
}
