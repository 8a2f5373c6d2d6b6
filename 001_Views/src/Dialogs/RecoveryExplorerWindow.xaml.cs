/*
 * A WPF window lets a user browse the backup files at a backup job's location and download,
 * restore or delete them from per-row menus or in bulk. Its DataContext is a
 * RecoveryExplorerViewModel built from the job, and every handler reaches it through ViewModel().
 * Downloads run asynchronously: closing the window during one cancels it and sets _closing, and
 * the download's continuation then deletes the partial file and closes the window. Restores pause
 * the job's service schedule first and resume it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SQLBackupMaster.Common.Extensions;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.ServiceClient;
using SQLBackupMaster.ViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Controls.GridView.SearchPanel;
using DialogParameters = Telerik.Windows.Controls.DialogParameters;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace Dialogs
{
	/// <summary>
	/// Interaction logic for RecoveryExplorerWindow.xaml
	/// </summary>
	[Guid("67E57531-1D0E-4720-92EE-A9C5479CEB86")]
	public sealed partial class RecoveryExplorerWindow : Window
	{
		/// <summary>
		/// Set only when a close is attempted mid-download; the download continuation reads it to
		/// finish closing once the cancelled download has been cleaned up.
		/// </summary>
		private bool _closing = false;
		/// <summary>
		/// When set, this column's SortingState is reapplied from _sortedColumnState after entering
		/// a folder; while null that step is skipped.
		/// </summary>
		private GridViewColumn _sortedColumn;
		private SortingState _sortedColumnState = SortingState.Descending;

		public RecoveryExplorerWindow(BackupJob job)
		{
			InitializeComponent();

			DataContext = new RecoveryExplorerViewModel(job);
		}

		/// <summary>
		/// Casts DataContext back to the view model assigned in the constructor.
		/// </summary>
		private RecoveryExplorerViewModel ViewModel()
		{
			return (RecoveryExplorerViewModel) DataContext;
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// A close during a download is refused here but requested again by the download
			// continuation, which sets DialogResult once cancellation completes.
			if (ViewModel().IsDownloading)
			{
				ViewModel().CancelCurrentBackupJobExecutionContext();
				_closing = true;
				e.Cancel = true;
			}
			else if (ViewModel().IsWorking)
			{
				// Other work blocks closing outright; the user has to close again later.
				MessageBoxHelper.ShowGenericError(@"Please wait for a while until the recovery explorer has finished its job before closing this window.");
				e.Cancel = true;
			}
		}

		private void _menuRefresh_Click(object sender, RoutedEventArgs e)
		{
			ViewModel().RefreshBackupFileHistory();
		}

		/// <summary>
		/// Returns the selected path, or null when the dialog is dismissed or throws, in which case
		/// the error is shown first.
		/// </summary>
		private static string ChooseFolder()
		{
			try
			{
				var folderDlg = new FolderBrowserDialog
				{
					Description = @"Please specify to which folder do you want to download the backup file to:"
				};
				var folderResult = folderDlg.ShowDialog();
				return folderResult == System.Windows.Forms.DialogResult.OK ? folderDlg.SelectedPath : null;
			}
			catch (Exception ex)
			{
				MessageBoxHelper.ShowGenericError(ex.Message);
				return null;
			}
		}

		private void _menuDownload_Click(object sender, RoutedEventArgs e)
		{
			// OriginalSource is the clicked RadMenuItem, whose DataContext is the row's
			// RemoteFileViewModel.
			var item = e.OriginalSource as RadMenuItem;
			if (item == null) return;

			// Closes the drop-down before any dialog opens, so it doesn't stay open behind it.
			HideRadContextMenu(item);

			var file = ((FrameworkElement) item).DataContext as RemoteFileViewModel;
			if  (file == null) return;

			var destFolder = ChooseFolder();
			// An empty SelectedPath is treated like a cancelled dialog.
			if (destFolder != null && !string.IsNullOrEmpty(destFolder))
			{

				// The continuation runs on the UI thread via FromCurrentSynchronizationContext, so
				// it can show message boxes and set DialogResult.
				ViewModel().DownloadBackupFile(file, destFolder).ContinueWith(task =>
				{
					// Cancellation is checked before faults, so a cancelled download shows neither
					// an error nor the success message.
					if (ViewModel().IsCancellationRequested)
					{
						if (task.Result != null)
						{
							LanguageUtils.IgnoreErrors(() => FileUtils.DeleteFileLong(task.Result.FullName));
							    // remove uncompleted backup files

							if (_closing)
							{
								LanguageUtils.IgnoreErrors(() => DialogResult = true); // close the window
							}
						}
					}
					else
					{
						if (task.Exception != null)
						{
							MessageBoxHelper.ShowGenericError(task.Exception.GetFullMessage());
						}
						else
						{
							MessageBoxHelper.ShowGenericInfo(@"The backup file has been downloaded successfully.");
						}
					}
				}, TaskScheduler.FromCurrentSynchronizationContext());
			}
		}

		private void _menuRestore_Click(object sender, RoutedEventArgs e)
		{
			var item = e.OriginalSource as RadMenuItem;
			if (item == null) return;

			HideRadContextMenu(item);

			var file = ((FrameworkElement) item).DataContext as RemoteFileViewModel;
			if (file == null) return;

			var ext = Path.GetExtension(file.Name);
			// For a file named "db.txt" the extension ".txt" is compared case-insensitively
			// against BackupExtensions; with no match the user must confirm, and answering No
			// stops the restore.
			if (ext != null && !BackupFilenameParser.BackupExtensions.Any(extension => extension.Equals(ext, StringComparison.OrdinalIgnoreCase)))
			{
				// Suspicious File 
				if (MessageBox.Show(this, @"This file seems to be invalid. Are you sure it is a backup file by SQL Backup Master?", @"SQL Backup Master - Possible file error", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
				{
					return;
				}
			}

			if (ViewModel().SelectedBackupJob != null)
			{
				if (!ServiceManager.Instance.SetJobSchedulePaused(ViewModel().SelectedBackupJob.ID, true))
				{
					MessageBoxHelper.ShowGenericError(@"Could not stop backup job scheduling. Please check that SQL Backup Pro service is running.");
						// request the service to pause the backup schedule for this job to avoid job conflicts
					return;
				}

				// RecoverDatabaseFile runs synchronously, so the finally resumes the schedule only
				// after recovery returns or throws.
				try
				{
					ViewModel().RecoverDatabaseFile(this, file);
				}
				catch (Exception ex)
				{
					MessageBoxHelper.ShowGenericError(ex.Message);
				}
				finally
				{
					try
					{
						// Errors from resuming are reported separately so they never replace a
						// recovery error already shown.
						ServiceManager.Instance.SetJobSchedulePaused(ViewModel().SelectedBackupJob.ID, false);
					}
					catch (Exception ex)
					{
						MessageBoxHelper.ShowGenericError(ex.Message);
					}
				}
			}

		}

		private void _menuDelete_Click(object sender, RoutedEventArgs e)
		{
			var item = e.OriginalSource as RadMenuItem;
			if (item == null) return;

			HideRadContextMenu(item);

			var file = ((FrameworkElement) item).DataContext as RemoteFileViewModel;
			if (file == null) return;

			if (MessageBox.Show(@"Are you sure you want to delete this backup file?", @"Backup File Deletion", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
			{
				try
				{
					// Deletion is synchronous; the wait cursor stays until finally sets Cursor
					// back to null, restoring the default.
					Cursor = Cursors.Wait;

					ViewModel().DeleteRemoteFile(file);
				}
				catch (Exception ex)
				{
					MessageBoxHelper.ShowGenericError(@"We encountered the following error while processing this request:<br/><br/>"+ex.GetFullMessage()+@"<br/><br/>Please check your connection to the backup location.");
				}
				finally
				{
					Cursor = null;
				}
			}
		}

		/// <summary>
		/// Walks up from the menu item to its RadDropDownButton; if the item isn't inside one,
		/// nothing happens.
		/// </summary>
		private static void HideRadContextMenu(object senderItem)
		{
			var dropDownButton = ((RadMenuItem) senderItem).ParentOfType<RadDropDownButton>();
			if (dropDownButton != null)
			{
				dropDownButton.IsOpen = false; // HACK: forcibly close context menu
			}
		}

		private void _deleteAllFiles_Click(object sender, RoutedEventArgs e)
		{
			if (ViewModel().IsWorking)
			{
				return;
			}

			var filesToDelete = new List<RemoteFileViewModel>();
			// Only file rows in the grid's Items are collected; folders are skipped.
			foreach (var item in FileGrid.Items)
			{
				var file = item as RemoteFileViewModel;
				if (file != null && !file.IsFolder)
				{
					filesToDelete.Add(file);
				}
			}

			if (filesToDelete.Count > 0)
			{
				// Confirm returns immediately; the deletion runs later in Closed, and Cancel has
				// default focus so Enter doesn't delete.
				RadWindow.Confirm(new DialogParameters
				{
					Owner = this,
					Header = @"Confirm Action: Delete All Files",
					Content = new System.Windows.Controls.TextBlock()
					{
						Text = string.Format(@"You are about to delete {0} files permanently. Proceed?", filesToDelete.Count)+@" If you delete all backup files, you will not be able to do a restore operation if your database file gets corrupted.",
						TextWrapping = TextWrapping.Wrap,
						Width = 350,
					},
					DialogStartupLocation = WindowStartupLocation.CenterOwner,
					OkButtonContent = "Yes, Delete Everything",
					CancelButtonContent = "Cancel",
					DefaultFocusedButton = ResponseButton.Cancel,
					Opened = delegate {
						SystemSounds.Exclamation.Play();
					},
					Closed = (s, args) =>
					{
						// DialogResult is a nullable bool; only an explicit OK proceeds, while
						// Cancel or closing the dialog leaves the files.
						if (args.DialogResult == true)
						{
							try
							{
								// Disposing WaitCursor restores the cursor even when
								// DeleteAllRemoteFiles throws.
								using (new WaitCursor())
								{
									ViewModel().DeleteAllRemoteFiles(filesToDelete);
								}
							}
							catch (Exception ex)
							{
								MessageBoxHelper.ShowGenericError(@"We encountered the following error while processing this request:<br/><br/>" + ex.GetFullMessage() + @"<br/><br/>Please check your connection to the backup location.");
							}
						}
					}
				});
			}
			else
			{
				MessageBoxHelper.ShowGenericError(@"There were no backup files to be deleted.");
			}
		}

		private void _help_OnExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			HelpHelper.ShowTopic(@"recovery-explorer");
		}

		private void _help_OnClick(object sender, RoutedEventArgs e)
		{
			HelpHelper.ShowTopic(@"recovery-explorer");
		}

	    private void GridViewBackupFiles_RowActivated(object sender, RowEventArgs e)
	    {
		    // Activating a file row does nothing; only folder rows navigate, and a null Row is
		    // ignored.
		    var selectedFile = e.Row?.DataContext as RemoteFileViewModel;
	        if (selectedFile != null && selectedFile.IsFolder)
	        {
		        ViewModel().SelectFolder(selectedFile.Name);
		        if (_sortedColumn != null)
				{
					// Update Sort UI
					_sortedColumn.SortingState = _sortedColumnState;
				}
	        }
	   }

		private void GridViewBackupFiles_SearchPanelVisibilityChanged(object sender, VisibilityChangedEventArgs e)
		{
			if (e.NewVisibility == Visibility.Collapsed) // search panel closed, reset filtering
			{
				var cmd = GridViewSearchPanelCommands.ClearSearchValue as RoutedUICommand;
				if (cmd != null)
				{
					// Clears the search text on the grid's first GridViewSearchPanel, so hiding
					// the panel also removes its filter.
					cmd.Execute(null, FileGrid.ChildrenOfType<GridViewSearchPanel>().FirstOrDefault());
				}
			}
		}
	}
}
