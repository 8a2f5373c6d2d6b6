/*
 * Shows an email subject editor bound to an EmailSubjectViewModel that the caller supplies. OK
 * closes the dialog with a true result, and Reset asks the view model to restore its defaults. The
 * caller reads the edited values back through GetViewModel.
 */
using System.Windows;
using Microsoft.Win32;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Licensing;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Data.Utility;
using SQLBackupMaster.ViewModels;
using GalaSoft.MvvmLight.Ioc;

namespace Dialogs
{
    /// <summary>
    ///     Interaction logic for EditEmailTemplatesWindow.xaml
    /// </summary>
    public sealed partial class EmailSubjectWindow
    {
        /// <summary>
        ///     Initializes the window
        /// </summary>
        public EmailSubjectWindow(EmailSubjectViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        /// <summary>
        ///     Gets the underlying ViewModel
        /// </summary>
        public EmailSubjectViewModel GetViewModel()
        {
            // The cast relies on DataContext still being the view model given to the constructor;
            // any other DataContext type makes this throw InvalidCastException.
            return (EmailSubjectViewModel)DataContext;
        }

        #region Event handlers

        private void BtnOkOnClick(object sender, RoutedEventArgs e)
        {
            LanguageUtils.IgnoreErrors(delegate
            {
                DialogResult = true;
                return true;
            }, false);
        }

        private void OnBtnResetClick(object sender, RoutedEventArgs e)
        {
            GetViewModel().ResetToDefault();
        }
        #endregion
    }
}
