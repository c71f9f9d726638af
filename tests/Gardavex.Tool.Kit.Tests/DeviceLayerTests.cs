/*
 * Exercises BtApiHandle against the device list that Devices.Use writes. Each test opens a handle
 * on the dongle port COM3, registers a callback that records every "filter|message" pair, and runs
 * an inquiry, NVR update, FOTA or NV-key call. It then checks the return codes, the recorded
 * messages and the device state read back through the same handle. Inquiry messages are
 * deserialized as ObserverMsgResult, and their "data" value becomes the byte payload that
 * InquiryData153x or InquiryData parses. The class is in the "Devices" collection, so xUnit does
 * not run it in parallel with FlowEngineTests, which also repoints the process-wide device file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Gardavex.Project._Controller;
using Gardavex.Project.FastConnectTool;
using Gardavex.Project.FotaTool;
using Gardavex.Utility;
using Xunit;

namespace Gardavex.Tool.Kit.Tests
{
    [Collection("Devices")]
    public class DeviceLayerTests
    {
        /// <summary>
        /// Four devices: the dongle on COM3 with one NV key, plus three devices reached through it.
        /// The last one has Powered='false', so the inquiry tests expect it to be left out and the
        /// connect tests expect it to be refused.
        /// </summary>
        private const string DEVICES =
            "<Device BdAddress='A0B0C0000003' Name='Dongle' FwVersion='D1' Port='COM3'>" +
            "  <NvKey Id='0x1813'>00</NvKey></Device>" +
            "<Device BdAddress='001122334455' Name='Earbud L' Rssi='-45' FwVersion='v1.0.0' />" +
            "<Device BdAddress='0011223344AA' Name='Headset' Rssi='-60' FwVersion='v1.0.0' />" +
            "<Device BdAddress='0011223344BB' Name='Off' Rssi='-30' Powered='false' />";

        /// <summary>
        /// Gets a handle from the BtApiManager singleton and asserts that COM3 opened, so a later
        /// failure cannot come from an unopened port. The callback joins filter and message with
        /// '|'. Tests split on that character or match whole strings such as "progress|100%". They
        /// read the list as soon as the call under test returns.
        /// </summary>
        private static BtApiHandle OpenDongle(List<string> messages, int command)
        {
            int id = BtApiManager.Inst.createHandle();
            BtApiHandle handle = BtApiManager.Inst.getHandleById(id);
            Assert.True(handle.openComport("COM3", "3000000", true, "h4"));
            handle.registerCallback(command, (filter, msg) => messages.Add(filter + "|" + msg));
            return handle;
        }

        /// <summary>
        /// The payload of an inquiry message as the OTA cells read it: hex after "0x", reversed.
        /// </summary>
        private static byte[] Payload(ObserverMsgResult result)
        {
            // Takes the first value whose key starts with "data" and drops its first two
            // characters. For example, "0x0A0B" becomes "0A0B", then bytes {0x0A,0x0B}, then
            // {0x0B,0x0A} after the reversal below. First throws if no such key exists.
            string hex = result.ValueList.First(v => v.Key.StartsWith("data")).Value.Substring(2);
            byte[] data = DataConverter.hexStringToByteArray(hex);
            Array.Reverse(data);
            return data;
        }

        [Fact]
        public void InquiryNew_ReportsPoweredDevicesInTheAirThenCompletes()
        {
            // Reloads the device list before the handle opens COM3, so the port and every device
            // the asserts name come from DEVICES.
            Devices.Use(DEVICES);
            List<string> messages = new List<string>();
            BtApiHandle handle = OpenDongle(messages, BtApiCommand.RACE_AIR_DONGLE_INQUIRY);

            handle.inquiry_new();

            // Each entry is "filter|msg". Element 1 after the split is the XML, whose root element
            // is "Result".
            List<ObserverMsgResult> results = messages.Select(m => XmlSerializeHelper.Deserialize<ObserverMsgResult>(m.Split('|')[1], "Result")).ToList();
            // Only indication messages carry a device. The expected order is DEVICES order with
            // the dongle and the unpowered device absent, and RSSI comes back as the text of the
            // Rssi attribute.
            List<InquiryData153x> found = results.Where(r => r.Name == "RACE_AIR_DONGLE_INQUIRY_INDICATION").Select(r => new InquiryData153x(Payload(r))).ToList();
            Assert.Equal(new[] { "001122334455", "0011223344AA" }, found.Select(d => d.bd_address));
            Assert.Equal(new[] { "Earbud L", "Headset" }, found.Select(d => d.device_name));
            Assert.Equal(new[] { "-45", "-60" }, found.Select(d => d.RSSI));
            Assert.Equal("RACE_AIR_DONGLE_INQUIRY_COMPELTE", results.Last().Name);
        }

        [Fact]
        public void Inquiry_OldLayoutParsesThroughInquiryData()
        {
            Devices.Use(DEVICES);
            List<string> messages = new List<string>();
            // Registers command 2, under which the old-layout inquiry messages arrive in this
            // list.
            BtApiHandle handle = OpenDongle(messages, 2);

            handle.inquiry();

            List<ObserverMsgResult> results = messages.Select(m => XmlSerializeHelper.Deserialize<ObserverMsgResult>(m.Split('|')[1], "Result")).ToList();
            // The older InquiryData layout parses the same reversed payload that InquiryData153x
            // reads.
            InquiryData first = new InquiryData(Payload(results[0]));
            Assert.Equal("InquiryResult", results[0].Name);
            Assert.Equal("001122334455", first.bd_address);
            Assert.Equal("Earbud L", first.device_name);
            Assert.Equal("-45", first.RSSI);
            Assert.Equal("InquiryFinished", results.Last().Name);
        }

        [Fact]
        public void UpdateNvr_WritesTheDeviceNameKeysAndLoadNvAsNvrFileWritesThemBack()
        {
            Devices.Use(DEVICES);
            List<string> messages = new List<string>();
            BtApiHandle handle = OpenDongle(messages, BtApiCommand.RACE_AIR_DONGLE_INQUIRY);
            // as OtaByDongleNewToolCell.writeDevnameNvr writes it
            byte[] name = Encoding.UTF8.GetBytes("New Name");
            string nvr = Devices.TempFile("ota.nvr");
            // Writes one "&0xKEY = HEX" line per key, ending in CRLF. Both keys get the same eight
            // UTF-8 bytes of "New Name", which are 4E6577204E616D65 in hex.
            File.WriteAllText(nvr, "&0xF202 = " + DataConverter.byteArrayToHexString(name) + "\r\n&0xF203 = " + DataConverter.byteArrayToHexString(name) + "\r\n");

            Assert.Equal(0, handle.updateNvr(nvr, "001122334455", true, true, 0));

            // Reads after connecting, because nvkeyReadFullKey reads the connected device's keys
            // rather than the dongle's, as DongleNvkeys_ActOnTheDongleWhenNoDeviceIsConnected
            // shows.
            Assert.Equal(0, handle.ConnectDeviceByDongle("001122334455"));
            Assert.Equal(name, handle.nvkeyReadFullKey(0xF202));
            Assert.Equal(name, handle.nvkeyReadFullKey(0xF203));
            string backup = Devices.TempFile("backup.nvr");
            // Dumps the connected device's keys in the same "&0xKEY = HEX" form. Exactly two lines
            // are expected because Earbud L has no NvKey elements in DEVICES.
            handle.loadNvAsNvrFile(backup);
            Assert.Equal(new[] { "&0xF202 = " + DataConverter.byteArrayToHexString(name), "&0xF203 = " + DataConverter.byteArrayToHexString(name) },
                File.ReadAllLines(backup));
            // TempFile gives a path in a fresh empty directory, so the file does not exist and
            // updateNvr returns -1.
            Assert.Equal(-1, handle.updateNvr(Devices.TempFile("missing.nvr"), "001122334455", true, true, 0));

            // a rescan reports the new name
            handle.inquiry_new();
            // messages[0] is taken as the first inquiry indication, so nothing may have been
            // recorded under this command before inquiry_new.
            ObserverMsgResult first = XmlSerializeHelper.Deserialize<ObserverMsgResult>(messages[0].Split('|')[1], "Result");
            Assert.Equal("New Name", new InquiryData153x(Payload(first)).device_name);
        }

        [Fact]
        public void CreateHandle_GivesADestroyedHandlesIdBack()
        {
            int first = BtApiManager.Inst.createHandle();
            int middle = BtApiManager.Inst.createHandle();
            int last = BtApiManager.Inst.createHandle();
            // Frees the middle id so the next createHandle can reuse it instead of issuing a
            // fourth id.
            BtApiManager.Inst.destroyHandle(middle);

            Assert.Equal(middle, BtApiManager.Inst.createHandle());
            // Destroys all three handles, including the one that reused the freed id.
            foreach (int id in new[] { first, middle, last })
            {
                BtApiManager.Inst.destroyHandle(id);
            }
        }

        [Fact]
        public void StartFota_ReportsVersionsWritesTheImagesAndFinalAction2PowersOff()
        {
            Devices.Use(DEVICES);
            List<string> messages = new List<string>();
            BtApiHandle handle = OpenDongle(messages, BtApiCommand.RACE_AIR_DONGLE_UPGRADE);
            // The version reported after the update is this file name without ".bin".
            string package = Devices.TempFile("v2.0.0_FotaPackage.bin");
            File.WriteAllBytes(package, new byte[] { 1, 2, 3, 4 });
            string file_system = Devices.TempFile("FileSystem.bin");
            File.WriteAllBytes(file_system, new byte[] { 9, 8 });

            int result = handle.startFota(package, file_system, "001122334455", true, true, "", "", false, "", false, "", 2);

            Assert.Equal(0, result);
            // "v1.0.0" is the FwVersion attribute of Earbud L in DEVICES.
            Assert.Contains("OriginalFwVersion|v1.0.0", messages);
            Assert.Contains("PresentFwVersion|v2.0.0_FotaPackage", messages);
            Assert.Contains("progress|100%", messages);
            // final action 2 powered it off
            Assert.NotEqual(0, handle.ConnectDeviceByDongle("001122334455"));

            // With final action 0, the Headset is still reachable after its update.
            Assert.Equal(0, handle.ConnectDeviceByDongle("0011223344AA"));
            Assert.Equal(0, handle.startFota(package, "", "0011223344AA", true, true, "", "", false, "", false, "", 0));
            Assert.Equal(0, handle.ConnectDeviceByDongle("0011223344AA"));
            string dump = Devices.TempFile("dump.bin");
            // Reads six bytes from offset 0. They must be the four package bytes followed by 0xFF
            // where nothing was written, because no file-system image was given this time.
            Assert.Equal(0, handle.readFlash(dump, 0, 6, 1));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0xFF }, File.ReadAllBytes(dump));
            string version = "";
            Assert.True(handle.queryFwVersion(ref version));
            Assert.Equal("v2.0.0_FotaPackage", version);
        }

        [Fact]
        public void FailureValues_UnknownOrOffAddressMissingFileAndNoDeviceOnPort()
        {
            Devices.Use(DEVICES);
            BtApiHandle handle = OpenDongle(new List<string>(), BtApiCommand.RACE_AIR_DONGLE_UPGRADE);

            // Covers an address absent from DEVICES, the unpowered device, and a package path in
            // an empty directory.
            Assert.NotEqual(0, handle.ConnectDeviceByDongle("FFFFFFFFFFFF"));
            Assert.NotEqual(0, handle.ConnectDeviceByDongle("0011223344BB"));
            Assert.NotEqual(0, handle.startFota(Devices.TempFile("none.bin"), "", "001122334455", true, true, "", "", false, "", false, "", 0));

            BtApiHandle other = BtApiManager.Inst.getHandleById(BtApiManager.Inst.createHandle());
            // COM99 has no device in DEVICES, so the port fails to open. After that, the key read
            // gives null and the connect fails.
            Assert.False(other.openComport("COM99", "3000000", true, "h4"));
            Assert.Null(other.nvkeyReadFullKey(0x1813));
            Assert.NotEqual(0, other.ConnectDeviceByDongle("001122334455"));
        }

        [Fact]
        public void DongleNvkeys_ActOnTheDongleWhenNoDeviceIsConnected()
        {
            Devices.Use(DEVICES);
            BtApiHandle handle = OpenDongle(new List<string>(), BtApiCommand.RACE_AIR_DONGLE_UPGRADE);

            // OtaByDongleSetting's Set_Dongle_UUID
            handle.nvkeyWriteFullKey(0x1814, DataConverter.hexStringToByteArray("01" + "00112233445566778899AABBCCDDEEFF"));
            // After the reset the dongle still reads key 0x1813 as {0} from DEVICES and keeps the
            // 17 bytes written to 0x1814.
            handle.FcdMCSyncAgentFactoryReset();

            Assert.Equal(new byte[] { 0 }, handle.nvkeyReadFullKey(0x1813));
            Assert.Equal(17, handle.nvkeyReadFullKey(0x1814).Length);
            Assert.True(handle.change_dongle_bda("0123456789AB"));
            Assert.Equal(0, handle.ConnectDeviceByDongle("001122334455"));
            // Once a device is connected, reads go to that device, which has no 0x1813 key, so the
            // read returns null.
            Assert.Null(handle.nvkeyReadFullKey(0x1813));
        }

        [Fact]
        public void ShippedOtaDescription_DeserializesWithEveryElement()
        {
            // The description is read from the OtaTool folder in the test output directory.
            string xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "OtaTool", "OtaByDongleDescription.xml"));

            OtaByDongleDescription description = XmlSerializeHelper.Deserialize<OtaByDongleDescription>(xml, "OtaByDongleDescription");

            Assert.All(new[] { description.ota_package_bin, description.ota_file_system_bin, description.nvr, description.DevName,
                description.FilterDevName, description.PreVersion, description.PostVersion }, Assert.NotNull);
            // SplitCount must be 1, 2 or 4. SplitCountNew also allows 8.
            Assert.Contains(description.SplitCount, new[] { 1, 2, 4 });
            Assert.Contains(description.SplitCountNew, new[] { 1, 2, 4, 8 });
            Assert.False(description.CellBindingData.IsUseCustomXaml);
            Assert.False(string.IsNullOrEmpty(description.DongleComport));
            Assert.True(description.InquiryMaxCount > 0);
        }
    }
}
