/*
 * Checks the start-up plumbing: ConsoleArgument parsing of a command name and dash options, and
 * the shipped entrance description. The description is checked against the child-node order
 * App.OnStartup relies on and against the types defined in Gardavex.Tool.Kit.dll. The tests also
 * cover lookup of an entrance by console flag, ObserverMsgResult deserialization, DataConverter
 * hex conversion and the PrivilegeState name pairs. Type names are read with
 * System.Reflection.Metadata, which reads the PE metadata without loading the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Xml;
using Gardavex.Console;
using Gardavex.Project;
using Gardavex.Project.FastConnectTool;
using Gardavex.UI.XML;
using Gardavex.Utility;
using Xunit;

namespace Gardavex.Tool.Kit.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Loads the shipped file both as raw XML, to compare node order, and as the deserialized
        /// EntranceDescription.
        /// </summary>
        private static EntranceDescription LoadShipped(out XmlDocument doc)
        {
            doc = new XmlDocument();
            doc.Load(Path.Combine(AppContext.BaseDirectory, EntranceDescription.ENTRANCE_DESCRIPTION_FILE_NAME));
            return XmlSerializeHelper.Deserialize<EntranceDescription>(doc, "EntranceDescription");
        }

        [Fact]
        public void ConsoleArgument_ReadsCommandOptionsAndBareFlags()
        {
            // A bare flag such as "-auto-start" is stored under its name without the dash, with
            // value "". "-flow_setting_path" takes the argument after it as its value.
            ConsoleArgument args = ConsoleArgument.CreateConsoleObject(new[] { "mp1_1", "-auto-start", "-flow_setting_path", "MpTool/x.xml" });

            Assert.Equal("mp1_1", args.command_name);
            Assert.Equal("", args.options["auto-start"]);
            Assert.Equal("MpTool/x.xml", args.options["flow_setting_path"]);
            // An empty argument array gives null rather than an object.
            Assert.Null(ConsoleArgument.CreateConsoleObject(new string[0]));
        }

        [Fact]
        public void ShippedEntranceList_HasEveryToolInFileOrderWithItsWindowClass()
        {
            XmlDocument doc;
            EntranceDescription entrances = LoadShipped(out doc);

            Assert.Equal(9, entrances.entrance_infor.Count);
            for (int i = 0; i < entrances.entrance_infor.Count; i++)
            {
                // App.OnStartup takes child node i for entrance i.
                Assert.Equal(entrances.entrance_infor[i].title, doc.DocumentElement.ChildNodes[i]["title"].InnerText);
                Assert.Equal("Gardavex.Tool.Kit.dll", entrances.entrance_infor[i].dll_path);
            }
            // Every console flag must be distinct, so a FindIndex lookup by flag matches one
            // entrance at most.
            Assert.Equal(entrances.entrance_infor.Count, entrances.entrance_infor.Select(e => e.console_flag).Distinct().Count());

            HashSet<string> types = new HashSet<string>();
            using (FileStream stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Gardavex.Tool.Kit.dll")))
            using (PEReader pe = new PEReader(stream))
            {
                MetadataReader reader = pe.GetMetadataReader();
                foreach (TypeDefinitionHandle handle in reader.TypeDefinitions)
                {
                    TypeDefinition type = reader.GetTypeDefinition(handle);
                    // Builds "Namespace.Name" for each type definition, which class_name must
                    // match exactly.
                    types.Add(reader.GetString(type.Namespace) + "." + reader.GetString(type.Name));
                }
            }
            Assert.All(entrances.entrance_infor, e => Assert.Contains(e.class_name, types));
        }

        [Fact]
        public void ConsoleFlag_FindsItsEntranceAndAnUnknownFlagNone()
        {
            XmlDocument doc;
            EntranceDescription entrances = LoadShipped(out doc);
            ConsoleArgument known = ConsoleArgument.CreateConsoleObject(new[] { "mcsync_pairing" });
            ConsoleArgument unknown = ConsoleArgument.CreateConsoleObject(new[] { "no_such_tool" });

            int index = entrances.entrance_infor.FindIndex(ei => ei.console_flag == known.command_name);

            Assert.Equal("Gardavex.Project.MCSyncPairingWindow", entrances.entrance_infor[index].class_name);
            // FindIndex returns -1 when no entrance has the flag.
            Assert.Equal(-1, entrances.entrance_infor.FindIndex(ei => ei.console_flag == unknown.command_name));
        }

        [Fact]
        public void ObserverResultMessage_DeserializesAsTheCellsReadIt()
        {
            // The Value is kept as text with its "0x" prefix; Payload in DeviceLayerTests strips
            // that prefix.
            string msg = "<Result><Name>InquiryResult</Name><ValueList><ObserverMsgValueClass><Key>data1</Key><Value>0x0A0B</Value></ObserverMsgValueClass></ValueList></Result>";

            ObserverMsgResult result = XmlSerializeHelper.Deserialize<ObserverMsgResult>(msg, "Result");

            Assert.Equal("InquiryResult", result.Name);
            Assert.Equal("data1", result.ValueList.Single().Key);
            Assert.Equal("0x0A0B", result.ValueList.Single().Value);
        }

        [Fact]
        public void DataConverter_HexBothWays()
        {
            Assert.Equal("0AFF10", DataConverter.byteArrayToHexString(new byte[] { 0x0A, 0xFF, 0x10 }));
            // The optional second argument is placed between bytes.
            Assert.Equal("0A-FF", DataConverter.byteArrayToHexString(new byte[] { 0x0A, 0xFF }, "-"));
            // Lower-case hex digits are accepted.
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, DataConverter.hexStringToByteArray("0aFF10"));
        }

        [Fact]
        public void PrivilegeSentByEachWindow_IsTheOneItsGroupsTest()
        {
            // window sends -> group tests
            Assert.Equal(PrivilegeState.Administrator, PrivilegeState.Admin);
            // Each pair checks that the name a window sends equals the value its group tests for.
            // The two NotEqual checks at the end keep User and Super distinct from Normal.
            Assert.Equal(PrivilegeState.Standard, PrivilegeState.User);
            Assert.Equal(PrivilegeState.Login, PrivilegeState.omp);
            Assert.Equal(PrivilegeState.Logout, PrivilegeState.normal);
            Assert.Equal(PrivilegeState.HighLevel, PrivilegeState.AdminLogin);
            Assert.Equal(PrivilegeState.LowLevel, PrivilegeState.NotLogin);
            Assert.Equal(PrivilegeState.Super, PrivilegeState.AdminLogin);
            Assert.Equal(PrivilegeState.Supervisor, PrivilegeState.AdminLogin);
            Assert.Equal(PrivilegeState.Operator, PrivilegeState.NotLogin);
            Assert.Equal(PrivilegeState.Engineer, PrivilegeState.EngineerModeRepeatOn);
            Assert.Equal(PrivilegeState.Normal, PrivilegeState.EngineerModeRepeatOff);
            Assert.NotEqual(PrivilegeState.User, PrivilegeState.Normal);
            Assert.NotEqual(PrivilegeState.Super, PrivilegeState.Normal);
        }
    }
}
