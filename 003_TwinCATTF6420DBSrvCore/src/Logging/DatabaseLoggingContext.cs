/*
 * Entity Framework Core context for the SQLite log database; it exposes the log entries as a
 * table.
 */
using Microsoft.EntityFrameworkCore;

///-------------------------------------------------------------------------------------------------
/// @file	Logging/DatabaseLogging.cs
///-------------------------------------------------------------------------------------------------
namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    public class DatabaseLoggingContext : DbContext
    {
        private readonly string _connectionString;
        public DbSet<DatabaseLogEntry> LogEntries { get; set; }

        public DatabaseLoggingContext(string connectionString)
        {
            _connectionString = connectionString;

            // Migrations are applied every time a context is built; `DatabaseLogger` builds one
            // per entry.
            this.Database.Migrate();
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The stored connection string is used only when no options were already supplied.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlite(_connectionString);
            }
        }
    }
}
