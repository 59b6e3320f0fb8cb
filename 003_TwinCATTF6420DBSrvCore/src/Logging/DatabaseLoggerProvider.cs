/*
 * Logger provider that hands every category the same `DatabaseLogger`, created on first request
 * from the shared configuration.
 */
using Microsoft.Extensions.Logging;
using System;

namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    public class DatabaseLoggerProvider : ILoggerProvider
    {
        private readonly DatabaseLoggerConfiguration _config;
        private DatabaseLogger _logger;

        public DatabaseLoggerProvider(DatabaseLoggerConfiguration config)
        {
            // A null configuration is rejected here instead of failing later in `IsEnabled`.
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public ILogger Logger => _logger;
        public ILogger CreateLogger(string categoryName)
        {
            if (_logger == null)
            {
                // The category name is ignored, so all categories share one logger and one
                // threshold.
                _logger = new DatabaseLogger(_config);
            }

            return _logger;
        }

        public void Dispose()
        {
            // Does nothing when `CreateLogger` was never called.
            _logger?.Dispose();
        }
    }
}
