/*
 * Hands out one shared database logger, built lazily from the configuration given at construction,
 * and disposes that logger along with the provider.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;




namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    public class DatabaseLoggerProvider : ILoggerProvider
    {
        private readonly DatabaseLoggerConfiguration _config;
        private DatabaseLogger _logger;

        public DatabaseLoggerProvider(DatabaseLoggerConfiguration config) 
        {

            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Null until CreateLogger has been called once.
        /// </summary>
        public ILogger Logger => _logger;

        public ILogger CreateLogger(string categoryName)
        {
            // The category name is ignored: the first call creates the logger, and every later
            // call returns that same instance, so all categories share one logger and
            // configuration.
            if (_logger == null)
            {
                _logger = new DatabaseLogger(_config);
                
                
            }
            return _logger;
        }

        public void Dispose()
        {
            _logger?.Dispose();
        }


    }
}
