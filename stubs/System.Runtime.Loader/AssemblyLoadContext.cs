// Stand-in for System.Runtime.Loader.AssemblyLoadContext (assembly System.Runtime.Loader 4.0.0.0), which
// Mono does not have. Microsoft.Data.SqlClient's netstandard2.0 build uses these members when a
// SqlConnection is first made. Mono has one load context for the whole AppDomain: Default is that
// context, every assembly belongs to it, and it never unloads, so Resolving and Unloading never fire
// (assemblies that can't be found are resolved through AppDomain.AssemblyResolve under Mono).
using System.Reflection;

namespace System.Runtime.Loader
{
    public class AssemblyLoadContext
    {
        protected AssemblyLoadContext()
        {
        }

        public static AssemblyLoadContext Default { get; } = new AssemblyLoadContext();

        public static AssemblyLoadContext GetLoadContext(Assembly assembly)
        {
            if (assembly == null)
                throw new ArgumentNullException(nameof(assembly));
            return Default;
        }

        public Assembly LoadFromAssemblyPath(string assemblyPath)
        {
            if (assemblyPath == null)
                throw new ArgumentNullException(nameof(assemblyPath));
            return Assembly.LoadFrom(assemblyPath);
        }

#pragma warning disable CS0067 // never raised: see the note at the top
        public event Func<AssemblyLoadContext, AssemblyName, Assembly> Resolving;

        public event Action<AssemblyLoadContext> Unloading;
#pragma warning restore CS0067
    }
}
