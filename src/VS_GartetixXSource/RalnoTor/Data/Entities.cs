/*
 * An EF Core context over one SQLite connection that it opens itself, registers a getdate function
 * on, and hands to the provider in OnConfiguring. The schema is created from the six entity sets
 * on first use. CurrentState builds each context from the connection string in Coop.Instance, so
 * that string must be set first.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Gartetix.GartetixX.Data
{
    public class Entities : DbContext
    {
        #region Felder

        private readonly SqliteConnection _connection;

        #endregion

        #region Konstruktor

        public Entities(string aConnectionString)
        {
            _connection = new SqliteConnection(aConnectionString);
            _connection.Open();
            // The function is registered on this connection, so SQL calling getdate works through
            // contexts built here. It returns local time.
            _connection.CreateFunction("getdate", () => System.DateTime.Now);
            // Creates the tables when the database has none. An existing database is left as it
            // is, with no migrations applied.
            Database.EnsureCreated();
        }

        #endregion

        #region Tabellen

        public DbSet<LicenceUsage> LicenceUsages { get; set; }
        public DbSet<LicenceLog> LicenceLogs { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<WorkLog> WorkLogs { get; set; }
        public DbSet<Setting> Settings { get; set; }
        public DbSet<UserCentralRight> UserCentralRights { get; set; }

        #endregion

        #region Methoden

        protected override void OnConfiguring(DbContextOptionsBuilder aOptionsBuilder)
        {
            aOptionsBuilder.UseSqlite(_connection);
        }

        /// <summary>
        /// EF Core does not dispose a connection passed to UseSqlite, so it is disposed here after
        /// base.Dispose.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            _connection.Dispose();
        }

        #endregion
    }

    public enum ApplicationMode
    {
        LiteDataBase,
        FullDataBase
    }

    public static class CurrentState
    {
        public static ApplicationMode ApplicationMode { get; set; }

        /// <summary>
        /// Each call opens a new connection. The caller must dispose the returned context, as the
        /// using blocks in these sources do.
        /// </summary>
        public static Entities GetDefaultEntities(bool aLazyLoading)
        {
            return new Entities(Coop.Coop.Instance.GartetixXDatabaseConnectionString);
        }
    }
}
