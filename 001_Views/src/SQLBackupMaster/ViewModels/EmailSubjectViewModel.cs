/*
 * Holds an editable e-mail subject string for binding. It raises a change notice only on a real
 * change and can restore the default template from BackupJobSettings.
 */
using SQLBackupMaster.Common.UI.ViewModel;
using System.Windows;
using SQLBackupMaster.Data;
using SQLBackupMaster.Common.Utility;

namespace SQLBackupMaster.ViewModels
{
    public class EmailSubjectViewModel : ViewModelBase
    {
        #region Members

        private string _emailSubject;

        #endregion Members

        #region Constructors

        /// <summary>
        /// The initial value is stored without a change notice.
        /// </summary>
        public EmailSubjectViewModel(string emailSubject)
        {
            _emailSubject = emailSubject;
        }

        #endregion Constructors

        #region Public Properties

        public string EmailSubject
        {
            get { return _emailSubject; }
            set
            {
                if (value != _emailSubject)
                {
                    _emailSubject = value;
                    RaisePropertyChanged(() => EmailSubject);
                }
            }
        }

        #endregion Public Properties

        public void ResetToDefault()
        {
            // Goes through the setter, so a notice is raised only if the current subject differs
            // from the default template.
            EmailSubject = BackupJobSettings.DefaultNotifySubjectTemplate;
        }

        /// <summary>
        /// Called by the e-mail subject window's second button by a hidden name; not decoded, it
        /// does nothing.
        /// </summary>
        public void rb()
        {
        }
    }
}
