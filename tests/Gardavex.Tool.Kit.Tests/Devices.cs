/*
 * Devices.Use wraps the given Device elements in a Devices root and writes them to a uniquely
 * named temp file. It then points the SimulatedDevices.DEVICES_FILE_VARIABLE environment variable
 * at that file and calls Reload. UseDefault clears the variable before reloading. TempFile returns
 * a path inside a new empty directory, so the file does not exist yet and the same name can be
 * requested repeatedly.
 */
using System;
using System.IO;
using BtApiLib;

namespace Gardavex.Tool.Kit.Tests
{
    /// <summary>
    /// Points the device stand-in at a devices file the test writes, or back at its default one.
    /// </summary>
    internal static class Devices
    {
        public static void Use(string devices_xml)
        {
            string path = Path.Combine(Path.GetTempPath(), "gvx-devices-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, "<Devices>" + devices_xml + "</Devices>");
            Environment.SetEnvironmentVariable(SimulatedDevices.DEVICES_FILE_VARIABLE, path);
            SimulatedDevices.Reload();
        }

        public static void UseDefault()
        {
            Environment.SetEnvironmentVariable(SimulatedDevices.DEVICES_FILE_VARIABLE, null);
            SimulatedDevices.Reload();
        }

        public static string TempFile(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "gvx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
    }
}
