using System;
using System.Linq;
using Microsoft.Extensions.Logging;


namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    /// <summary>
    /// Registration helpers; each overload builds a configuration and adds one
    /// DatabaseLoggerProvider.
    /// </summary>
    public static class DatabaseLoggerExtensions
    {
        //Add database logger with loglevel parameter from config
        public static ILoggerFactory AddDatabaseLogger(this ILoggerFactory loggerFactory, DatabaseLoggerConfiguration config)
        {
            loggerFactory.AddProvider(new DatabaseLoggerProvider(config));
            return loggerFactory;
        }

        //Add Db-logger with default constructor
        public static ILoggerFactory AddDatabaseLogger(this ILoggerFactory loggerFactory)
        {
            return loggerFactory.AddDatabaseLogger(new DatabaseLoggerConfiguration());
        }

        //Add database logger configured by the given action
        public static ILoggerFactory AddDatabaseLogger(this ILoggerFactory loggerFactory, Action<DatabaseLoggerConfiguration> configure)
        {
            DatabaseLoggerConfiguration newConf = new DatabaseLoggerConfiguration();
            configure(newConf);

            return loggerFactory.AddDatabaseLogger(newConf);
        }




        /// <summary>
        ///  Adding DB logger to logging builder
        /// </summary>
        public static ILoggingBuilder AddDatabaseLogger(this ILoggingBuilder loggerBuilder, DatabaseLoggerConfiguration config)
        {
            loggerBuilder.AddProvider(new DatabaseLoggerProvider(config));
            return loggerBuilder;
        }


        //Add Db-logger with default constructor
        public static ILoggingBuilder AddDatabaseLogger(this ILoggingBuilder loggerBuilder)
        {
            return loggerBuilder.AddDatabaseLogger(new DatabaseLoggerConfiguration());
        }

        //Add database logger configured by the given action
        public static ILoggingBuilder AddDatabaseLogger(this ILoggingBuilder loggerBuilder, Action<DatabaseLoggerConfiguration> configure)
        {
            DatabaseLoggerConfiguration newConf = new DatabaseLoggerConfiguration();
            configure(newConf);

            return loggerBuilder.AddDatabaseLogger(newConf);
        }



    }
}
