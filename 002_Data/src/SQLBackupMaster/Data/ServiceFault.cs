/*
 * Fault detail with operation, reason and message, marked for DataContractSerializer so all three
 * properties are serialized.
 */
using System.Runtime.Serialization;

namespace SQLBackupMaster.Data
{
    [DataContract]
    public class ServiceFault
    {
        /// <summary>
        /// These initializers run only on normal construction; DataContractSerializer creates
        /// objects without running them, so a received fault that lacks a member has it null.
        /// </summary>
        private string _operation = string.Empty;

        private string _reason = string.Empty;

        private string _message = string.Empty;

        [DataMember]
        public string Operation
        {
            get => _operation;

            set => _operation = value;
        }

        [DataMember]
        public string Reason
        {
            get => _reason;

            set => _reason = value;
        }

        [DataMember]
        public string Message
        {
            get => _message;

            set => _message = value;
        }
    }
}
