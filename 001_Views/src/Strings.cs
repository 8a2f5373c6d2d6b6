/// <summary>
/// Texts of the job settings window and its view model.
/// </summary>
internal static class Strings
{
    public const string BACKUPWIN_RUNJOBUSER_ERROR = "Enter the Windows account and its password, or turn off running the job under a Windows account.";
    public const string BATCH_SCRIPT_FILES_ = "Batch script files";
    public const string CHOOSE_TEMP_FOLDER = "Choose the temporary folder for backup files";
    /// <summary>
    /// ERROR_NO_SEND_TO_ADDRESS2 differs from this text only by naming failure notifications.
    /// </summary>
    public const string ERROR_NO_SEND_TO_ADDRESS1 = "Enter at least one valid e-mail address to send notifications to.";
    public const string ERROR_NO_SEND_TO_ADDRESS2 = "Enter at least one valid e-mail address to send failure notifications to.";
    /// <summary>
    /// The text needs the script length limit filled in at {0}; without it the message reads
    /// incomplete.
    /// </summary>
    public const string FILE_CONTAINS_TOO_MANY_CHARACTERS = "The file contains too many characters. A script may have at most {0} characters.";
    public const string INVALID_NOTIFICATION_FROM_EMAIL_ADDRESS = "The notification 'from' e-mail address is not valid.";
    /// <summary>
    /// 1 to 65535 is the range of usable TCP ports, so 0 is excluded.
    /// </summary>
    public const string INVALID_PORT_NUMBER_FOR_EMAIL_SERVER = "Invalid port number for the e-mail server. It must be between 1 and 65535.";
    public const string InvalidEmailMissingFrom = "The 'from' e-mail address is not valid.";
    /// <summary>
    /// This is the same text as THE_EMAIL_SERVER_ADDRESS_IS_MISSING, but the two are separate
    /// constants, so editing one leaves the other unchanged.
    /// </summary>
    public const string InvalidEmailMissingSMTP = "The e-mail server address is missing.";
    public const string InvalidEmailMissingTo = "Enter at least one valid e-mail address.";
    /// <summary>
    /// Same range as INVALID_PORT_NUMBER_FOR_EMAIL_SERVER, in a shorter form.
    /// </summary>
    public const string InvalidSmtpPort = "The port must be between 1 and 65535.";
    public const string JobSettingsExportSuccess = "Job settings exported successfully.";
    /// <summary>
    /// Ends in .xml, so it matches the pattern of XmlFilesFilter.
    /// </summary>
    public const string JobSettingsFilenameDefault = "jobsettings.xml";
    public const string JobSettingsImport = "Import job settings";
    public const string JobSettingsImportErrorInvalidFile = "The job settings could not be imported: the file is not a valid job settings file.";
    public const string JobSettingsImportSuccess = "Job settings imported successfully.";
    /// <summary>
    /// Worded as a question, for a yes or no answer before the file's settings replace the job's
    /// current ones.
    /// </summary>
    public const string JobSettingsImportWarning = "This will replace the job's current settings with the ones from the file. Proceed?";
    public const string PASSWORD_HAS_BEEN_WRONGLY_FILLED_IN = "The passwords do not match.";
    public const string PASSWORD_IS_ENABLED_BUT_NO_PASSWORD_WAS_FILLED_IN_HAVE_TO_RE_ENTER = "Encryption is on but no password was entered. Enter the password and confirm it.";
    public const string PROMPT_TEST_EMAIL = "Send a test e-mail to:";
    public const string SQL_SCRIPT = "SQL script";
    public const string TEMP_FOLDER_REQUIRED = "A temporary folder is required.";
    public const string TEST_EMAIL_SENT_SUCCESSFULLY = "Test e-mail sent successfully.";
    /// <summary>
    /// Despite its name, the text reports a Windows account logon, as does its partner
    /// TEST_SCRIPT_SUCCESS.
    /// </summary>
    public const string TEST_SCRIPT_FAILED = "The Windows account could not log on. Check the account and its password.";
    public const string TEST_SCRIPT_SUCCESS = "The Windows account logged on successfully.";
    public const string THE_EMAIL_SERVER_ADDRESS_IS_MISSING = "The e-mail server address is missing.";
    /// <summary>
    /// Ends with ": " so the error's own text can be appended after it.
    /// </summary>
    public const string UNABLE_TO_SEND_EMAIL_MSG1 = "Unable to send the e-mail: ";
    public const string ValidationErrorMissingCredentials = "Enter the Windows account to run the job under.";
    public const string ValidationErrorTempFolder = "The temporary folder does not exist.";
    /// <summary>
    /// A file dialog filter in "description|pattern" form; any further pairs would follow after
    /// another '|'.
    /// </summary>
    public const string XmlFilesFilter = "XML files (*.xml)|*.xml";
    public const string ZipPasswordMissing = "Enter the password to encrypt backup files with.";
}
