using System;
using System.Net.Mail;

namespace SQLBackupMaster.Common.Utility
{
    public static class ValidationHelper
    {
        /// <summary>
        /// True if the text, spaces around it aside, is one e-mail address and nothing else (no
        /// display name, no list).
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                return new MailAddress(email.Trim()).Address == email.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
