namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// One ticked or unticked row of a checkbox list: the value it stands for, the name shown and
    /// a further text (Tag).
    /// </summary>
    public class CheckedString
    {
        public bool IsChecked { get; set; }

        public string Value { get; set; }

        public string Name { get; set; }

        public string Tag { get; set; }
    }
}
