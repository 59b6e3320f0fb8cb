/*
 * Loads a database type extension into its own assembly load context. Its managed and native
 * dependencies are resolved from the dependency file of the component at the given path.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace TF6420DBSrv.Core.Server
{
    public class DBTypeExtensionLoadContext : AssemblyLoadContext
    {
        private AssemblyDependencyResolver resolver;
        public DBTypeExtensionLoadContext(string DBTypeExtensionPath, bool isCollectible = false) : base(isCollectible)
        {
            resolver = new AssemblyDependencyResolver(DBTypeExtensionPath);
        }
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            var assemblyPath = resolver.ResolveAssemblyToPath(assemblyName);
            if (assemblyPath != null)
            {
                return LoadFromAssemblyPath(assemblyPath);
            }
            // Returning null lets the default context resolve the assembly instead, for example
            // for shared framework assemblies.
            return null;
        }

        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            var libraryPath = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            if (libraryPath != null)
            {
                return LoadUnmanagedDllFromPath(libraryPath);
            }
            // Zero falls back to the runtime's default native library search.
            return IntPtr.Zero;
        }
    }
}
