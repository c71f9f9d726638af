/*
 * Keeps one shared instance holding two ten-slot tables of address strings, one for devices and
 * one for dongles, each slot picked by a handle. Each setter locks only its own array while
 * writing a single slot.
 */
using Gardavex.Utility;
using System.IO.Ports;
using System.Timers;
using System.Windows.Forms;

using System.Xml.Serialization;
namespace Gardavex.Project.FotaTool
{
    public class DongleFotaGlobal
    {
        private static readonly DongleFotaGlobal _instance = new DongleFotaGlobal();
        public static DongleFotaGlobal Inst { get { return _instance; } }
        public string[] deviceBDAFilterList = new string[] { "", "", "", "", "", "", "", "", "", "" };// up to 10 concurrently device bd-address
        public string[] dongleBDAList = new string[] { "", "", "", "", "", "", "", "", "", "" };// up to 10 concurrently dongle bd-address
        /// <summary>
        /// The handle must be 0 to 9; any other value throws IndexOutOfRangeException. Reads of the
        /// public arrays take no lock.
        /// </summary>
        public void setDeviceBDA(int handle, string bda)
        {
            lock (deviceBDAFilterList)
            {
                deviceBDAFilterList[handle] = bda;
            }
        }
        public void setDongleBDA(int handle, string bda)
        {
            lock (dongleBDAList)
            {
                dongleBDAList[handle] = bda;
            }
        }
    }
}
