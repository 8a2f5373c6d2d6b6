using System;
using System.Windows.Input;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// Shows the wait cursor until disposed, then puts back the cursor that was there before.
    /// </summary>
    public sealed class WaitCursor : IDisposable
    {
        private readonly Cursor previousCursor;

        public WaitCursor()
        {
            previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = previousCursor;
        }
    }
}
