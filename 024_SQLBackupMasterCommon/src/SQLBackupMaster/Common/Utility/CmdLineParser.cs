using System;
using System.Linq;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// Reads named arguments from the process's command line. A name may be written bare or after
    /// -, -- or /, and its value follows as the next argument or after = or :, e.g.
    /// "execute-backup-job Sales -backup-type full" or "--set-license=KEY".
    /// </summary>
    public sealed class CmdLineParser
    {
        public static CmdLineParser Instance { get; } = new CmdLineParser(Environment.GetCommandLineArgs().Skip(1).ToArray());

        private readonly string[] args;

        private CmdLineParser(string[] args)
        {
            this.args = args;
        }

        /// <summary>
        /// True when the program was started with arguments, i.e. to run a command and exit.
        /// </summary>
        public bool IsCmdLineMode()
        {
            return args.Length > 0;
        }

        /// <summary>
        /// True if the argument name is present; value is what follows it, or null when nothing
        /// does.
        /// </summary>
        public bool TryGetArgumentValue(string name, out string value)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i].TrimStart('-', '/');
                if (!arg.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (arg.Length == name.Length)
                {
                    value = i + 1 < args.Length ? args[i + 1] : null;
                    return true;
                }

                if (arg[name.Length] == '=' || arg[name.Length] == ':')
                {
                    value = arg.Substring(name.Length + 1);
                    return true;
                }
            }

            value = null;
            return false;
        }
    }
}
