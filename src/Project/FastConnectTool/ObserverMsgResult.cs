using System.Collections.Generic;

namespace Gardavex.Project.FastConnectTool
{
    /// <summary>
    /// A callback message of the device layer: root "Result" with a Name and a list of key/value
    /// pairs.
    /// </summary>
    public class ObserverMsgResult
    {
        public string Name;
        public List<ObserverMsgValueClass> ValueList = new List<ObserverMsgValueClass>();
    }

    public class ObserverMsgValueClass
    {
        public string Key;
        public string Value;
    }

    public enum TestResultStates
    {
        None,
        Pass,
        Fail
    }
}
