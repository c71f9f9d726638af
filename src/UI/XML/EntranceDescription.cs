using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gardavex.UI.XML
{
    /// <summary>
    /// The tool list of EntranceDescription.xml: one EntranceInfor element a tool, in file order,
    /// so list index i is the root's child node i.
    /// </summary>
    public class EntranceDescription
    {
        public const string ENTRANCE_DESCRIPTION_FILE_NAME = "EntranceDescription.xml";

        [XmlElement("EntranceInfor")]
        public List<EntranceInfor> entrance_infor = new List<EntranceInfor>();
    }

    public class EntranceInfor
    {
        public string title;
        public string group;
        public string console_flag;
        public string dll_path;
        public string class_name;
        public double Width;
        public double Height;
        public bool is_console_only;
    }
}
