/*
 * Static process helpers. A named mutex, created when the class is first used, detects whether
 * another instance already holds the same name. Reflection on the assemblies supplies the version,
 * the product name and the executable's folder and file name. ProgramAlreadyStarted reports what
 * the static constructor found and does not re-check later.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ModuleTestTool.Helpers
{
// ReSharper disable once InconsistentNaming
    public static class CommonHelper
    {
        
        /// <summary>
        /// Set through the Mutex constructor's out argument: true only when this process created
        /// the named mutex.
        /// </summary>
        private static readonly bool MutexCreated = false;
        private static readonly Mutex Mutex = null;

        static CommonHelper()
        {
            // Strips ".vshost" so a process named App.vshost and one named App share the mutex
            // name App; passing true for initial ownership makes the first creator own it.
            Mutex = new Mutex(true, Process.GetCurrentProcess().ProcessName.Replace(".vshost", ""), out MutexCreated);
        }

        /// <summary>
        /// Version number from this assemly.
        /// </summary>
        public static string Version
        {
            get
            {
                // Uses the entry assembly, while the other helpers use the executing assembly; the
                // two differ when this code runs under another host.
                return Assembly.GetEntryAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Product name for this assembly
        /// </summary>
        public static string ProductName
        {
            get
            {
                return GetAssemblyAttribute<AssemblyProductAttribute>(a => a.Product);
            }
        }

        /// <summary>
        /// Reads the attribute of type T from the executing assembly and applies the selector. If
        /// the attribute is absent, the selector receives null.
        /// </summary>
        private static string GetAssemblyAttribute<T>(Func<T, string> value) where T : Attribute
        {
// ReSharper disable once ExceptionNotDocumented
            var attribute = (T)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(T));

            return value.Invoke(attribute);
        }

        public static bool ProgramAlreadyStarted()
        {
            // True when another process had already created the mutex, so this one did not create
            // it.
            return MutexCreated == false && Mutex != null;
        }

        public static string GetExeFilePath()
        {
            // Folder of the assembly containing this class, taken from its Location.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public static string GetExeFileName()
        {
            return Path.GetFileName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
