using System;
using System.Globalization;
using System.Windows;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Backup;
using SQLBackupMaster.Common.UI;
using SQLBackupMaster.Common.UI.ViewModel;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;

namespace SQLBackupMaster.ViewModels
{
	public class RemoteFileViewModel : ViewModelBase
	{
		private readonly BackupFilenameParser _backupParser;
		public BackupSource BackupSource;

		public readonly RemoteFileMetadata RemoteFileMetaData;

		/// <summary>
		///     Creates a new <see cref="RemoteFileViewModel" /> based on the specifed <see cref="RemoteFileMetadata" />
		/// </summary>
		/// <param name="entry">The remote file metadata.</param>
		/// <param name="source">The source.</param>
		public RemoteFileViewModel(RemoteFileMetadata entry, BackupSource source)
		{
			RemoteFileMetaData = entry;
			BackupSource = source;
			// The name is parsed once here; later property reads reuse the result.
			_backupParser = new BackupFilenameParser(entry.Name);
		}

		public string Name => RemoteFileMetaData.Name;

		/// <summary>
		/// Gets the server instance.
		/// </summary>
		public string ServerInstance => BackupSource.ServerInstance ?? "????";


		/// <summary>
		/// Gets a value indicating whether this instance represents the navigate-up entry
		/// </summary>
		/// <value><c>true</c> if this instance is the navigate-up entry; otherwise, <c>false</c>.</value>
		public bool IsNavUpName => Name.Equals("..", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Gets a value indicating whether this instance is a folder
		/// </summary>
		/// <value><c>true</c> if this instance is folder; otherwise, <c>false</c>.</value>
		public bool IsFolder => RemoteFileMetaData.IsFolder;

		/// <summary>
		/// Backup actions apply only to files, so folders hide them.
		/// </summary>
		public Visibility ActionVisibility => IsFolder ? Visibility.Collapsed : Visibility.Visible;

		/// <summary>
		/// Gets the last modification <see cref="DateTime"/> of the folder or file.
		/// </summary>
		/// <value>The last modification <see cref="DateTime"/>.</value>
		public DateTime? LastMod
		{
			get
			{
				// For files the date comes from the backup file name in the "yyyyMMdd.HHmmss"
				// form, e.g. "20240131.235959" gives 31 Jan 23:59:59; if that fails, the remote
				// modification time is used.
				var date = IsFolder ? RemoteFileMetaData.LastMod : DateTime.TryParseExact(_backupParser.DateTime, "yyyyMMdd.HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDateTime) ? parsedDateTime : RemoteFileMetaData.LastMod;
				// DateTime.MinValue is treated as "no date" and shown as empty rather than as year
				// 1.
				if (date != DateTime.MinValue)
				{
					return date;
				}
				return null;
			}
		}

		public string FileSize
		{
			// Folders have no meaningful size and show an empty string.
			get { return IsFolder ? string.Empty : DataFormatHelper.GetFileSizeString(RemoteFileMetaData.Size); }
		}

		public bool IsNavFolder => RemoteFileMetaData.IsNavFolder;

		/// <summary>
		/// Gets the name of the icon.
		/// </summary>
		/// <value>The name of the icon.</value>
		public string IconName => ThemeHelper.Instance.IsDark ? IconNameDark : IsFolder ? IsNavFolder ? "Icons/folder-update.png" : "Icons/folder.png" : "Icons/document-small.png";

		/// <summary>
		/// Returns the IconName for the dark theme
		/// </summary>
		public string IconNameDark => IsFolder ? IsNavFolder ? "Icons/folder-update-dark.png" : "Icons/folder-dark.png" : "Icons/document-small-dark.png";


		/// <summary>
		/// For folders the folder name stands in for the database column.
		/// </summary>
		public string Database => IsFolder ? Name : _backupParser.DatabaseName;

		public bool ParsedSuccessfully
		{
			get
			{
				// Folders always count as parsed; files need database, backup kind and destination
				// all present in the name.
				return IsFolder ||
				       !string.IsNullOrEmpty(_backupParser.DatabaseName) &&
				       !string.IsNullOrEmpty(_backupParser.BackupType) &&
				       !string.IsNullOrEmpty(_backupParser.DatabaseName) &&
				       !string.IsNullOrEmpty(_backupParser.DestinationID);
			}
		}

		/// <summary>
		/// Returns the <see cref="DatabaseBackupType"/> if <see cref="_backupParser" />  was able to recognize it
		/// </summary>
		public DatabaseBackupType BackupType => IsFolder ? DatabaseBackupType.Full : (DatabaseBackupType)Enum.Parse(typeof(DatabaseBackupType), _backupParser.BackupType);

		/// <summary>
		/// Returns a string representation of the <see cref="DatabaseBackupType" />
		/// </summary>
		public string BackupTypeString
		{
			get
			{
				try
				{
					return IsFolder ? "Folder" :
						Enums.GetEnumDescription(BackupType, false) + " backup";
				}
				catch (ArgumentException)
				{
					// Unrecognized backup kinds from file names show as unknown instead of failing
					// the binding.
					return GlobalStrings.Unknown;
				}
			}
		}
	}
}
