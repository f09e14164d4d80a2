/*
 * Builds LiteDB connection strings for a database file in shared mode, which lets several
 * LiteDatabase instances open the same file; the second variant also opens it read-only.
 */
using LiteDB;

namespace Clarity.DesktopConnectorService.SelectSyncProjects
{
    class LiteDatabaseConnectionString
    {
        public static ConnectionString Create(string databaseLocation)
        {
            return new ConnectionString($"Filename={databaseLocation};Connection=shared");
        }

        public static ConnectionString CreateReadOnly(string databaseLocation)
        {
            return new ConnectionString($"Filename={databaseLocation};Connection=shared;ReadOnly=true");
        }
    }
}
