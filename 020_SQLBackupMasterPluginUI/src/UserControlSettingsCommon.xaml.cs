/*
 * Holds a Visibility for the common settings control's remote directory area, raising
 * PropertyChanged whenever it is set so that any binding to it can update.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace SQLBackupMaster.Plugin.UI
{
    public partial class UserControlSettingsCommon : UserControl, INotifyPropertyChanged
    {
        private Visibility _CommonRemoteDirVisibility;

        public Visibility CommonRemoteDirVisibility
        {
            get => _CommonRemoteDirVisibility;
            set
            {
                _CommonRemoteDirVisibility = value;
                // There is no equality check, so every assignment raises the event, even when the
                // value is unchanged.
                OnPropertyChanged();
            }
        }

        public UserControlSettingsCommon()
        {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name, so the setter above reports
        /// "CommonRemoteDirVisibility".
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
