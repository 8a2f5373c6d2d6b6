// Stand-in for Telerik UI for WPF (not the vendor's library): plain WPF ProgressBar and DatePicker,
// and the file and folder dialogs (WPF's open-file dialog, Windows Forms' folder browser).
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public class RadProgressBar : ProgressBar
    {
    }

    public class RadDatePicker : DatePicker
    {
    }

    public class RadOpenFileDialog
    {
        public string Filter { get; set; }

        public bool LoadDrivesInBackground { get; set; }

        public Window Owner { get; set; }

        public string FileName { get; private set; }

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Filter };
            var result = dialog.ShowDialog(Owner);
            FileName = dialog.FileName;
            return result;
        }
    }

    public class RadOpenFolderDialog
    {
        public bool Multiselect { get; set; }

        public bool LoadDrivesInBackground { get; set; }

        public Window Owner { get; set; }

        public string FileName { get; private set; }

        public bool? ShowDialog()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                var result = dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK;
                FileName = dialog.SelectedPath;
                return result;
            }
        }
    }
}
