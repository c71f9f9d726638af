/*
 * Holds one device found by a scan: a name, an address and a signed signal strength. The values
 * are either given directly or parsed from a raw byte record. The byte constructor reads a fixed
 * 15-byte header, then walks the length-prefixed fields after it and takes the device name from
 * any field of type 8 or 9. CompareTo orders entries strongest signal first.
 */
using System;

using System.Linq;
using System.Text;
using Gardavex.Utility;

namespace Gardavex.Project.FotaTool
{ 
	public class InquiryData : IComparable
	{
		private string _bd_address;
		private string _device_name = "";
		private sbyte _rssi;


		public string bd_address { get { return _bd_address; } }
        public string device_name { get { return _device_name; } set { _device_name = value; } }
		public string RSSI{get{return _rssi.ToString();}}

        /// <summary>
        /// The raw header fields below are filled only by the byte-array constructor; the string
        /// constructor leaves them zeroed.
        /// </summary>
        public byte[] BdAddrInBigEndian = new byte[6];
        public byte NumRsp;
        public byte[] ClassOfDevice = new byte[3];
        public byte[] ClockOffset = new byte[2];
        public byte PageScanRepetitionMode;
        public byte Reserved;

        public InquiryData(string device_name,string bd_addr ,sbyte rssi)
        {
            this._device_name = device_name;
			this._bd_address = bd_addr ;
			this._rssi = rssi ;
        }
        public InquiryData(byte[] data)
        {
            // Header layout: byte 0 is the response count, 1-6 the address, 7 the page scan
            // repetition mode, 8 reserved, 9-11 the class of device, 12-13 the clock offset and 14
            // the RSSI.
            if (data.Length < 15) {
                throw new ArgumentException("Import data is less than 15 byte");
            }

            NumRsp = data[0];
            Array.Copy(data, 1, BdAddrInBigEndian, 0, 6);
            // Address bytes arrive in reverse order, so wire bytes 01 02 03 04 05 06 become 06 05
            // 04 03 02 01 before they are turned into hex text.
            Array.Reverse(BdAddrInBigEndian);
            _bd_address = Utility.DataConverter.byteArrayToHexString(BdAddrInBigEndian,"");
            PageScanRepetitionMode = data[7];
            Reserved = data[8];
            Array.Copy(data, 9, ClassOfDevice, 0, 3);
            Array.Copy(data, 12, ClockOffset, 0, 2);
            _rssi = (sbyte)data[14];

            int cur_index = 15;
            while (cur_index < data.Length) {
                // Each field is a length byte, then a type byte and length-1 data bytes; a zero
                // length byte is skipped on its own.
                int data_len = data[cur_index++];

                if (data_len == 0) {
                    continue;
                }
                if (cur_index >= data.Length) {
                    break;
                }

                int data_type = data[cur_index++];
                if (cur_index >= data.Length) {
                    break;
                }
                switch (data_type) {
                    case 8:
                    case 9:
                        // A length that runs past the end is cut to what remains: with 20 bytes,
                        // cur_index 17 and length 6, the length becomes 4 and 3 name bytes are
                        // copied.
                        if (data_len - 1 + cur_index > data.Length) {
                            data_len = data.Length - cur_index + 1;
                        }
                        byte[] device_name_data = new byte[data_len - 1];
                        Array.Copy(data, cur_index, device_name_data, 0, data_len-1);
                        _device_name = Encoding.UTF8.GetString(device_name_data);
                        if (data_type == 8) {
                            _device_name += "...";
                        }
                        break;

                    default:
                        break;
                }
                cur_index += data_len - 1;
            }
        }

        /// <summary>
        /// Stronger RSSI sorts first; equal values, and non-InquiryData objects, compare as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is InquiryData) {
                InquiryData data_to_compare = obj as InquiryData;
                // With this at -40 and the other at -60, -60 < -40 gives -1, so this entry comes
                // first in an ascending sort.
                if (data_to_compare._rssi < this._rssi) {
                    return -1;
                }
                if (data_to_compare._rssi == this._rssi) {
                    return 0;
                }
                return 1;
            }
            return 0;
        }
	}
}
