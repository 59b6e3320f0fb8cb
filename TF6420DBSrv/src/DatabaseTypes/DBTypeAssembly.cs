using System;
using System.Linq;
using TF6420DBSrv.DBTypeDefinition;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TF6420DBSrv.DatabaseTypes;

/// <summary>
/// Pairs a loaded plug-in assembly with its database type description and creates instances of the
/// classes that description names.
/// </summary>
public class DBTypeAssembly
{
    public DBTypeAssembly(Assembly dll, IDBType dbType)
    {
        DLL = dll;
        DBType = dbType;
    }

    public Assembly DLL { get; private set; }

    /// <summary>
    /// Cached type list of the plug-in assembly, filled on first access and reused by every factory
    /// method.
    /// </summary>
    private Type[]? _DLLTypes;
    private Type[] DLLTypes
    {
        get
        {
            if (_DLLTypes == null)
            {
                // GetTypes can throw if a type of the plug-in cannot be loaded; the cache then
                // stays null and the next access tries again.
                _DLLTypes = DLL.GetTypes(); 
            }
            return _DLLTypes;
        }
    }
    public IDBType DBType { get; private set; }

    /// <summary>
    /// Erstellung des ITcDBSrvConnector
    /// </summary>
    public ITcDBSrvConnector? CreateTcDBSrvConnector()
    {
        // Without a configured connector class name the lookup is skipped and null is returned.
        if (this.DBType.ClassNames.Contains(ClassType.Connector))
        {
            foreach (var item in DLLTypes)
            {
                // A type must both implement the interface and match the configured class name by
                // its simple name, without namespace; the first match wins.
                if (typeof(ITcDBSrvConnector).IsAssignableFrom(item) && item.Name == this.DBType.ClassNames.GetClassName(ClassType.Connector))
                {
                    // Use Activator.CreateInstance to create an instance of the specified type
                    return (ITcDBSrvConnector)Activator.CreateInstance(item);
                }
            }
        }
        // Null means either no class name is configured or no matching type exists in the
        // assembly.
        return null;
    }
    /// <summary>
    /// Erstellt die Instanz des ConnectionStringBuilders aus der Dll
    /// </summary>
    public IConnectionStringBuilder? CreateConnectionStringBuilder()
    {
        if (this.DBType.ClassNames.Contains(ClassType.ConnectionStringBuilder))
        {
            foreach (var item in DLLTypes )
            {
                if (typeof(IConnectionStringBuilder).IsAssignableFrom(item) && item.Name == this.DBType.ClassNames.GetClassName(ClassType.ConnectionStringBuilder))
                {
                    // Use Activator.CreateInstance to create an instance of the specified type
                    return (IConnectionStringBuilder)Activator.CreateInstance(item);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Erstellt die Instanz des CommandBuilders aus der Dll
    /// </summary>
    public ICommandBuilder? CreateCommandBuilder()
    {
        if (this.DBType.ClassNames.Contains(ClassType.CommandBuilder))
        {
            foreach (var item in DLLTypes)
            {
                if (typeof(ICommandBuilder).IsAssignableFrom(item) && item.Name == this.DBType.ClassNames.GetClassName(ClassType.CommandBuilder))
                {
                    // Use Activator.CreateInstance to create an instance of the specified type
                    return (ICommandBuilder)Activator.CreateInstance(item);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Erstellt die Instanz des ITcDBSrvConnectorAsync aus der Dll
    /// </summary>
    public ITcDBSrvConnectorAsync? CreateAsyncTcDBSrvConnector()
    {
        if (this.DBType.ClassNames.Contains(ClassType.ConnectorAsync))
        {
            foreach (var item in DLLTypes)
            {
                if (typeof(ITcDBSrvConnectorAsync).IsAssignableFrom(item) && item.Name == this.DBType.ClassNames.GetClassName(ClassType.ConnectorAsync))
                {
                    // Use Activator.CreateInstance to create an instance of the specified type
                    return (ITcDBSrvConnectorAsync)Activator.CreateInstance(item);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Erstellung einer Klasseninstanz aus der Dll
    /// </summary>
    /// <returns>Objektreferenz der Instanzierung</returns>
    public object? CreateClassInstance(string className)
    {
        // Matches by simple name only, so if two namespaces hold equally named types the first one
        // found is created.
        foreach (var item in DLLTypes)
        {
            if (item.Name == className)
            {
                // Use Activator.CreateInstance to create an instance of the specified type
                return Activator.CreateInstance(item);
            }
        }
        return null;
    }

    /// <summary>
    /// Erstellt eine Instanz einer Typisierten Klasse aus der Dll
    /// </summary>
    public T? CreateClassInstance<T>(string className)
    {
        foreach (var item in DLLTypes)
        {
            if (item.Name == className)
            {
                // The cast throws if the found type is not a T; a type without a public
                // parameterless constructor makes CreateInstance throw.
                return (T?)Activator.CreateInstance(item);
            }
        }
        // Default is null for reference types, but for a value type T it is a zero value, not "not
        // found".
        return default(T);
    }

    /// <summary>
    /// Erstellt eine Instanz einer Typisierten Klasse, welche ein bestimmtes Interface abbildet
    /// </summary>
    public T? GetByInterface<T>()
    {
        foreach (var item in DLLTypes)
        {
            // Returns the first implementing type found, so several implementations make the
            // result depend on type order; an abstract type or interface here makes CreateInstance
            // throw.
            if (typeof(T).IsAssignableFrom(item))
            {
                return (T?)Activator.CreateInstance(item);
            }
        }
        return default(T);
    }
}
