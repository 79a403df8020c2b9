// Stand-in for adb and the headsets plugged into it: answers, in adb's formats, the calls that
// stubs/SharpAdbClient makes. Each folder inside the folder named by ADB_DEVICES is a headset: its name is
// the serial, its file "model" holds the model, and the APKs installed on it are copied into it.
using System;
using System.IO;

class Adb
{
    static int Main(string[] args)
    {
        string headsets = Environment.GetEnvironmentVariable("ADB_DEVICES");

        if (args[0] == "devices")
        {
            Console.WriteLine("List of devices attached");

            if (!string.IsNullOrEmpty(headsets))
            {
                foreach (string headset in Directory.GetDirectories(headsets))
                {
                    string model = File.ReadAllText(Path.Combine(headset, "model")).Trim();
                    Console.WriteLine(Path.GetFileName(headset) + "\tdevice model:" + model);
                }
            }
        }
        else if (args[0] == "-s" && args[2] == "install")
        {
            string apk = args[args.Length - 1].Replace('\\', '/');

            if (!File.Exists(apk))
            {
                Console.Error.WriteLine("adb: failed to stat " + apk + ": No such file or directory");
                return 1;
            }

            File.Copy(apk, Path.Combine(headsets, args[1], Path.GetFileName(apk)), true);
            Console.WriteLine("Success");
        }

        return 0;
    }
}
