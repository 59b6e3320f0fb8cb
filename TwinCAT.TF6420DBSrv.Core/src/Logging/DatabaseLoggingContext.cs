using Microsoft.EntityFrameworkCore;

namespace TwinCAT.TF6420DBSrv.Core.Logging
{
    /// <summary>
    /// Entity Framework context for the log file; each instance targets the connection string it
    /// was given.
    /// </summary>
    public class DatabaseLoggingContext : DbContext
    {
        private readonly string _connectionString;

        public DatabaseLoggingContext(string connectionString) 
        {
            _connectionString = connectionString;
            // Creating the database in the constructor creates the log table before any entry is
            // added; there are no migrations.
            Database.EnsureCreated();
        }

        public DbSet<DatabaseLogEntry> LogEntries { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {

            // Keeps options supplied elsewhere and falls back to SQLite with the stored connection
            // string.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlite(_connectionString);
            }
        }
    }
}
