using System.Xml;
using Gardavex.Console;

namespace Gardavex.Project._Controller
{
    /// <summary>
    /// What App.OnStartup hands to the tool window it creates, read by the window's constructor.
    /// </summary>
    public class ApplicationAugument
    {
        private static readonly ApplicationAugument _instance = new ApplicationAugument();
        public static ApplicationAugument Inst { get { return _instance; } }

        public ConsoleArgument cmd_args;
        public XmlNode current_entrance_description_node;
    }
}
