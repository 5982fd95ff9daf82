using System;
using System.Linq;
using System.Reflection;

internal static class AssemblyLocator
{
    /// <summary>
    /// Returns the already loaded assembly with the given full name, or null.
    /// </summary>
    internal static Assembly FindLoaded(string name)
    {
        return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name);
    }
}

static partial class AssemblyResolver
{
    private sealed partial class AssemblyEntry
    {
        /// <summary>
        /// Returns the mapped assembly, loading it on first use.
        /// </summary>
        internal Assembly GetAssembly()
        {
            if (this.assembly == null)
                this.assembly = LoadAssembly(this.name);

            return this.assembly;
        }
    }
}
