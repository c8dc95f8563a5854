using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SQLMigrate.Tests
{
    /// <summary>
    /// Program and MainForm with stubs/, the state file, registry and stand-ins in a temporary folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private static readonly string _Root = Path.Combine(Path.GetTempPath(), "sqlmigrate-tests-" + Guid.NewGuid());

        static ProgramTests()
        {
            // Program's static fields read these when it is first used.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_Root, "data"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_Root, "registry"));
            Environment.SetEnvironmentVariable("SQLSERVER_STUB_DIR", Path.Combine(_Root, "stub"));
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public void Dispose()
        {
            if (Directory.Exists(_Root))
                Directory.Delete(_Root, true);
        }

        [Fact]
        public void PasswordIsStoredEncryptedAndComesBack()
        {
            string stored = Program.EncryptPassword("s3cret!");
            Assert.NotEqual("s3cret!", stored);
            Assert.Equal("s3cret!", Program.DecryptPassword(stored));
            Assert.Equal("pässwörd", Program.DecryptPassword(Program.EncryptPassword("pässwörd")));
        }

        [Fact]
        public void SavedStateIsLoadedBackAsResumable()
        {
            Program.State.InstanceName = "SALES";
            Program.State.Databases.Clear();
            Program.State.Databases.Add(new DatabaseInfo { Name = "Orders", Files = { "/data/Orders.mdf" }, State = DBMigrationState.Copied });
            Program.SaveState();

            Program.LoadState();

            Assert.True(Program.Resumed);
            Assert.Equal("SALES", Program.State.InstanceName);
            DatabaseInfo dbinfo = Assert.Single(Program.State.Databases);
            Assert.Equal("Orders", dbinfo.Name);
            Assert.Equal(new[] { "/data/Orders.mdf" }, dbinfo.Files);
            Assert.Equal(DBMigrationState.Copied, dbinfo.State);
        }

        [Fact]
        public void StateWithoutDatabasesIsNotResumedAndDeleted()
        {
            Program.State.InstanceName = "SALES";
            Program.State.Databases.Clear();
            Program.SaveState();

            Program.LoadState();

            Assert.False(Program.Resumed);
            Assert.False(File.Exists(Program.StateFile));
        }

        [Fact]
        public void MigrationAttachesEveryDatabaseOnTheNewInstanceFromCopies()
        {
            SeedInstance();
            StartMigration("secret");

            new MainForm().Migrate();

            string data = Path.Combine(_Root, "stub", "x64", "SALES", "DATA/");
            Assert.Equal("Orders|@Orders.mdf\nOrders|@Orders_log.ldf\nStock|@Stock.mdf\nStock|@Stock_log.ldf\n".Replace("@", data), ListFiles());
            Assert.False(File.Exists(Program.StateFile));
        }

        [Fact]
        public void WrongPasswordFailsAtTheFirstStepWithNothingDetached()
        {
            SeedInstance();
            StartMigration("wrong");

            Exception ex = Assert.Throws<InvalidOperationException>(() => new MainForm().Migrate());

            Assert.Contains("Login failed for user 'sa'", ex.Message);
            Assert.Empty(Program.State.Databases);
            Assert.Contains("x86/SALES/DATA/Stock_log.ldf", ListFiles());
        }

        private static void StartMigration(string password)
        {
            Program.State.InstanceName = "SALES";
            Program.State.Password = Program.EncryptPassword(password);
            Program.State.Databases.Clear();
        }

        /// <summary>
        /// Installs a 32-bit instance SALES with the databases Orders and Stock.
        /// </summary>
        private static void SeedInstance()
        {
            Tool("setup", "/Q /ACTION=Install /X86 /INSTANCENAME=SALES /SAPWD=secret");
            string data = Path.Combine(_Root, "stub", "x86", "SALES", "DATA");
            foreach (string db in new[] { "Orders", "Stock" })
            {
                File.WriteAllText(Path.Combine(data, db + ".mdf"), db);
                File.WriteAllText(Path.Combine(data, db + "_log.ldf"), db);
                Tool("sqlcmd", "-S \".\\SALES\" -U sa -P secret -v db=" + db + " -v d=\"" + data + "\" " +
                    "-Q \"EXEC sp_attach_db @dbname = N'$(db)', @filename1 = N'$(d)/$(db).mdf', @filename2 = N'$(d)/$(db)_log.ldf'\"");
            }
        }

        private static string ListFiles()
        {
            return Tool("sqlcmd", "-S \".\\SALES\" -U sa -P secret -s \"|\" -Q \"SELECT DB_NAME(database_id), physical_name FROM sys.master_files WHERE database_id > 4\"");
        }

        private static string Tool(string tool, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
