using System.Collections.Generic;

namespace SQLBackupMaster.Data {
	public class BackupSource {

		public BackupSource () {
			this.UserName = string.Empty;
			this.Password = string.Empty;
			this.BackupDatabaseNames = new List<string>();
			this.ExcludedDbPatterns = new List<string>();
			// Windows authentication is the default, so UserName and Password start empty and are
			// not used until it is turned off.
			this.UseWindowsAuth = true;
			this.EncryptionConnection = false;
			this.TrustServerCertificate = false;
		}

		/// <summary>
		/// backupAllNonSystemDBs selects the text variant; BackupDatabaseNames is only counted, its
		/// entries are not read.
		/// </summary>
		public string GetSummary (bool backupAllNonSystemDBs, bool includeServerInstance = true) {
			string summary;
			if (backupAllNonSystemDBs) {
				// An empty list together with the all-databases flag means every database, not
				// none.
				if (this.BackupDatabaseNames.Count == 0) {
					summary = Texts.BackupSourceAllDatabases;
				}
				else {
					summary = string.Format(Texts.BackupSourceXDatabasesAuto, this.BackupDatabaseNames.Count);
				}
			}
			else {
				summary = string.Format(Texts.BackupSourceXDatabases, this.BackupDatabaseNames.Count);
			}

			if (includeServerInstance) {
				// A null or empty instance gives the "to unspecified" wording instead of naming a
				// server.
				summary += string.IsNullOrEmpty(this.ServerInstance) ? " to " + GlobalStrings.Unspecified : " on " + this.ServerInstance + Texts.BackupSourceSQLServer;
			}

			return summary;
		}

        #region Getter + Setter

        /// <summary>
        /// Server Instance listed in the Microsoft SQL Server Management Studio login dialog
        /// </summary>
        public string ServerInstance { get; set; }

        /// <summary>
        ///  If windows authentication is used. If set to false we log in with UserName Password.
        /// </summary>
        public bool UseWindowsAuth { get; set; }

		/// <summary>
		/// Encrypt connection with SQL Server.
		/// </summary>
		public bool EncryptionConnection { get; set; }

		/// <summary>
		/// Specifies whether the client should trust the server certificate.
		/// </summary>
		public bool TrustServerCertificate { get; set; }

		/// <summary>
		/// The username used to connect to Microsoft SQL Server. Only relevant if UseWindowsAuth is false.
		/// </summary>
		public string UserName { get; set; }

        /// <summary>
        /// The password used to connect to Microsoft SQL Server. Only relevant if UseWindowsAuth is false.
        /// </summary>
        public string Password { get; set; }


        /// <summary>
        /// All databases to back up.
        /// </summary>
        public List<string> BackupDatabaseNames { get; set; }

        /// <summary>
        /// All database name patterns. Databases matching even a single pattern will be excluded from any full/diff/log backup.
        /// </summary>
        public List<string> ExcludedDbPatterns { get; set; }

        #endregion Getter + Setter

    }
}
