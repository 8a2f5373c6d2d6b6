/*
 * Code-behind for the S3 service address view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace SQLBackupMaster.Plugin.S3Base
{
    public partial class UserControlS3ServiceAddress : UserControl
    {
        public UserControlS3ServiceAddress()
        {
            InitializeComponent();
        }
    }
}
