using System;
using System.IO;
using System.Xml;

namespace Gardavex.Project.MpTool
{
    /// <summary>
    /// A flow setting file: the stations (Environments), the managers' settings, the inputs shared
    /// by all stations (UnifiedInput) and the tasks to run (Flow). The groups bind to its nodes, so
    /// edits land in flow_setting_doc and SaveSettingToFile writes them back.
    /// </summary>
    public class FlowSettingFile
    {
        public XmlDocument flow_setting_doc;
        public string last_load_flow_setting_path;
        public XmlNode environments;
        public XmlNode managers;
        public XmlNode unified_input;
        public XmlNode flow;

        public void LoadFlowSettingFile(string path)
        {
            if (!File.Exists(path))
            {
                throw new Exception(string.Format("Flow setting file \"{0}\" does not exist.", path));
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlNode root = doc.DocumentElement;
            foreach (string name in new[] { "Environments", "Managers", "UnifiedInput", "Flow" })
            {
                if (root.SelectSingleNode(name) == null)
                {
                    throw new Exception(string.Format("\"{0}\" has no {1} node.", path, name));
                }
            }
            flow_setting_doc = doc;
            last_load_flow_setting_path = path;
            environments = root.SelectSingleNode("Environments");
            managers = root.SelectSingleNode("Managers");
            unified_input = root.SelectSingleNode("UnifiedInput");
            flow = root.SelectSingleNode("Flow");
        }

        public void SaveSettingToFile()
        {
            lock (flow_setting_doc)
            {
                flow_setting_doc.Save(last_load_flow_setting_path);
            }
        }
    }
}
