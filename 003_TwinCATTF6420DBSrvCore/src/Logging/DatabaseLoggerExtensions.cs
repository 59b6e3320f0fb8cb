/*
 * Extension methods that register the database logger on either an `ILoggerFactory` or an
 * `ILoggingBuilder`. Each target has three overloads: one takes an explicit configuration, one
 * uses the defaults, and one lets a callback edit a default configuration. The last two forward to
 * the explicit overload, which adds a new `DatabaseLoggerProvider` and returns the same instance
 * for chaining.
 */
using System;
using Microsoft.Extensions.Logging;

namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    public static class DatabaseLoggerExtensions
    {
        public static ILoggerFactory AddDatabaseLogger(this ILoggerFactory loggerFactory,
            DatabaseLoggerConfiguration config)
        {
            loggerFactory.AddProvider(new DatabaseLoggerProvider(config));
            return loggerFactory;
        }

        public static ILoggerFactory AddDatabaseLogger(this ILoggerFactory loggerFactory)
        {
            DatabaseLoggerConfiguration config = new DatabaseLoggerConfiguration();
            return AddDatabaseLogger(loggerFactory, config);
        }

        public static ILoggerFactory AddDatabaseLogger(this ILoggerFactory loggerFactory, Action<DatabaseLoggerConfiguration> configure)
        {
            DatabaseLoggerConfiguration config = new DatabaseLoggerConfiguration();
            // The callback runs after the constructor has set the defaults, so it can override
            // `dbPath` or `LogLevel`.
            configure(config);
            return AddDatabaseLogger(loggerFactory, config);
        }

        public static ILoggingBuilder AddDatabaseLogger(this ILoggingBuilder loggerBuilder,
            DatabaseLoggerConfiguration config)
        {
            loggerBuilder.AddProvider(new DatabaseLoggerProvider(config));
            return loggerBuilder;
        }

        public static ILoggingBuilder AddDatabaseLogger(this ILoggingBuilder loggerBuilder)
        {
            DatabaseLoggerConfiguration config = new DatabaseLoggerConfiguration();
            return AddDatabaseLogger(loggerBuilder, config);
        }

        public static ILoggingBuilder AddDatabaseLogger(this ILoggingBuilder loggerBuilder, Action<DatabaseLoggerConfiguration> configure)
        {
            DatabaseLoggerConfiguration config = new DatabaseLoggerConfiguration();
            // Same flow as the factory overload: defaults first, then the caller's changes.
            configure(config);
            return AddDatabaseLogger(loggerBuilder, config);
        }
    }
}
