using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SQLBackupMaster.Common.Utility
{
    /// <summary>
    /// Reads named arguments from the process's command line. A name may be written bare or after
    /// -, -- or /, and its value follows as the next argument or after = or :, e.g.
    /// "execute-backup-job Sales -backup-type full" or "--set-license=KEY".
    /// </summary>
    public sealed class CmdLineParser
    {
        public static CmdLineParser Instance { get; } = new CmdLineParser(GetProgramArguments(Environment.GetCommandLineArgs()));

        private readonly string[] args;

        private CmdLineParser(string[] args)
        {
            this.args = args;
        }

        /// <summary>
        /// The arguments after the program's own path: a host that runs the program, such as
        /// mono-service, has its own arguments before it.
        /// </summary>
        private static string[] GetProgramArguments(string[] commandLine)
        {
            var program = Path.GetFileName(Assembly.GetEntryAssembly()?.Location ?? string.Empty);
            var index = Array.FindIndex(commandLine, arg => arg.EndsWith(program, StringComparison.OrdinalIgnoreCase));
            return commandLine.Skip(Math.Max(index, 0) + 1).ToArray();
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
