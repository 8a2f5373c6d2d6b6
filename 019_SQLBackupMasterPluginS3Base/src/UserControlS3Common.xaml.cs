/*
 * Code-behind for the common S3 settings view. The secret key box is not bound, so it is filled
 * from the view model when the control loads and read back through GetSecretKey.
 */
using System.Windows;
using System.Windows.Controls;

namespace SQLBackupMaster.Plugin.S3Base
{
    /// <summary>
    /// Interaction logic for UserControlS3Common.xaml
    /// </summary>
    public partial class UserControlS3Common : UserControl
    {
        public UserControlS3Common()
        {
            this.InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // sync secret since it is not bound :-(
            SecretKeyBox.Password = ViewModel.SecretKey;
        }

        public string GetSecretKey()
        {
            return this.SecretKeyBox.Password;
        }

        private ViewModelS3SettingsCommon ViewModel
        {
            get
            {
                // The cast throws if DataContext is another type; a null DataContext yields null,
                // and Loaded then fails.
                return (ViewModelS3SettingsCommon)DataContext;
            }
        }
    }
}
