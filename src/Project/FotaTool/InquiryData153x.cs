/*
 * Turns one Bluetooth inquiry result record into an address, page-scan mode, class of device,
 * clock offset, signal strength and, when present, a device name. It can also be built directly
 * from a name, address and RSSI, and it orders results by signal strength for sorting. The byte
 * constructor reads a fixed 15-byte header, then walks length-prefixed fields until it finds a
 * name field or runs out of data.
 */
using System;
using System.Linq;
using System.Text;
using Gardavex.Utility;

namespace Gardavex.Project.FotaTool
{
    public class InquiryData153x : IComparable
    {

        private string _device_name = "";
        public byte[] BdAddrInBigEndian = new byte[6];
        string _bd_address; 
        public byte PageScanRepetitionMode = 0;
        public byte Reserved = 0;
        public byte NumRsp = 0;
        public byte[] ClassOfDevice = new byte[3];
        public byte[] ClockOffset = new byte[2];
        private sbyte _rssi;
        /// <summary>
        /// When built from bytes, this is hex with no separators, most significant byte first;
        /// otherwise it is the string the caller passed.
        /// </summary>
        public string bd_address
        {
            get { return _bd_address; }
        }
        public string device_name
        {
            get { return _device_name; }
            set { _device_name = value; }
        }
        /// <summary>
        /// Signed decimal text, e.g. raw byte 0xC4 gives "-60".
        /// </summary>
        public string RSSI
        {
            get { return _rssi.ToString(); }
        }
        public InquiryData153x(string device_name,string bd_addr, sbyte rssi)
        {
            _device_name = device_name;
            _bd_address = bd_addr;
            _rssi = rssi;
        }
        public InquiryData153x(byte[] data)
        {
            // At least 16 bytes are needed, so a record of exactly 15 bytes, header only, is
            // rejected too.
            if (data.Length <= 15)
            {
                throw new ArgumentException("Import data is less than 15 byte");
            }
            int startIdx = 0;
            Array.Copy(data, startIdx, BdAddrInBigEndian, 0, 6);
            // The address arrives least significant byte first, so bytes 01 02 03 04 05 06 become
            // the string 060504030201.
            Array.Reverse(BdAddrInBigEndian);
            _bd_address = DataConverter.byteArrayToHexString(BdAddrInBigEndian, "");
            PageScanRepetitionMode = data[0+startIdx+6];
            Reserved = data[0+startIdx+7];
            Array.Copy(data, 0+startIdx+8, this.ClassOfDevice, 0, 3);
            Array.Copy(data, 0 + startIdx + 11, this.ClockOffset, 0, 2);
            _rssi = (sbyte)data[0 + startIdx + 13];
            // Byte 14 is not read; variable fields start at offset 15.
            int parseIdx = startIdx + 15;
            while (parseIdx < data.Length)
            {
                // A field's length byte counts its type byte plus its data, so a zero length only
                // advances past itself.
                int fieldLength = data[parseIdx];
                parseIdx++;
                if (fieldLength != 0)
                {
                    if (parseIdx >= data.Length)
                    {
                        break;
                    }
                    int data_type_define = data[parseIdx];
                    parseIdx++;
                    if (parseIdx >= data.Length)
                    {
                        break;
                    }
                    // Types 0x09 and 0x08 hold a complete or a shortened name, and the shortened
                    // one gets an ellipsis; the first name found ends parsing.
                    if (data_type_define == 0x09 || data_type_define == 0x08)
                    {
                        // A name claiming more bytes than remain is cut to what is left, e.g.
                        // length 10 with 4 bytes after the type yields a 4-byte name.
                        if (fieldLength - 1 + parseIdx > data.Length) {  fieldLength = data.Length - parseIdx + 1; }
                        byte[] dattmparray = new byte[fieldLength - 1];
                        Array.Copy(data, parseIdx, dattmparray, 0, fieldLength - 1);
                        _device_name = System.Text.Encoding.UTF8.GetString(dattmparray);
                        if (data_type_define == 0x08)
                        {
                            _device_name = _device_name + "...";
                        }
                        break;
                    }
                    // Skips the field's data, e.g. length 3 moves past the 2 data bytes following
                    // the type.
                    parseIdx = parseIdx + fieldLength - 1; // except type
                }
            }
        }
        /// <summary>
        /// Stronger signal sorts first. Equal RSSI, and anything that is not an inquiry result,
        /// compares as 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is InquiryData153x)
            {
                InquiryData153x comparedata = obj as InquiryData153x;
                if (comparedata._rssi < this._rssi)
                {
                    return -1;
                }
                else if (comparedata._rssi == this._rssi) return 0;
                else return 1;
            }
            else return 0;
        }

    }
}
