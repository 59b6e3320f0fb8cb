/*
 * Contract for a database connection entry: server and database names, credentials, driver and
 * provider choices, SSL and token settings, free-form connection-string parameters and a failover
 * link, all with change notification.
 */
using System.ComponentModel;

namespace TF6420DBSrv.Configuration.BaseObjects
{
    public interface IDatabase : I_DBSrvObject, INotifyPropertyChanged
    {
        string Name { get; set; }
        string ServerName { get; set; }
        string DatabaseName { get; set; }
        string TableName { get; set; }
        bool Authentication { get; set; }
        string UserID { get; set; }
        /// <summary>
        /// The contract exposes both a plain and an encrypted form of the password. It does not say
        /// how the two are kept in step.
        /// </summary>
        string Password { get; set; }
        string EncryptedPwd { get; set; }
        string Driver { get; set; }
        string Provider { get; set; }
        uint Port { get; set; }
        string Protocol { get; set; }
        string Scheme { get; set; }
        string Sequence { get; set; }
        string SystemDB { get; set; }
        string FireBird_ClientDLLPath { get; set; }
        bool OLDASCIIFormat { get; set; }
        string ASCIISeparator { get; set; }
        E_ValueType DBValueType { get; set; }
        E_DatabaseType DBType { get; set; }
        /// <summary>
        /// OdbcSubType is separate from DBType, even though DBType has its own ODBC members such as
        /// ODBC_MySQL.
        /// </summary>
        E_OdbcSubType OdbcSubType { get; set; }
        bool Temporary { get; set; }
        /// <summary>
        /// FailOverDB has only a getter here, while FailOverDBID is settable.
        /// </summary>
        bool FailOverDB { get; }
        uint FailOverDBID { get; set; }
        E_DriverType DriverType { get; set; }
        /// <summary>
        /// ParameterList has no setter, so callers change entries on the returned BindingList.
        /// </summary>
        BindingList<ConnStringParameter> ParameterList { get; }
        bool Disabled { get; set; }
        string Description { get; set; }
        E_AuthenticationMechanism AuthenticationMechanism { get; set; }
        string SslCa { get; set; }
        string SslCertFilePath { get; set; }
        string SslCertPassword { get; set; }
        string EncryptedSslCertPassword { get; set; }
        string Token { get; set; }
        string EncryptedToken { get; set; }
        string ConnectionStringType { get; set; }
        bool TrustServerCertificate { get; set; }
        bool Encrypt { get; set; }

        void Copy(IDatabase db);
    }
}
