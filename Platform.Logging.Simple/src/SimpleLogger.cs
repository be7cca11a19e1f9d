/*
 * Appends timestamped log lines, or raw content, to files in a directory taken from the
 * configuration's "Path" key. It falls back to a fixed default directory and creates the directory
 * when it is absent. On WebAssembly the text goes to the console instead. Each file append goes
 * through Retry, and both public methods catch every exception, so callers never see a logging
 * failure.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Platform.Logging
{
    public static class SimpleLogger
    {
        public static void WriteLine(string format, params object[] args)
        {
            // Without a configuration section, the Path lookup yields null and the default
            // directory is used.
            WriteLine(null, format, args);
        }

        public static void WriteLine(IConfiguration configSection, string format, params object[] args)
        {         
            try
            {
                // If the placeholders in format don't match args, string.Format throws and the
                // outer catch silently drops the line.
                format = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fffff") + " " + string.Format(format, args);
                if (RuntimeInformation.OSArchitecture == Architecture.Wasm)
                {
                    Console.WriteLine(format);
                    return;
                }

                string path = configSection?.GetValue<string>("Path");
                if (string.IsNullOrEmpty(path))
                {
                    path = $"c:\\logging";
                }
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }            
                
                path = Path.Combine(path, "LoggingErrors.log");                
                // Each call appends one CRLF-terminated line to the shared LoggingErrors.log.
                Retry(10, () => File.AppendAllText(path, $"{format}\r\n"));            
            }
            catch (Exception)
            {                
            }
        }

        public static void WriteFile(IConfiguration configSection, string filename, string content)
        {
            try
            {
                if (RuntimeInformation.OSArchitecture == Architecture.Wasm)
                {
                    Console.Write(content);
                    return;
                }

                string path = configSection?.GetValue<string>("Path");
                if (string.IsNullOrEmpty(path))
                {
                    path = $"c:\\logging";
                }
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                path = Path.Combine(path, filename);
                // Content is appended exactly as given, with no timestamp or line ending added.
                Retry(10, () => File.AppendAllText(path, content));
            }
            catch (Exception)
            {                  
            }
        }

        /// <summary>
        /// Repeats action until it succeeds, with no delay. With count 10 it makes up to 11
        /// attempts, because the check reads the value before the decrement: failures at 10 down to
        /// 1 continue, and the failure at 0 rethrows.
        /// </summary>
        static void Retry(int count, Action action)
        {
            while (true)
            {
                try
                {
                    action.Invoke();
                }
                catch (Exception)
                {
                    if (count-- <= 0)
                    {
                        throw;
                    }
                    continue;
                }
                break;
            }
        }


    }
}
