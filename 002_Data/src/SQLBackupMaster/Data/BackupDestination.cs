using System.Collections.Generic;

namespace SQLBackupMaster.Data
{
	/// <summary>
	/// A place backups are uploaded to; equality and hashing go by UniqueID only, so two
	/// destinations with the same ID but different UniqueIDs are distinct.
	/// </summary>
	public class BackupDestination
	{
		/// <summary>
		/// Setting names of a destination's login. The password is kept encrypted; PASSWORD_PLAIN is
		/// a legacy plain-text entry that a session moves into PASSWORD.
		/// </summary>
		public const string VSETTING_USERNAME = "Username";
		public const string VSETTING_PASSWORD = "Password";
		public const string VSETTING_PASSWORD_PLAIN = "PasswordPlain";

		private string _remoteDir;
		private string _id;
		private string _uniqueId;
		private bool _isEnabled;
		private string _configPreview;
		private Dictionary<string, object> _settings;
		private bool _isEmergencyDestination;
		private System.TimeSpan _deleteAge;
		/// <summary>
		/// By default every backup type (Full, Diff, Log) goes to a new destination.
		/// </summary>
		private List<DatabaseBackupType> _backupTypes = new List<DatabaseBackupType>() { DatabaseBackupType.Full, DatabaseBackupType.Diff, DatabaseBackupType.Log };

		public BackupDestination()
		{
			UniqueID = System.Guid.NewGuid().ToString();
			Settings = new Dictionary<string, object>();
			IsEmergencyDestination = false;
			ID = string.Empty;
			ConfigPreview = string.Empty;
			// Zero means no delete age has been set.
			_deleteAge = System.TimeSpan.Zero;
		}

		public string ID
		{
			get { return _id; }
			set { _id = value; }
		}

		public string UniqueID
		{
			get { return _uniqueId; }
			set { _uniqueId = value; }
		}

		public bool IsEnabled
		{
			get { return _isEnabled; }
			set { _isEnabled = value; }
		}

		public string ConfigPreview
		{
			get { return _configPreview; }
			set { _configPreview = value; }
		}

		public Dictionary<string, object> Settings
		{
			get { return _settings; }
			set { _settings = value; }
		}

		public bool IsEmergencyDestination
		{
			get { return _isEmergencyDestination; }
			set { _isEmergencyDestination = value; }
		}

		public System.TimeSpan DeleteAfter
		{
			get { return _deleteAge; }
			set { _deleteAge = value; }
		}

		/// <summary>
		/// Getter/setter for a list of database backup types that should be uploaded
		/// to this destination.
		/// </summary>
		public List<DatabaseBackupType> BackupTypes
		{
			get { return _backupTypes; }
			set { _backupTypes = value; }
		}

		#region Non-Persisted Fields


		/// <summary>
		/// Instead of using MachineName\InstanceName\DatabaseName as the upload folder,
		/// use this as the root folder for the backup job.
		/// </summary>
		[System.Runtime.Serialization.IgnoreDataMember]
		public string RemoteDirRoot
		{
			get
			{
				// Every destination's settings screen keeps the folder under "RemoteDir" (an S3
				// bucket is a setting of its own); a missing or null setting yields an empty string.
				return (dynamic)GetSettingOrDefault("RemoteDir", string.Empty);
			}
		}

		/// <summary>
		/// Overrides the default upload folder location. If not set, RemoteDir returns
		/// the value of RemoteDirRoot.
		/// </summary>
		[System.Runtime.Serialization.IgnoreDataMember]
		public string RemoteDir
		{
			// A null override falls back to RemoteDirRoot, but an empty string is kept as set.
			get { return _remoteDir ?? RemoteDirRoot; }
			set { _remoteDir = value; }
		}
		#endregion

		public void RegenerateUniqueID()
		{
			UniqueID = System.Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Returns defaultValue both when the key is absent and when it is stored with a null
		/// value. The result has the default's type: settings come back from storage as object, so
		/// a stored value is converted (an enum stored as its number, an int read back as long, and
		/// so on).
		/// </summary>
		public T GetSettingOrDefault<T>(string settingName, T defaultValue)
		{
			object settingValue;

			object returnVal = Settings.TryGetValue(settingName, out settingValue) ? settingValue : defaultValue;

			//ensure no nulls returned, in case the setting was stored
			//with a null value
			if (returnVal == null)
			{
				returnVal = defaultValue;
			}

			if (returnVal == null || returnVal is T)
			{
				return (T)returnVal;
			}

			if (typeof(T).IsEnum)
			{
				return (T)System.Enum.ToObject(typeof(T), returnVal);
			}

			return (T)System.Convert.ChangeType(returnVal, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Throws InvalidOperationException when the key is absent (naming the destination by
		/// ConfigPreview) and also, with no message, when it is stored as null. Callers use the
		/// value as the type they expect (string, bool, ...), so it is returned as dynamic.
		/// </summary>
		public dynamic TryGetRequiredSetting(string settingName)
		{
			object settingValue; 

			if (!Settings.TryGetValue(settingName, out settingValue))
			{
				throw new System.InvalidOperationException("Required setting for destination '" + ConfigPreview + "' is missing: " + settingName + ". Please check that destination configuration; you may need to remove and re-add it.");
			}

			return settingValue ?? throw new System.InvalidOperationException();
		}

		public void RemoveSetting(string settingName)
		{
			// Dictionary.Remove already returns false for a missing key, so this check only guards
			// readability.
			if (Settings.ContainsKey(settingName))
			{
				Settings.Remove(settingName);
			}
		}

		public override string ToString()
		{
			return ConfigPreview;
		}

		#region Equivalence
		private bool Equals(BackupDestination other)
		{
			return string.Equals(UniqueID, other.UniqueID);
		}

		public override int GetHashCode()
		{
			// Throws if UniqueID has been set to null; the constructor always assigns one.
			return UniqueID.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			// Exact type match, so a subclass instance never equals a base instance even with the
			// same UniqueID.
			if (obj.GetType() != GetType()) return false;
			return Equals((BackupDestination)obj);
		}
		#endregion
	}
}
