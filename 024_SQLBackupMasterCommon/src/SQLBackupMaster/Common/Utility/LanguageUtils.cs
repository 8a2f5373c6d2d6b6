using System;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace SQLBackupMaster.Common.Utility
{
    public static class LanguageUtils
    {
        /// <summary>
        /// Runs action and swallows what it throws.
        /// </summary>
        public static void IgnoreErrors(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns what func returns, or defaultValue when it throws.
        /// </summary>
        public static T IgnoreErrors<T>(Func<T> func, T defaultValue)
        {
            try
            {
                return func();
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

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

        /// <summary>
        /// Runs action up to tries times, waiting delayMs after each failure; the last failure is
        /// rethrown.
        /// </summary>
        public static void InvokeWithRetry(Action action, int tries, int delayMs)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception) when (attempt < tries)
                {
                    Thread.Sleep(delayMs);
                }
            }
        }

        /// <summary>
        /// Limits value to the range min..max, e.g. Clamp(0, 1, 999) is 1.
        /// </summary>
        public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
                return min;
            return value.CompareTo(max) > 0 ? max : value;
        }

        public static string FormatDateForCurrentCulture(DateTime date)
        {
            return date.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Gives target every field value of source (values of reference fields are shared, not
        /// copied), so whoever holds target sees source's state.
        /// </summary>
        public static void CopyFields<T>(T source, T target) where T : class
        {
            foreach (var field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(target, field.GetValue(source));
        }
    }
}
