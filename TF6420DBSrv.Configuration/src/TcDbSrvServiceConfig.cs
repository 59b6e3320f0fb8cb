namespace TF6420DBSrv.Configuration
{
    /// <summary>
    /// Application Settings of TwinCAT 3 Database Server Service
    /// </summary>
    public class TcDbSrvServiceConfig
    {
        /// <summary>
        /// Service name of TwinCAT 3 Database Server
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Number of attempts to connect with local TwinCAT Router
        /// </summary>
        public int TcRouterConnectAttempts { get; set; }
        /// <summary>
        /// Time in ms of individual intervals between attempts to connect with local TwinCAT Router
        /// </summary>
        public int TcRouterConnectIntervall { get; set; }
        /// <summary>
        /// Interval (in ms) how often service checks the status of local TwinCAT Router.
        /// </summary>
        public int TcRouterHeartbeatInterval { get; set; }

        /// <summary>
        /// Timeout (in s) until receiving of License is pending.
        /// </summary>
        public int LicensePendingTimeoutInSek { get; set; }
    }
}
