namespace SQLBackupMaster.Data {

    /// <summary>
    /// Wrapper class for email transfer and logon credentials. Used to pass along settings to the BL.
    /// </summary>
    public class EmailSettings {

        private string smtpFromName = string.Empty; //Display name of the sender or users
        private string smtpFromAddress = string.Empty; //The sender email adress
        private string smtpServer = string.Empty;
        /// <summary>
        /// Port 25 and enabled SSL are the starting values; the three mail type flags start as
        /// custom only.
        /// </summary>
        private int smtpPort = 25;
        private string smtpUsername = string.Empty;
        private string smtpPassword = string.Empty;
        private bool smtpEnableSSL = true;
        /// <summary>
        /// The three type flags are stored separately, and no code here keeps exactly one of them
        /// set.
        /// </summary>
        private bool emailTypeGmail = false;
        private bool emailTypeOffice365 = false;
        private bool emailTypeCustom = true;

        public EmailSettings() { }

        /// <summary>
        /// Display name of the sender or user
        /// </summary>
        public string SMTPFromName {
            get {
                return smtpFromName;
            }
            set {
                smtpFromName = value;
            }
        }

        /// <summary>
        /// The sender email address
        /// </summary>
        public string SMTPFromAddress {
            get {
                return smtpFromAddress;
            }
            set {
                smtpFromAddress = value;
            }
        }

		/// <summary>
		/// The mail/smtp server used to transmit the mail
		/// </summary>
		public string SMTPServer {
            get {
                return smtpServer;
            }
            set {
                smtpServer = value;
            }
        }

		/// <summary>
		/// The port that is to be used to communicate with the mail server
		/// </summary>
		public int SMTPPort {
            get {
                return smtpPort;
            }
            set {
                smtpPort = value;
            }
        }

		/// <summary>
		/// The user name used to log into the smtp server. Only required if the server requires logon to send mail.
		/// </summary>
		public string SMTPUsername {
            get {
                return smtpUsername;
            }
            set {
                smtpUsername = value;
            }
        }

		/// <summary>
		/// The user password used to log into the smtp server. Only required if the server requires logon to send mail.
		/// </summary>
		public string SMTPPassword {
            get {
                return smtpPassword;
            }
            set {
                smtpPassword = value;
            }
        }

        /// <summary>
        /// Whether SSL is used to communicate with the mail server
        /// </summary>
        public bool SMTPEnableSSL {
            get {
                return smtpEnableSSL;
            }
            set {
                smtpEnableSSL = value;
            }
        }

		/// <summary>
		/// True if Gmail is set
		/// </summary>
		public bool EmailTypeGmail {
            get {
                return emailTypeGmail;
            }
            set {
                emailTypeGmail = value;
            }
        }

		/// <summary>
		/// True if Office365 is set
		/// </summary>
		public bool EmailTypeOffice365 {
            get {
                return emailTypeOffice365;
            }
            set {
                emailTypeOffice365 = value;
            }
        }

		/// <summary>
		/// True if a custom mail server setting is used
		/// </summary>
		public bool EmailTypeCustom {
            get {
                return emailTypeCustom;
            }
            set {
                emailTypeCustom = value;
            }
        }

        /// <summary>
        /// Returns true if the email server is configured, so that a mail can actually be sent
        /// </summary>
        public bool IsConfigured {
			// Only the server name is checked; sender, port and credentials may still be empty.
			get { return !string.IsNullOrEmpty(this.SMTPServer);  }
        }
    }
}
