/*
 * String truncation and a serializer-based deep copy, as extension methods.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace SQLBackupMaster.Data.Utility
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Returns at most maxLength leading characters: backup with 3 gives bac, and a shorter
        /// string comes back whole; a negative maxLength throws ArgumentOutOfRangeException.
        /// </summary>
        public static string Left(this string s, int maxLength)
        {
            return s.Substring(0, Math.Min(s.Length, maxLength));
        }

        /// <summary>
        /// Writes the object to memory with DataContractSerializer for type T and reads it back;
        /// resetting Position to 0 makes ReadObject start at the written data. Members the
        /// serializer does not handle are not carried into the copy.
        /// </summary>
        public static T DeepCopy<T>(this T theSource)
        {
            if (theSource == null)
                throw new ArgumentNullException("Cannot make a deep copy of a null object");
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, theSource);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
