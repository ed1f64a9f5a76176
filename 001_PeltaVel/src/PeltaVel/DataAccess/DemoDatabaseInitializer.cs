using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace PeltaVel.DataAccess
{
    public class DemoDatabaseInitializer
    {
        private readonly string _demoDbPath;
        private readonly PathManager _pathManager = new PathManager();

        public DemoDatabaseInitializer()
        {
            _demoDbPath = _pathManager.GetDemoSQLiteDatabasePath();
        }

        /// <summary>
        /// Ensures the demo SQLite database file exists and returns its path.
        /// </summary>
        public string EnsureDemoDatabaseExists()
        {
            // Creates the folder first, because SQLite can create a missing file but not a missing
            // directory.
            string demoFolder = _pathManager.GetDemoSQLiteFolder();

            if (!Directory.Exists(demoFolder))
            {
                Directory.CreateDirectory(demoFolder);
            }

            if (!File.Exists(_demoDbPath))
            {
                // Opening the connection is enough to create an empty database file. No tables are
                // created here.
                using (var connection = new SqliteConnection($"Data Source={_demoDbPath};"))
                {
                    connection.Open();
                }
            }

            return _demoDbPath;
        }

        /// <summary>
        /// Resets the demo database by deleting and recreating it.
        /// </summary>
        public void ResetDemoDatabase()
        {
            // A failed delete is swallowed, so the old file may remain and the reopen below then
            // simply keeps it.
            if (File.Exists(_demoDbPath))
            {
                try
                {
                    File.Delete(_demoDbPath);
                }
                catch (Exception)
                {
                    if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
                }
            }

            // Open just to ensure DB exists
            try
            {
                using (var connection = new SqliteConnection($"Data Source={_demoDbPath};"))
                {
                    connection.Open();
                }
            }
            catch (Exception)
            {
                if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
            }
        }
    }
}
