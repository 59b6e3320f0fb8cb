/*
 * Defines the numeric error codes that ThrowDBTypeException puts into each DBTypeException of this
 * connector. Each code is cast to int, so the member's value is exactly the number the caller
 * receives.
 */
using System;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.MongoDB
{
    public partial class DBType_MongoDB : IDBType, IDBConnectorNoSQL
    {
        private enum E_MongodbErrorType
        {
            InternalMongoDBException = 1,
            ServerException = 2,
            TimeoutException = 8,
            FormatException = 9,
            RunCommandException = 11,
            ConnectionException = 14,
            AuthenticationException = 15,

            WriteException = 16,

            ReadException = 17,

            NotSupported = 20,

            NamespaceExistException = 48,

            InternalTcDbSrv = 141,

            Unknown = 142, // Custom Interface Exceptions
        }    
    }

}
