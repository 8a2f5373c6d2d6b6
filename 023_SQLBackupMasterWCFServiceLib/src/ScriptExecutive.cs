/*
 * Runs a backup job's custom SQL and batch scripts for one side of the backup, before or after, as
 * chosen by the ScriptExecutionContext. Each kind of script is switched on in the job's settings
 * and can be limited to Full backups. The SQL script runs first, then the batch script. Both put
 * their output into the context's info and error lists, which Execute turns into log entries and
 * job execution errors. Script failures other than a cancel are recorded rather than thrown.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using SQLBackupMaster.Common.Logging;
using SQLBackupMaster.Data;

namespace SQLBackupMaster.WCFServiceLib
{
	/// <summary>
	/// Runs the job's custom pre- or post-backup scripts: a SQL script through SqlClient and a batch script as a process.
	/// Script failures become execution errors of the job, so it ends with warnings rather than failing.
	/// </summary>
	public class ScriptExecutive
	{
		private readonly ScriptExecutionContext scriptContext;
		private readonly BackupJobExecutionContext execContext;

		public ScriptExecutive(ScriptExecutionContext scriptContext, BackupJobExecutionContext execContext)
		{
			this.scriptContext = scriptContext;
			this.execContext = execContext;
		}

		private BackupJobSettings Settings => execContext.BackupJob.Settings;

		private bool IsFull => execContext.BackupType == DatabaseBackupType.Full;

		/// <summary>
		/// Null when SQL scripts are off, or when they fire on Full only and this is any other
		/// backup type.
		/// </summary>
		private string SqlScript => Settings.ScriptsEnabled && (IsFull || !Settings.ScriptFireOnFullOnly)
			? (scriptContext.BeforeBackup ? Settings.ScriptBeforeBackup : Settings.ScriptAfterBackup) : null;

		private string BatchScript => Settings.BatchScriptsEnabled && (IsFull || !Settings.BatchScriptFireOnFullOnly)
			? (scriptContext.BeforeBackup ? Settings.BatchScriptBeforeBackup : Settings.BatchScriptAfterBackup) : null;

		public bool ScriptsRequireExecution()
		{
			return !string.IsNullOrWhiteSpace(SqlScript) || !string.IsNullOrWhiteSpace(BatchScript);
		}

		public void ExecuteCustomScripts()
		{
			if(!string.IsNullOrWhiteSpace(SqlScript))
				Execute(ScriptExecutionContext.ScriptType.Sql, SqlScript, ExecuteSqlScript);

			if(!string.IsNullOrWhiteSpace(BatchScript))
				Execute(ScriptExecutionContext.ScriptType.Batch, BatchScript, ExecuteBatchScript);
		}

		private void Execute(ScriptExecutionContext.ScriptType type, string script, Action run)
		{
			// The context is reused for both scripts, so the SQL script's messages are cleared
			// before the batch script runs.
			scriptContext.ClearMessages();
			scriptContext.Type = type;
			scriptContext.Script = script;

			var name = (scriptContext.BeforeBackup ? "pre" : "post") + " backup " + (type == ScriptExecutionContext.ScriptType.Sql ? "SQL" : "batch") + " script";

			try
			{
				run();
			}
			catch(Exception ex) when(!(ex is OperationCanceledException))
			{
				// A cancel propagates and ends the job; any other failure becomes one error
				// message.
				scriptContext.ErrorMessages.Add(ex.Message);
			}

			foreach(var message in scriptContext.InfoMessages)
				Log.Instance.Info(GetType(), execContext.BackupJob.Name, execContext.BackupJob.ID, name + ": " + message, execContext.ContextID, execContext.BackupType.ToString());

			// Every error message, including each line the batch script wrote to stderr, adds its
			// own execution error.
			foreach(var message in scriptContext.ErrorMessages)
			{
				execContext.ExecutionErrors.Add(new Exception(name + " failed: " + message));
				Log.Instance.Error(GetType(), execContext.BackupJob.Name, execContext.BackupJob.ID, name + " failed: " + message, execContext.ContextID, execContext.BackupType.ToString());
			}

			if(scriptContext.ErrorMessages.Count == 0)
				Log.Instance.Info(GetType(), execContext.BackupJob.Name, execContext.BackupJob.ID, "Executed custom " + name, execContext.ContextID, execContext.BackupType.ToString());
		}

		private void ExecuteSqlScript()
		{
			using(var connection = new SqlConnection(scriptContext.SqlConnectionString))
			{
				// Server info messages, such as PRINT output, are kept as info lines.
				connection.InfoMessage += (sender, args) => scriptContext.InfoMessages.Add(args.Message);
				connection.Open();

				// "GO" lines separate batches, as in SQL Server's own tools
				foreach(var batch in Regex.Split(scriptContext.Script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
				{
					// "SELECT 1\nGO\nSELECT 2" splits into two batches; a trailing GO leaves an
					// empty piece, which is skipped here.
					if(string.IsNullOrWhiteSpace(batch))
						continue;

					// Cancellation is checked only between batches; a batch already running goes
					// on until it ends or times out.
					execContext.CancellationToken.ThrowIfCancellationRequested();

					// The setting is in minutes and CommandTimeout in seconds, so 5 gives 300.
					using(var command = new SqlCommand(batch, connection) { CommandTimeout = execContext.GlobalSettings.DbCommandTimeoutMins * 60 })
						command.ExecuteNonQuery();
				}
			}
		}

		private void ExecuteBatchScript()
		{
			var usePowerShell = Settings.BatchScriptUsePowerShell;
			var cmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
			// Whether cmd.exe exists picks the platform: with it, powershell.exe or cmd /c with a
			// .cmd file; without it, pwsh or /bin/sh with a .sh file.
			var hasCmd = File.Exists(cmd);
			var scriptFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + (usePowerShell ? ".ps1" : hasCmd ? ".cmd" : ".sh"));

			// The script goes to a GUID-named temp file, which the finally deletes whatever the
			// outcome.
			File.WriteAllText(scriptFile, scriptContext.Script);

			try
			{
				// without cmd.exe (Linux) the batch script runs through /bin/sh
				var startInfo = usePowerShell
					? new ProcessStartInfo(hasCmd ? "powershell.exe" : "pwsh", "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptFile + "\"")
					: hasCmd ? new ProcessStartInfo(cmd, "/c \"" + scriptFile + "\"") : new ProcessStartInfo("/bin/sh", "\"" + scriptFile + "\"");

				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;
				startInfo.RedirectStandardOutput = true;
				startInfo.RedirectStandardError = true;
				startInfo.WorkingDirectory = Path.GetTempPath();

				using(var process = new Process { StartInfo = startInfo })
				{
					process.OutputDataReceived += (sender, args) => { if(!string.IsNullOrWhiteSpace(args.Data)) scriptContext.InfoMessages.Add(args.Data); };
					// Every non-blank stderr line counts as an error, even when the exit code is
					// 0.
					process.ErrorDataReceived += (sender, args) => { if(!string.IsNullOrWhiteSpace(args.Data)) scriptContext.ErrorMessages.Add(args.Data); };
					process.Start();
					process.BeginOutputReadLine();
					process.BeginErrorReadLine();

					// The deadline counts from the start of the process.
					var deadline = DateTime.Now.AddMinutes(execContext.GlobalSettings.MaxBatchScriptExecMins);

					// Polls every 500 ms, so a cancel or the deadline is noticed while the script
					// is still running.
					while(!process.WaitForExit(500))
					{
						if(execContext.CancellationToken.IsCancellationRequested || DateTime.Now > deadline)
						{
							process.Kill();
							// After the kill, a cancel is rethrown as OperationCanceledException,
							// which Execute lets through; only a timeout becomes an error message.
							execContext.CancellationToken.ThrowIfCancellationRequested();
							throw new TimeoutException("Script did not finish within " + execContext.GlobalSettings.MaxBatchScriptExecMins + " minutes and was stopped.");
						}
					}

					// waits until the redirected output has been read to its end
					process.WaitForExit();

					// A nonzero exit code adds one more error message.
					if(process.ExitCode != 0)
						scriptContext.ErrorMessages.Add("Exit code " + process.ExitCode);
				}
			}
			finally
			{
				File.Delete(scriptFile);
			}
		}
	}
}
