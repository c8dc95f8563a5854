/*
 * Runs a Windows Forms utility that moves SQL Server databases from a 32-bit instance to a 64-bit
 * one, keeping progress in an XML state file so an interrupted run can resume. At startup Main
 * reads the installed instance names from both registry views, loads any saved state and checks it
 * against those names. It then either keeps the resumed state or starts fresh with a chosen 32-bit
 * instance, and opens MainForm. LoadState, SaveState and RemoveState share the Resumed flag and
 * the _State object. RemoveState also clears Resumed, which sends Main down its start-over path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Reflection;

namespace SQLMigrate
{
    static class Program
    {
        /// <summary>
        /// Its ASCII bytes are the key passed to MD5Crypt by both EncryptPassword and
        /// DecryptPassword, so changing it leaves passwords saved under the old key undecryptable.
        /// </summary>
        private const string ACCTIVATE_KEY = "PLACEHOLDER_ENCRYPTION_KEY";
        
        internal static readonly string AppCaption = "SQL Server 32-bit to 64-bit Migration";
        /// <summary>
        /// Per-user path under local application data; SaveState creates the folder when it is
        /// missing.
        /// </summary>
        internal static readonly string StateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvobex\\sqlmigrationsettings.xml");
        
        /// <summary>
        /// Both lists are read once when Program is initialized and are not refreshed, so an
        /// install or uninstall during the run is not seen.
        /// </summary>
        private static readonly List<string> _InstanceList32 = GetInstanceList(RegistryView.Registry32);
        private static readonly List<string> _InstanceList64 = GetInstanceList(RegistryView.Registry64);
        /// <summary>
        /// Replaced by LoadState with the deserialized state, or by Main with a fresh one when not
        /// resuming.
        /// </summary>
        private static ProgramState _State = new ProgramState();

        public static List<string> InstanceList32 { get { return _InstanceList32; } }
        public static List<string> InstanceList64 { get { return _InstanceList64; } }
        public static ProgramState State { get { return _State; } }

        public static bool Resumed { get; set; }

        /// <summary>
        /// Determines whether the migration may proceed.
        /// </summary>
        /// <returns>True if the program can continue, based on the contents of the previously saved state file. 
        /// False if the program should exit immediately.</returns>
        private static bool ValidateState()
        {
            // First() needs a non-empty list; Main only calls this when Resumed, which LoadState
            // sets only when Databases.Count > 0. Only the first database decides whether the
            // 64-bit install happened.
            if (_State.Databases.First().State == DBMigrationState.Installed && !_InstanceList64.Contains(_State.InstanceName))
            {
                MessageBox.Show("The migration utility installed a 64-bit version of SQL Server with instance name " + _State.InstanceName +
                    ", but that instance is no longer installed. The migration utility will attempt to install it again.", AppCaption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

                // Resetting every database to Uninstalled keeps the state and Resumed unchanged,
                // so the run continues and performs the install again.
                foreach (DatabaseInfo dbinfo in _State.Databases)
                    dbinfo.State = DBMigrationState.Uninstalled;
            }
            else if (_State.Databases.Any(x => x.State == DBMigrationState.None) && !_InstanceList32.Contains(_State.InstanceName))
            {
                if (MessageBox.Show("The migration utility was started on SQL Server instance " + _State.InstanceName +
                    ", but that instance is no longer installed.\n\nClick Cancel to exit, or click OK to start over from scratch.",
                    AppCaption, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                    return false;

                // RemoveState sets Resumed to false, so Main then replaces _State and picks an
                // instance as on a first run.
                RemoveState();
            }
            else if (_State.Databases.Any(x => x.State == DBMigrationState.Copied) && !_InstanceList64.Contains(_State.InstanceName))
            {
                if (MessageBox.Show("The migration utility was started on SQL Server instance " + _State.InstanceName +
                    ", and some databases need to be attached to the new instance. However, that instance is no longer installed.\n\nClick Cancel to exit, or click OK to start over from scratch.",
                    AppCaption, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                    return false;

                RemoveState();
            }
            return true;
        }

        /// <summary>
        /// Returns an empty list when the SQL Server key is missing or InstalledInstances is not a
        /// multi-string value, because the null-conditional and the as-cast both yield null there.
        /// </summary>
        private static List<string> GetInstanceList(RegistryView view)
        {
            List<string> result = new List<string>();
            using (RegistryKey hlm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey sql = hlm.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
            {
                string[] instanceList = sql?.GetValue("InstalledInstances") as string[];
                if (instanceList != null)
                {
                    // Blank or whitespace entries are dropped so they cannot be picked as an
                    // instance name.
                    result.AddRange(instanceList.Where(x => !String.IsNullOrWhiteSpace(x)));
                }
            }
            return result;
        }

        internal static void LoadState()
        {
            // Reset first so a missing, unreadable or incomplete file all leave the program in the
            // non-resumed state.
            Resumed = false;

            if (!File.Exists(StateFile))
                return;

            try
            {
                using (FileStream fs = new FileStream(StateFile, FileMode.Open, FileAccess.Read))
                {
                    XmlSerializer xml = new XmlSerializer(typeof(ProgramState));
                    ProgramState state = (ProgramState)xml.Deserialize(fs);
                    if (state != null)
                    {
                        _State = state;
                        // A state only counts as resumable with an instance name and at least one
                        // database; an empty list would also make ValidateState's First() throw.
                        Resumed = (state.InstanceName != null) && (state.Databases.Count > 0);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or deserialize failure is reported, and because Resumed stays false the
                // file is deleted below.
                MessageBox.Show("Error restoring migration state: " + ex.Message);
            }

            // State is not resumable, delete state file
            if (!Resumed)
                RemoveState();
        }

        internal static void SaveState()
        {
            string directory = Path.GetDirectoryName(StateFile);
            if (directory != null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // FileMode.Create overwrites any earlier file. Errors are not caught here and reach
            // the caller.
            using (FileStream fs = new FileStream(StateFile, FileMode.Create))
            {
                XmlSerializer xml = new XmlSerializer(typeof(ProgramState));
                xml.Serialize(fs, _State);
            }
        }

        internal static void RemoveState()
        {
            if (File.Exists(StateFile))
                File.Delete(StateFile);
            // Cleared even when no file existed, so callers can rely on Resumed being false
            // afterwards.
            Resumed = false;
        }

        [STAThread]            
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Checked before any state is loaded or shown, so a 32-bit Windows exits without
            // touching the state file.
            if (!Environment.Is64BitOperatingSystem)
            {
                MessageBox.Show("This utility requires a 64-bit version of Windows.", AppCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            LoadState();
            // When ValidateState returns false the user chose Cancel, and the saved state is left
            // on disk for a later run.
            if (Resumed && !ValidateState())
                return;

            if (!Resumed)
            {
                // Starting over drops the databases and password of a state given up on.
                _State = new ProgramState();
                if (_InstanceList32.Count == 0)
                {
                    MessageBox.Show("There are no 32-bit instances of SQL Server installed on this computer.", AppCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Initialize selected instance name from current listing
                // If an instance exists with the expected name ACCTIVATE, use that
                // Otherwise choose the first instance we find
                if (_InstanceList32.Contains("ACCTIVATE", StringComparer.InvariantCultureIgnoreCase))
                    State.InstanceName = "ACCTIVATE";
                else
                    State.InstanceName = _InstanceList32[0];
            }

            Application.Run(new MainForm());
        }

        /// <summary>
        /// Decrypts the application password.
        /// </summary>
        /// <param name="EncryptedPassword">Encrypted password</param>
        /// <returns>Decrypted password</returns>
        public static string DecryptPassword(string EncryptedPassword)
        {
            // Must use the same key bytes as EncryptPassword for the round trip to return the
            // original text.
            return MD5Crypt.Decrypt(Encoding.ASCII.GetBytes(ACCTIVATE_KEY), EncryptedPassword);
        }

        /// <summary>
        /// Encrypts the application password.
        /// </summary>
        /// <param name="Password">Plain-text password</param>
        /// <returns>Encrypted password</returns>
        public static string EncryptPassword(string Password)
        {
            // The password is encoded as UTF-8, while the key is encoded as ASCII.
            return MD5Crypt.Encrypt(Encoding.ASCII.GetBytes(ACCTIVATE_KEY), Encoding.UTF8.GetBytes(Password));
        }
    }
}

namespace SQLMigrate.Properties
{
    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // Created on first use and cached. Two threads arriving together may each build
                // one, and the last assignment wins.
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SQLMigrate.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                // Null until a caller sets it.
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
    }
}
