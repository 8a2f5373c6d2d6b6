namespace SQLBackupMaster.Common.UI.Messages
{
    /// <summary>
    /// Asks a view to carry out a named command; Tag holds the command's argument, if any.
    /// </summary>
    public class ViewCommandMessage
    {
        public ViewCommandMessage(string commandName, object tag)
        {
            CommandName = commandName;
            Tag = tag;
        }

        public string CommandName { get; }

        public object Tag { get; }
    }
}
