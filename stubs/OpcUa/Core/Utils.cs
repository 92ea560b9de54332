// Stand-in for the OPC UA .NET SDK (Opc.Ua): written from the program's callers; not the SDK's code.
// Utils: tracing, disposal, id counters and the SDK assembly's version information.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Opc.Ua
{
    public static class Utils
    {
        public static class TraceMasks
        {
            public const int Error = 0x1;
            public const int Information = 0x2;
        }

        /// <summary>Writes a formatted message to System.Diagnostics.Trace.</summary>
        public static void Trace(string format, params object[] args) => Trace(TraceMasks.Information, format, args);

        public static void Trace(int traceMask, string format, params object[] args)
        {
            string message = format ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try { message = string.Format(format, args); } catch (FormatException) { }
            }
            System.Diagnostics.Trace.WriteLine(string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, message),
                (traceMask & TraceMasks.Error) != 0 ? "Opc.Ua Error" : "Opc.Ua");
        }

        /// <summary>Disposes the object if it is disposable, ignoring any exception.</summary>
        public static void SilentDispose(object objectToDispose)
        {
            try { (objectToDispose as IDisposable)?.Dispose(); }
            catch (Exception e) { Trace(TraceMasks.Error, "Error disposing {0}: {1}", objectToDispose, e.Message); }
        }

        /// <summary>Atomically increments the counter and returns the new value as an id.</summary>
        public static uint IncrementIdentifier(ref long identifier) => (uint)Interlocked.Increment(ref identifier);

        public static string GetAssemblySoftwareVersion()
        {
            Assembly assembly = typeof(Utils).Assembly;
            AssemblyInformationalVersionAttribute info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            return info?.InformationalVersion ?? assembly.GetName().Version.ToString();
        }

        public static string GetAssemblyBuildNumber()
        {
            Version version = typeof(Utils).Assembly.GetName().Version;
            return version.Build.ToString();
        }

        /// <summary>When the SDK assembly file was last written (UTC).</summary>
        public static DateTime GetAssemblyTimestamp()
        {
            try { return File.GetLastWriteTimeUtc(typeof(Utils).Assembly.Location); }
            catch (Exception) { return DateTime.MinValue; }
        }
    }
}
