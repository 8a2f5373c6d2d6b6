/*
 * A plain pair of name and value strings, both starting as empty strings rather than null.
 */
#region Using Directives


#endregion

namespace SQLBackupMaster.Data
{
    public class NameValue
    {
        #region Constructor

        public NameValue()
        {
        }

        #endregion

        #region Properties

        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;

        #endregion

    }
}
