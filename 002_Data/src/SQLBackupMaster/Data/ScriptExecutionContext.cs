/*
 * Carries a script, its ScriptType, a connection string and a BeforeBackup flag. It also holds the
 * info and error message lists filled while the script runs. The constructor gives every reference
 * member a non-null default, so callers can append messages or read Script straight away.
 */
using System.Collections.Generic;

namespace SQLBackupMaster.Data
{
    public class ScriptExecutionContext
    {
        private List<string> _infoMessages;

        private List<string> _errorMessages;

        private bool _beforeBackup;

        private string _script;

        private string _sqlConnectionString;

        private ScriptType _type;

        /// <summary>
        /// Unknown is both 0 and what the constructor sets, so a context stays Unknown until a
        /// caller picks Sql or Batch.
        /// </summary>
        public enum ScriptType
        {
            Unknown,
            Sql,
            Batch
        }

        public ScriptExecutionContext()
        {
            this.Type = ScriptType.Unknown;
            this.ErrorMessages = new List<string>();
            this.InfoMessages = new List<string>();
            this.Script = string.Empty;
            this.SqlConnectionString = string.Empty;
        }

        /// <summary>
        /// The setters accept any list, including null; a null list makes ClearMessages throw
        /// NullReferenceException.
        /// </summary>
        public List<string> InfoMessages
        {
            get => _infoMessages;

            set => _infoMessages = value;
        }

        public List<string> ErrorMessages
        {
            get => _errorMessages;

            set => _errorMessages = value;
        }

        public bool BeforeBackup
        {
            get => _beforeBackup;

            set => _beforeBackup = value;
        }

        public string Script
        {
            get => _script;

            set => _script = value;
        }

        public string SqlConnectionString
        {
            get => _sqlConnectionString;

            set => _sqlConnectionString = value;
        }

        public ScriptType Type
        {
            get => _type;

            set => _type = value;
        }

        /// <summary>
        /// Empties both lists in place rather than replacing them, so a caller that kept a
        /// reference to either list sees it cleared.
        /// </summary>
        public void ClearMessages()
        {
            this.ErrorMessages.Clear();
            this.InfoMessages.Clear();
        }
    }
}
