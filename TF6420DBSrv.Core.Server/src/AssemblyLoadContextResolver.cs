using System.Reflection;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// Resolves a plug-in DLL without loading it into the default context, so the plug-in and its
/// dependencies are loaded only through its own DBTypeExtensionLoadContext.
/// </summary>
public static class AssemblyLoadContextResolver
{
    /// <summary>
    /// The assembly loaded into a collectible context of its own, which is unloaded again; the
    /// caller reads its name.
    /// </summary>
    public static Assembly GetDefaultAssemblyReference(string dllPath)
    {
        var context = new DBTypeExtensionLoadContext(dllPath, true);
        try
        {
            return context.LoadFromAssemblyPath(dllPath);
        }
        finally
        {
            context.Unload();
        }
    }
}
