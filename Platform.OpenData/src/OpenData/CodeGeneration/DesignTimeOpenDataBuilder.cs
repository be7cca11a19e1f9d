/*
 * Base for design-time code generators. Subclasses implement GenerateCode and call WriteCode.
 * WriteCode fills in any unset Namespace, OutputFilename and OutputDirectory with defaults and
 * prints the resolved settings to the console. Values a subclass assigns before the call are kept,
 * because each default applies only when its setting is empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Platform.MessageBus.Data;
using Platform.Abstract;
using Platform.MessageBus;
using Microsoft.OData.ModelBuilder;
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Platform.OpenData.CodeGeneration
{
    public abstract class DesignTimeOpenDataBuilder : IGenerateCode
    {
        private Dictionary<string, Type> ClientBuilders = new Dictionary<string, Type>();

        protected DesignTimeOpenDataBuilder()
        {
        }

        public abstract void GenerateCode();

        public static string TypeOfCode { get { return "MessageBus"; } }
        protected virtual string Namespace { get; set; }
        protected virtual string OutputDirectory { get; set; }
        protected virtual string OutputFilename { get; set; }

        /// <summary>
        /// The compiler supplies the caller's source file path through CallerFilePath, so by
        /// default the output directory is the folder of the file whose code calls WriteCode.
        /// </summary>
        protected void WriteCode([CallerFilePath] string path = "")
        {
            if (String.IsNullOrEmpty(Namespace))
            {
                Namespace = GetType().Namespace;
            }
            if (String.IsNullOrEmpty(OutputFilename))
            {
                OutputFilename = "MessageBus.cs";
            }
            if (String.IsNullOrEmpty(OutputDirectory))
            {
                if (String.IsNullOrEmpty(path))
                {
                    OutputDirectory = "";
                }
                else
                {
                    OutputDirectory = System.IO.Path.GetDirectoryName(path);
                }
            }
            // Falls back to the working directory when no caller path was passed or
            // GetDirectoryName gave an empty result, as it does for a bare file name such as
            // "Gen.cs".
            if (String.IsNullOrEmpty(OutputDirectory))
            {
                OutputDirectory = System.IO.Directory.GetCurrentDirectory();
            }

            System.Console.WriteLine("Generating Open Data");
            System.Console.WriteLine("Namespace: " + Namespace);
            System.Console.WriteLine("Directory: " + OutputDirectory);
            System.Console.WriteLine("Filename : " + OutputFilename);
        }
    }
}
