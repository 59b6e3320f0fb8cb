using System.Reflection;
using TF6420DBSrv.DatabaseTypes;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// A database type plug-in loaded from its DLL: the assembly is loaded into its own
/// DBTypeExtensionLoadContext and its IDBType class is instantiated. Where a DLL holds several
/// IDBType classes of one kind (a class and its subclasses), the most derived one is taken.
/// </summary>
public class DBTypeExtension : DBTypeAssembly
{
    public DBTypeExtension(string dllPath) : this(new DBTypeExtensionLoadContext(dllPath).LoadFromAssemblyPath(dllPath))
    {
    }

    private DBTypeExtension(Assembly dll) : base(dll, CreateDBType(dll))
    {
    }

    private static IDBType CreateDBType(Assembly dll)
    {
        Type[] types;
        try
        {
            types = dll.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            types = ex.Types.Where(t => t != null).ToArray();
        }
        List<Type> dbTypes = types.Where(t => typeof(IDBType).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
        Type dbType = dbTypes.FirstOrDefault(t => !dbTypes.Any(other => other != t && t.IsAssignableFrom(other)));
        if (dbType == null)
        {
            throw new InvalidOperationException("No database type (IDBType) in " + dll.GetName().Name);
        }
        return (IDBType)Activator.CreateInstance(dbType);
    }
}
