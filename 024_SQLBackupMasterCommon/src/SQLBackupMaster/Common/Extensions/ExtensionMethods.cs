using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLBackupMaster.Common.Utility;

namespace SQLBackupMaster.Common.Extensions
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// The messages of the exception and of all its inner exceptions, joined by " ---> ".
        /// </summary>
        public static string GetFullMessage(this Exception exception)
        {
            var messages = new List<string>();
            for (var ex = exception; ex != null; ex = ex.InnerException)
                messages.Add(ex.Message);
            return string.Join(" ---> ", messages);
        }

        /// <summary>
        /// True if the sequence is not null and has at least one item.
        /// </summary>
        public static bool AnyAndNotNull<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }

        public static bool AnyItems<T>(this IEnumerable<T> source)
        {
            return source.AnyAndNotNull();
        }

        /// <summary>
        /// Removes every leading occurrence of prefix, e.g. "//host".TrimStart("/") is "host".
        /// </summary>
        public static string TrimStart(this string value, string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
                return value;
            while (value.StartsWith(prefix, StringComparison.Ordinal))
                value = value.Substring(prefix.Length);
            return value;
        }

        /// <summary>
        /// The task's result, or a TimeoutException when it has not finished within timeout.
        /// </summary>
        public static async Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) != task)
                throw new TimeoutException("The operation has timed out after " + timeout + ".");
            return await task.ConfigureAwait(false);
        }

        public static int Clamp(this int value, int min, int max)
        {
            return LanguageUtils.Clamp(value, min, max);
        }
    }
}
