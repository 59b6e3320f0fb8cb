/*
 * Describes a database type: its ID, name and description, CE support, class names per role, and
 * the connector interfaces it offers as flags.
 */
using System;

namespace TF6420DBSrv.DBTypeDefinition
{
    /// <summary>
    /// Values combine by OR, e.g. IDBConnector | IDBConnectorAsync is 0x5.
    /// </summary>
    [Flags]
    public enum DBType_Interface : uint
    {
        Undefined = 0,
		IDBConnector = 0x1,
		IDBConnectorNoSQL = 0x2,
		IDBConnectorAsync = 0x4,
		ITcDBSrvConnector = 0x10000000,
		ITcDBSrvConnectorAsync = 0x20000000,
	}

    public interface IDBType
    {
        int DBTypeID { get; }
        string Name { get; }
        string Description { get; }
        bool CESupported { get; }
        ClassDictionary ClassNames { get; }
        DBType_Interface InterfaceType { get; }
	}
}
