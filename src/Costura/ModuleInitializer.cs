namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks this attribute; the C# compiler only needs it to be declared.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    { }
}

namespace Costura
{
    internal static class ModuleInitializer
    {
        /// <summary>
        /// Runs when the module loads, before any of its types is used, so the embedded
        /// dependencies resolve from the first call on.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            AssemblyLoader.Attach();
        }
    }
}
