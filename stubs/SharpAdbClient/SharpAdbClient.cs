// Replacement for the SharpAdbClient package, which NuGet does not serve here: only the members that
// MiniLoader calls, each handing its work on to the adb program whose path AdbServer.StartServer was given.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SharpAdbClient
{
    public enum StartServerResult { Started }

    public class AdbServer
    {
        static string adbPath;

        /// <summary>
        /// This ignores restartServerIfNewer and always returns Started, whereas SharpAdbClient
        /// compares adb versions and can also report AlreadyRunning or RestartedOutdatedDaemon.
        /// </summary>
        public StartServerResult StartServer(string adbPath, bool restartServerIfNewer)
        {
            AdbServer.adbPath = adbPath;
            Run("start-server");
            return StartServerResult.Started;
        }

        // Runs adb with these arguments and returns what it printed; throws with adb's message when it fails.
        internal static string Run(string arguments)
        {
            var startInfo = new ProcessStartInfo(adbPath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    throw new Exception(output.Trim());
                }

                return output;
            }
        }
    }

    public class DeviceData
    {
        public string Serial { get; set; }
        public string Model { get; set; }
    }

    public class AdbClient
    {
        public List<DeviceData> GetDevices()
        {
            var devices = new List<DeviceData>();

            foreach (string line in AdbServer.Run("devices -l").Split('\n'))
            {
                string[] fields = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                if (fields.Length > 1 && fields[1] == "device")
                {
                    var device = new DeviceData { Serial = fields[0] };

                    foreach (string field in fields)
                    {
                        if (field.StartsWith("model:"))
                        {
                            device.Model = field.Substring("model:".Length);
                        }
                    }

                    devices.Add(device);
                }
            }

            return devices;
        }
    }
}

namespace SharpAdbClient.DeviceCommands
{
    public class PackageManager
    {
        DeviceData device;

        /// <summary>
        /// The client and thirdPartyOnly are ignored; only the device is kept.
        /// </summary>
        public PackageManager(AdbClient client, DeviceData device, bool thirdPartyOnly)
        {
            this.device = device;
        }

        public void InstallPackage(string packageFilePath, bool reinstall)
        {
            string output = AdbServer.Run("-s " + device.Serial + " install " + (reinstall ? "-r " : "") + "\"" + packageFilePath + "\"");

            // Failure raises a plain Exception holding adb's output, where SharpAdbClient throws
            // PackageInstallationException.
            if (!output.Contains("Success"))
            {
                throw new Exception(output.Trim());
            }
        }
    }
}
