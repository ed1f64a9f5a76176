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
                // Deploys the demo database that ships in the installation's Libs folder.
                File.Copy(_pathManager.GetInstalledDemoSQLiteDatabasePath(), _demoDbPath);
            }

            return _demoDbPath;
        }

        /// <summary>
        /// Resets the demo database by deleting it and deploying the shipped one again.
        /// </summary>
        public void ResetDemoDatabase()
        {
            // A failed delete or deploy is passed on to the caller, so a reset never looks done
            // while the old file remains. Pooled connections would still hold the deleted file.
            SqliteConnection.ClearAllPools();
            if (File.Exists(_demoDbPath))
            {
                try
                {
                    File.Delete(_demoDbPath);
                }
                catch (Exception)
                {
                    if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
                    throw;
                }
            }

            try
            {
                EnsureDemoDatabaseExists();
            }
            catch (Exception)
            {
                if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
                throw;
            }
        }
    }
}
