using System.Collections.Generic;

namespace SQLMigrate
{
    /// <summary>
    /// The migration's progress, saved by Program.SaveState as the state file.
    /// </summary>
    public class ProgramState
    {
        public string InstanceName { get; set; }

        /// <summary>
        /// The sa password, only as Program.EncryptPassword returns it.
        /// </summary>
        public string Password { get; set; }

        public List<DatabaseInfo> Databases { get; set; } = new List<DatabaseInfo>();
    }

    /// <summary>
    /// One user database and how far it has been moved.
    /// </summary>
    public class DatabaseInfo
    {
        public string Name { get; set; }

        /// <summary>
        /// The database's data and log file paths.
        /// </summary>
        public List<string> Files { get; set; } = new List<string>();

        public DBMigrationState State { get; set; }
    }

    /// <summary>
    /// One database's progress, in the order of the migration's steps.
    /// </summary>
    public enum DBMigrationState
    {
        None,
        Detached,
        Uninstalled,
        Installed,
        Copied,
        Attached
    }
}
