/*
 * Describes an outgoing webhook by name, URL, payload text and custom header text, each starting
 * empty. Id starts as a new GUID string but, unlike ScheduledReport's ID, can be reassigned at any
 * time.
 */
using System;

namespace SQLBackupMaster.Data
{
    public class Webhook
    {
        private string _id = Guid.NewGuid().ToString();

        private string _name = string.Empty;

        private string _url = string.Empty;

        private string _payload = string.Empty;

        private string _customHeaders = string.Empty;

        public string Id
        {
            get => _id;

            set => _id = value;
        }

        public string Name
        {
            get => _name;

            set => _name = value;
        }

        public string Url
        {
            get => _url;

            set => _url = value;
        }

        public string Payload
        {
            get => _payload;

            set => _payload = value;
        }

        public string CustomHeaders
        {
            get => _customHeaders;

            set => _customHeaders = value;
        }

        /// <summary>
        /// String conversion yields Name, so an unnamed webhook converts to an empty string.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
