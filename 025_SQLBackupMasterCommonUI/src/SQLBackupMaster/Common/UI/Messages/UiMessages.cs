namespace SQLBackupMaster.Common.UI.Messages
{
    /// <summary>
    /// Names of the requests a view model sends its view as a NotificationMessageAction.
    /// </summary>
    public static class UiMessages
    {
        /// <summary>Asks the view to confirm a delete; the callback deletes.</summary>
        public const string REQUEST_DELETE_MESSAGE = "RequestDelete";
    }
}
