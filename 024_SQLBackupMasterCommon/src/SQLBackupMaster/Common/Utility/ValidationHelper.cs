using System;
using System.Net.Mail;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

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

        /// <summary>
        /// True if the text is an absolute http or https address.
        /// </summary>
        public static bool IsUrlValid(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// True if the text is one JSON value (object, array, string, number, true, false or null).
        /// </summary>
        public static bool IsValidJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max))
                {
                    while (reader.Read())
                    {
                    }
                }
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }
}
