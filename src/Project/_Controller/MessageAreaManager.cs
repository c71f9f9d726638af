/*
 * Keeps one shared instance that writes messages from any of three overloads into a single file.
 * Each overload turns its tag into text differently: an int becomes its digits, and an enum
 * becomes its member name. The result is that MessageCode.MESSAGE_LOG is tagged [MESSAGE_LOG],
 * while SendMessage(1, ...) is tagged [1].
 */
using System;
using System.IO;

namespace Gardavex.Project._Controller
{
    /// <summary>
    /// Appends each message, timestamped and tagged with its area, to MessageArea.log beside the
    /// program.
    /// </summary>
    public class MessageAreaManager
    {
        private static readonly MessageAreaManager _instance = new MessageAreaManager();
        public static MessageAreaManager Inst { get { return _instance; } }

        public enum MessageCode
        {
            MESSAGE_LOG = 1
        }

        /// <summary>
        /// Serializes appends from different threads so that lines do not interleave in the file.
        /// </summary>
        private readonly object lock_obj = new object();

        public void SendMessage(int code, string msg)
        {
            Write(code.ToString(), msg);
        }

        public void SendMessage(MessageCode code, string msg)
        {
            Write(code.ToString(), msg);
        }

        public void SendMessage(MessageArea.EnumMessageArea m_area, string msg)
        {
            Write(m_area.ToString(), msg);
        }

        private void Write(string area, string msg)
        {
            lock (lock_obj)
            {
                // A file error is not caught and surfaces to whoever sent the message.
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MessageArea.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, area, msg, Environment.NewLine));
            }
        }
    }
}

namespace Gardavex.Project
{
    /// <summary>
    /// Holds the area enum used by the third SendMessage overload. Its member name becomes the tag,
    /// for example [AREA_EVENT].
    /// </summary>
    public class MessageArea
    {
        public enum EnumMessageArea
        {
            AREA_EVENT
        }
    }
}
