using System.Collections.Generic;

namespace Gardavex.Console
{
    /// <summary>
    /// The command line of a tool start: the first argument names the tool (an entrance's
    /// console_flag), then "-name value" options; a flag with no value, such as -auto-start, maps
    /// to "".
    /// </summary>
    public class ConsoleArgument
    {
        public string command_name;
        public Dictionary<string, string> options = new Dictionary<string, string>();

        public static ConsoleArgument CreateConsoleObject(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return null;
            }

            ConsoleArgument console_argument = new ConsoleArgument() { command_name = args[0] };
            for (int i = 1; i < args.Length; i++)
            {
                if (!args[i].StartsWith("-"))
                {
                    continue;
                }
                string name = args[i].Substring(1);
                string value = "";
                if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    value = args[++i];
                }
                console_argument.options[name] = value;
            }
            return console_argument;
        }
    }
}
