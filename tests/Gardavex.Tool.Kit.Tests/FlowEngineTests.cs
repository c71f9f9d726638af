/*
 * Drives MpFlowRunner end to end on flow-setting XML the tests write themselves. WriteFlowFile
 * builds a FlowSetting document with environments, barcode addresses, a FlashBin path and a task
 * list, and loads it through FlowSettingFile. Run hands the file to a runner whose attendant and
 * ExtendMpFlowData result setter it supplies. Tests check each environment's state, addresses and
 * task text, then open a DUT's port on a new handle to read back NV keys and flash. The class is
 * in the "Devices" collection with DeviceLayerTests because both change the process-wide device
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Gardavex.Project;
using Gardavex.Project._Controller;
using Gardavex.Project.MpTool;
using Gardavex.Project.MpTool.UiSource;
using Gardavex.Utility;
using Xunit;

namespace Gardavex.Tool.Kit.Tests
{
    [Collection("Devices")]
    public class FlowEngineTests
    {
        /// <summary>
        /// Each device sits on its own port and holds its own address in key 0xF100; only COM11
        /// also has 0xF101. DUT_3 on COM13 is never enabled for writing, so it later reads its
        /// original address back. COM21 and COM22 serve the pair test.
        /// </summary>
        private const string DEVICES =
            "<Device BdAddress='002233000011' Port='COM11'><NvKey Id='0xF100'>002233000011</NvKey><NvKey Id='0xF101'>C02233000011</NvKey></Device>" +
            "<Device BdAddress='002233000012' Port='COM12'><NvKey Id='0xF100'>002233000012</NvKey></Device>" +
            "<Device BdAddress='002233000013' Port='COM13'><NvKey Id='0xF100'>002233000013</NvKey></Device>" +
            "<Device BdAddress='004455000021' Port='COM21'><NvKey Id='0xF100'>004455000021</NvKey></Device>" +
            "<Device BdAddress='004455000022' Port='COM22'><NvKey Id='0xF100'>004455000022</NvKey></Device>";

        /// <summary>
        /// Created once on first use and shared by every flow file the tests write. Its three bytes
        /// AA BB CC are what the flash check reads back.
        /// </summary>
        private static string firmware;

        /// <summary>
        /// from_barcode becomes "yes" or "no" in BT3AddressFromBarCode, and flash_bin replaces the
        /// shared firmware path, for example with a missing file. A task list such as
        /// "FlashDownload,WriteBdAddress" becomes one Task element per comma-separated name, in
        /// order.
        /// </summary>
        private static FlowSettingFile WriteFlowFile(string environments, string barcodes, string tasks, bool from_barcode = true, string flash_bin = null)
        {
            if (firmware == null)
            {
                firmware = Devices.TempFile("fw.bin");
                File.WriteAllBytes(firmware, new byte[] { 0xAA, 0xBB, 0xCC });
            }
            string path = Devices.TempFile("flow.xml");
            File.WriteAllText(path,
                "<FlowSetting><Environments>" + environments + "</Environments>" +
                "<Managers><BdAddressManager><BT3AddressFromBarCode>" + (from_barcode ? "yes" : "no") + "</BT3AddressFromBarCode>" +
                "<BarCodeMode_AutoStart>no</BarCodeMode_AutoStart><BarCode>" + barcodes + "</BarCode></BdAddressManager></Managers>" +
                "<UnifiedInput><FlashBin>" + (flash_bin ?? firmware) + "</FlashBin><FlashBin_device_name /><FlashBin_BD_address /></UnifiedInput>" +
                "<Flow>" + string.Concat(tasks.Split(',').Select(t => "<Task>" + t + "</Task>")) + "</Flow></FlowSetting>");
            FlowSettingFile file = new FlowSettingFile();
            file.LoadFlowSettingFile(path);
            return file;
        }

        /// <summary>
        /// Runs the file as the station groups do: Attendant1_8 and an ExtendMpFlowData.
        /// </summary>
        private static ExtendMpFlowData Run(FlowSettingFile file, List<string> events = null, IAttendant attendant = null)
        {
            ExtendMpFlowData data = new ExtendMpFlowData();
            // Uses every environment element's name, so disabled ones such as DUT_3 also get a
            // datas entry and stay Standby.
            data.CreateEnviList(file.environments.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            if (events != null)
            {
                // The handlers lock the shared list so start and stop events raised for different
                // environments at the same time cannot corrupt it.
                data.MpStartEvent += name => { lock (events) events.Add("start " + name); };
                data.MpStopEvent += name => { lock (events) events.Add("stop " + name); };
            }
            // Uses Attendant1_8 unless a test passes its own attendant.
            MpFlowRunner runner = new MpFlowRunner { attendant = attendant ?? new Attendant1_8() };
            runner.SetFlowSettingFile(file);
            runner.MpResultSetter = data;
            // Callers read data as soon as Run returns.
            runner.Run();
            return data;
        }

        private static BtApiHandle OnPort(string port)
        {
            BtApiHandle handle = BtApiManager.Inst.getHandleById(BtApiManager.Inst.createHandle());
            // Opens the port on a new handle after the run to inspect what the flow left on that
            // device.
            Assert.True(handle.openComport(port, "921600", false, "h4"));
            return handle;
        }

        [Fact]
        public void TwoEnabledDuts_FlashAndWriteTheBarcodeAddress_DisabledDutUntouched()
        {
            Devices.Use(DEVICES);
            FlowSettingFile file = WriteFlowFile(
                "<DUT_1 IsEnable='True' Port='COM11' /><DUT_2 IsEnable='True' Port='COM12' /><DUT_3 IsEnable='False' Port='COM13' />",
                "<DUT_1>A1B2C3D4E5F6</DUT_1><DUT_2>0a0b0c0d0e0f</DUT_2><DUT_3>111111111111</DUT_3>",
                "FlashDownload,WriteBdAddress");
            List<string> events = new List<string>();

            ExtendMpFlowData data = Run(file, events);

            Assert.Equal(MpState.Pass, data.datas["DUT_1"].mp_state);
            Assert.Equal(MpState.Pass, data.datas["DUT_2"].mp_state);
            Assert.Equal("A1B2C3D4E5F6", data.datas["DUT_1"].bd_addr);
            // The barcode is stored upper-cased, so "0a0b0c0d0e0f" becomes "0A0B0C0D0E0F".
            Assert.Equal("0A0B0C0D0E0F", data.datas["DUT_2"].bd_addr);
            // Sorting puts the starts before the stops, each alphabetical. The assert therefore
            // checks which events occurred and that DUT_3 got none, not how they interleaved.
            Assert.Equal(new[] { "start DUT_1", "start DUT_2", "stop DUT_1", "stop DUT_2" }, events.OrderBy(e => e.Split(' ')[0] == "stop").ThenBy(e => e));
            Assert.Equal(MpState.Standby, data.datas["DUT_3"].mp_state);

            BtApiHandle dut1 = OnPort("COM11");
            // DUT_1's address key now holds its barcode rather than 002233000011.
            Assert.Equal("A1B2C3D4E5F6", DataConverter.byteArrayToHexString(dut1.nvkeyReadFullKey(MpFlowRunner.NVKEY_BD_ADDRESS)));
            string dump = Devices.TempFile("dump.bin");
            dut1.readFlash(dump, 0, 3, 1);
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, File.ReadAllBytes(dump));
            BtApiHandle dut3 = OnPort("COM13");
            Assert.Equal("002233000013", DataConverter.byteArrayToHexString(dut3.nvkeyReadFullKey(MpFlowRunner.NVKEY_BD_ADDRESS)));
            // A one-byte read of 0xFF shows the disabled DUT was never flashed.
            dut3.readFlash(dump, 0, 1, 1);
            Assert.Equal(new byte[] { 0xFF }, File.ReadAllBytes(dump));
        }

        [Fact]
        public void BadBarcodeAndPortWithoutDevice_FailThatDutOnly()
        {
            Devices.Use(DEVICES);
            // DUT_2's barcode contains 'G', which is not a hex digit, and COM77 has no device.
            FlowSettingFile file = WriteFlowFile(
                "<DUT_1 IsEnable='True' Port='COM11' /><DUT_2 IsEnable='True' Port='COM12' /><DUT_3 IsEnable='True' Port='COM77' />",
                "<DUT_1>A1B2C3D4E5F6</DUT_1><DUT_2>A1B2C3D4E5G6</DUT_2><DUT_3>A1B2C3D4E5F7</DUT_3>",
                "WriteBdAddress,ReadBdAddress");

            ExtendMpFlowData data = Run(file);

            Assert.Equal(MpState.Pass, data.datas["DUT_1"].mp_state);
            // le_addr is the value of DUT_1's 0xF101 key, read by ReadBdAddress. DUT_1 passes even
            // though the other two DUTs fail.
            Assert.Equal("C02233000011", data.datas["DUT_1"].le_addr);
            Assert.Equal(MpState.Fail, data.datas["DUT_2"].mp_state);
            // The failing DUT's mp_task text names the bad barcode or the port.
            Assert.Contains("A1B2C3D4E5G6", data.datas["DUT_2"].mp_task);
            Assert.Equal(MpState.Fail, data.datas["DUT_3"].mp_state);
            Assert.Contains("COM77", data.datas["DUT_3"].mp_task);
        }

        /// <summary>
        /// Records each hook call and lets every task start, but returns false after each one. With
        /// two ReadBdAddress tasks, only the first runs and the environment fails.
        /// </summary>
        private class RefuseAfter : IAttendant
        {
            public List<string> calls = new List<string>();
            public bool BeforeRunTask(string dut_id, string task_name, BtApiHandle handle) { calls.Add("before " + task_name); return true; }
            public bool AfterRunTask(string dut_id, string task_name, int return_code, BtApiHandle handle) { calls.Add("after " + task_name + " " + return_code); return false; }
        }

        [Fact]
        public void MissingFirmwareUnknownTaskAndRefusingAttendant_FailTheEnvironment()
        {
            Devices.Use(DEVICES);
            string environments = "<DUT_1 IsEnable='True' Port='COM11' />";

            // Barcodes are empty and from_barcode is off, so only the missing FlashBin file, the
            // unknown task name and the attendant can cause each failure.
            ExtendMpFlowData missing = Run(WriteFlowFile(environments, "", "FlashDownload", false, Devices.TempFile("gone.bin")));
            ExtendMpFlowData unknown = Run(WriteFlowFile(environments, "", "ReadBdAddress,SelfDestruct", false));
            RefuseAfter attendant = new RefuseAfter();
            ExtendMpFlowData refused = Run(WriteFlowFile(environments, "", "ReadBdAddress,ReadBdAddress", false), null, attendant);

            Assert.Equal(MpState.Fail, missing.datas["DUT_1"].mp_state);
            Assert.Contains("gone.bin", missing.datas["DUT_1"].mp_task);
            Assert.Equal(MpState.Fail, unknown.datas["DUT_1"].mp_state);
            Assert.Contains("SelfDestruct", unknown.datas["DUT_1"].mp_task);
            Assert.Equal(MpState.Fail, refused.datas["DUT_1"].mp_state);
            // A single before/after pair shows that the second task never started; the first
            // returned 0.
            Assert.Equal(new[] { "before ReadBdAddress", "after ReadBdAddress 0" }, attendant.calls);
        }

        [Fact]
        public void PairEnvironment_PairsAndUnpairsWithResultsPerSide()
        {
            Devices.Use(DEVICES);
            // A pair environment uses PortL and PortR instead of Port.
            string environments = "<Pair_1 IsEnable='True' PortL='COM21' PortR='COM22' />";

            ExtendMpFlowData paired = Run(WriteFlowFile(environments, "", "ReadBdAddress,Pairing", false));

            ExtendMpFlowData.ExtendMpFlowDataInner pair = paired.datas["Pair_1"];
            Assert.Equal(MpState.Pass, pair.mp_state);
            Assert.Equal("004455000021", pair.bd_addr_l);
            Assert.Equal("004455000022", pair.bd_addr_r);
            // With two tasks, results 1 and 2 are filled on both sides and result 3 stays empty.
            Assert.Equal(new[] { "Pass", "Pass", "Pass", "Pass" }, new[] { pair.result_1_l, pair.result_1_r, pair.result_2_l, pair.result_2_r });
            Assert.Equal("", pair.result_3_l);
            // Each side's partner key holds the other side's address.
            Assert.Equal("004455000022", DataConverter.byteArrayToHexString(OnPort("COM21").nvkeyReadFullKey(MpFlowRunner.NVKEY_PARTNER_ADDRESS)));
            Assert.Equal("004455000021", DataConverter.byteArrayToHexString(OnPort("COM22").nvkeyReadFullKey(MpFlowRunner.NVKEY_PARTNER_ADDRESS)));

            ExtendMpFlowData unpaired = Run(WriteFlowFile(environments, "", "UnPairing", false));

            Assert.Equal(MpState.Pass, unpaired.datas["Pair_1"].mp_state);
            Assert.Equal("Pass", unpaired.datas["Pair_1"].result_1_r);
            // After UnPairing, the partner key reads back empty rather than null.
            Assert.Empty(OnPort("COM21").nvkeyReadFullKey(MpFlowRunner.NVKEY_PARTNER_ADDRESS));
        }

        [Fact]
        public void FlowSettingEdit_SurvivesSaveAndReload()
        {
            FlowSettingFile file = WriteFlowFile("<DUT_1 IsEnable='True' Port='COM11' />", "<DUT_1 />", "ReadBdAddress");
            // Edits the loaded XmlNodes directly. SaveSettingToFile writes them to
            // last_load_flow_setting_path, which the reload then uses.
            file.managers.SelectSingleNode("BdAddressManager/BarCode/DUT_1").InnerText = "AABBCCDDEEFF";
            ((XmlElement)file.environments.FirstChild).SetAttribute("IsEnable", bool.FalseString);

            file.SaveSettingToFile();
            FlowSettingFile reloaded = new FlowSettingFile();
            reloaded.LoadFlowSettingFile(file.last_load_flow_setting_path);

            Assert.Equal("AABBCCDDEEFF", reloaded.managers.SelectSingleNode("BdAddressManager/BarCode/DUT_1").InnerText);
            Assert.Equal("False", ((XmlElement)reloaded.environments.FirstChild).GetAttribute("IsEnable"));
            // Assert.Throws requires exactly System.Exception, not a subtype.
            Assert.Throws<Exception>(() => new FlowSettingFile().LoadFlowSettingFile(Devices.TempFile("none.xml")));
        }

        [Fact]
        public void EveryShippedFlowFile_PassesOnTheDefaultDevices()
        {
            Devices.UseDefault();
            string[] paths = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "MpTool"), "*.xml");
            // Exactly 20 shipped flow files are expected, so adding or removing one means changing
            // this count.
            Assert.Equal(20, paths.Length);

            foreach (string path in paths)
            {
                FlowSettingFile file = new FlowSettingFile();
                file.LoadFlowSettingFile(path);
                int n = 0;
                foreach (XmlNode barcode in file.managers.SelectSingleNode("BdAddressManager/BarCode").ChildNodes)
                {
                    // Gives each barcode a distinct address in document order, A0A0A0A0A001,
                    // A0A0A0A0A002 and so on, replacing whatever the file ships with.
                    barcode.InnerText = "A0A0A0A0A0" + (++n).ToString("X2");
                }
                // MpTool1_1's data: entries and mp_state by position
                MpFlowData data = new MpFlowData();
                data.SetFlowSettingFile(file);
                MpFlowRunner runner = new MpFlowRunner { attendant = new Attendant1_1(), MpResultSetter = data };
                runner.SetFlowSettingFile(file);

                runner.Run();

                List<string> enabled = file.environments.ChildNodes.Cast<XmlElement>().Where(e => e.GetAttribute("IsEnable") == "True").Select(e => e.Name).ToList();
                Assert.NotEmpty(enabled);
                // The failure message names the file, the environment and its mp_task text.
                Assert.All(enabled, name => Assert.True(data.datas[name].mp_state == MpState.Pass, path + " " + name + ": " + data.datas[name].mp_task));
                // Every entry in the positional mp_state list must also be Pass.
                Assert.All(data.mp_state, state => Assert.Equal(MpState.Pass, state));
            }
        }
    }
}
