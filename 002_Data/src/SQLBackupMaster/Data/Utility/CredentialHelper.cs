/*
 * Splits an account string on backslashes, dropping empty pieces, to get its user name or domain
 * part.
 */
namespace SQLBackupMaster.Data.Utility
{
    public class CredentialHelper
    {
        public static string GetAccountUsername(string account)
        {
            string[] parts = account.Split(new char[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length > 1)
            {
                return parts[1];
            }

            if (parts.Length == 0)
            {
                return string.Empty;
            }

            return parts[0];
        }

        /// <summary>
        /// Only two or more pieces yield a domain, the first one; a bare user gives empty.
        /// </summary>
        public static string GetAccountDomain(string account)
        {
            string[] parts = account.Split(new char[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries);

            return parts.Length > 1 
                ? parts[0] 
                : "";
        }
    }
}
