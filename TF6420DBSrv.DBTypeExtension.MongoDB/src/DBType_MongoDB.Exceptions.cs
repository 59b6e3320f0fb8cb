/*
 * Translates MongoDB driver exceptions into DBTypeException objects carrying an E_MongodbErrorType
 * code, the driver message and the original exception. The type-based overload tests the more
 * specific driver types first. Every branch calls the throwing overload, so the first matching
 * test ends the method and the later tests are never reached for that exception.
 */
using MongoDB.Driver;
using System;
using TF6420DBSrv.DBTypeDefinition;

namespace TF6420DBSrv.DBTypeExtension.MongoDB
{
    public partial class DBType_MongoDB : IDBType, IDBConnectorNoSQL
    {
        /// <summary>
        /// Example: a MongoCommandException with code 48 yields NamespaceExistException and one
        /// with any other code yields RunCommandException. A MongoWriteConcernException is tested
        /// before both and yields WriteException.
        /// </summary>
        private void ThrowDBTypeException(MongoException ex)
        {
            if (ex is MongoServerException)
            {
                // Server execution timeouts get the same code as a driver TimeoutException.
                if (ex is MongoExecutionTimeoutException)
                {
                    ThrowDBTypeException(E_MongodbErrorType.TimeoutException, (MongoExecutionTimeoutException)ex);
                }
                if (ex is MongoCommandException)
                {
                    if (ex is MongoWriteConcernException)
                    {
                        ThrowDBTypeException(E_MongodbErrorType.WriteException, (MongoWriteConcernException)ex);
                    }

                    // Customizing. Special Exception Name space exist.
                    if ((ex as MongoCommandException).Code == 48)
                    {
                        ThrowDBTypeException(E_MongodbErrorType.NamespaceExistException, (MongoCommandException)ex);
                    }
                    else
                    {
                        ThrowDBTypeException(E_MongodbErrorType.RunCommandException, (MongoCommandException)ex);
                    }
                }
                if (ex is MongoWriteException)
                {
                    ThrowDBTypeException(E_MongodbErrorType.WriteException, (MongoWriteException)ex);
                }

                // Any remaining server error becomes ServerException.
                ThrowDBTypeException(E_MongodbErrorType.ServerException, (MongoServerException)ex);
            }
            if (ex is MongoConnectionException)
            {
                // Authentication failures are tested inside the connection branch.
                if (ex is MongoAuthenticationException)
                {
                    ThrowDBTypeException(E_MongodbErrorType.AuthenticationException, (MongoAuthenticationException)ex);
                }

                ThrowDBTypeException(E_MongodbErrorType.ConnectionException, (MongoConnectionException)ex);
            }
            if (ex is MongoConfigurationException)
            {
                ThrowDBTypeException(E_MongodbErrorType.InternalMongoDBException, (MongoConfigurationException)ex);
            }
            // Any other driver exception becomes InternalMongoDBException.
            ThrowDBTypeException(E_MongodbErrorType.InternalMongoDBException, ex);
        }

        private void ThrowDBTypeException(E_MongodbErrorType errorType, Exception ex)
        {
            // Every mapped exception is built the same way: numeric code, source "MongoDb",
            // original message and original exception.
            throw new DBTypeException((int)errorType, "MongoDb", ex.Message, ex);
        }
    }
}
