/*
 * Loads dependency assemblies embedded as resources when the runtime cannot find them. Attach
 * hooks ResolveAssembly to the current AppDomain's AssemblyResolve event once. Each resolve first
 * reuses an already-loaded assembly with the same name and culture, then looks the name up in the
 * static resource map. It inflates deflate-compressed resources and loads the bytes, together with
 * symbols when they are present. Names that cannot be found are remembered in a lock-guarded
 * negative cache, so later requests for them return null at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        private static object nullCacheLock = new object();
        /// <summary>
        /// Keyed by the full requested name string, so requests differing only in version or token
        /// are cached separately; guarded by nullCacheLock because resolve events can arrive on
        /// several threads.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                // A null culture is treated like the neutral culture's empty name, so the two
                // compare equal.
                return "";
            }

            return culture.Name;
        }

        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                // Version and public key token are ignored: any loaded assembly with the same
                // simple name and culture, compared case-insensitively, satisfies the request.
                if (string.Equals(name.Name, assemblyName.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // A name that failed before returns null without scanning or reading resources
                // again.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);

            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // This is needed to load retargetable assemblies
                    // See https://blogs.msdn.microsoft.com/suzcook/2003/05/29/choosing-a-binding-context/
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }
            return assembly;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            // Copies in 81920-byte chunks until Read returns 0 at the end of the stream.
            var buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        private static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            // Names ending in ".compressed" are inflated into memory and rewound to position 0 so
            // the caller reads from the start; the resource and deflate streams are disposed but
            // the MemoryStream is returned open. Other names return the raw resource stream.
            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullName))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }
            return executingAssembly.GetManifestResourceStream(fullName);
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            // A name missing from the map yields null, which ReadFromEmbeddedResources treats as
            // not found.
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            // Relies on Length, which the MemoryStream from LoadStream provides, and fills the
            // buffer with a single Read call.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // The key is the lower-cased simple name, prefixed by the culture name when there is
            // one: RestSharp in culture fr-FR becomes "fr-FR.restsharp".
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }
            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }
            // Symbols use the same key; the static constructor adds none, so this lookup finds
            // nothing and the plain Load below runs.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        private static int isAttached;

        static AssemblyLoader()
        {
            // Keys are lower-case simple names to match the lookup key built in
            // ReadFromEmbeddedResources.
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("ipaddressrange", "costura.ipaddressrange.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("restsharp", "costura.restsharp.dll.compressed");
        }

        public static void Attach()
        {
            // Interlocked.Exchange makes repeated or concurrent calls add the handler only once.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
