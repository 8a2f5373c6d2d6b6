using System;

namespace SQLBackupMaster.Common.Utility
{
    public static class LanguageUtils
    {
        /// <summary>
        /// Runs action and swallows what it throws, then always runs final.
        /// </summary>
        public static void IgnoreErrorsFinal(Action action, Action final)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
            finally
            {
                final();
            }
        }
    }
}
