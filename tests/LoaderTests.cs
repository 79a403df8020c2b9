/*
 * End-to-end tests run the built MiniLoader.exe under Mono against an HTTP server started from
 * stubs/serve, with ADB_DEVICES pointing at a temp folder of fake headsets. Server is created once
 * for the test class on a free port, while xUnit builds a new LoaderTests for each test, so every
 * test gets fresh temp and headset folders. Each test reads the program's stdout, checks its
 * French progress lines, then inspects the files left in Loader360 or in the headset folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace MiniLoader.Tests
{
    // stubs/serve on a free loopback port, started once for all the tests, as the README's start does.
    public class Server : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(Here(), ".."));
        public readonly int Port;
        readonly Process serve;

        public Server()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so serve can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            serve = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs", "serve"), Port.ToString()));
            // Polls for up to about 10 seconds: each refused connection waits 100 ms, and once
            // tries reaches 100 the filter stops matching, so the SocketException escapes and the
            // fixture fails.
            for (int tries = 0; ; tries++)
            {
                try { new TcpClient("127.0.0.1", Port).Dispose(); break; }
                catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// CallerFilePath supplies this source file's compile-time path, so Root is the folder
        /// above tests whatever the working directory.
        /// </summary>
        static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path);

        /// <summary>
        /// Kill(true) also ends any child processes of serve.
        /// </summary>
        public void Dispose() => serve.Kill(true);
    }

    public class LoaderTests : IClassFixture<Server>
    {
        readonly Server server;
        /// <summary>
        /// Temp becomes the program's TMPDIR, which is why Loader360 is looked for inside it.
        /// </summary>
        readonly string temp = Directory.CreateTempSubdirectory().FullName;
        readonly string headsets = Directory.CreateTempSubdirectory().FullName;
        string Loader360 => Path.Combine(temp, "Loader360");

        public LoaderTests(Server server)
        {
            this.server = server;
        }

        // Runs MiniLoader.exe under Mono as the README's start does, with its input closed.
        string Run(string updates = null)
        {
            // This points at the Debug net48 build, so the project must be built before these
            // tests run.
            var start = new ProcessStartInfo("mono", Path.Combine(Server.Root, "src", "bin", "Debug", "net48", "MiniLoader.exe"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            string url = "http://127.0.0.1:" + server.Port + "/";
            // UTF-8 lets the accented French output be read back intact.
            start.Environment["LANG"] = "C.UTF-8";
            // MONO_IOMAP lets Mono resolve the program's Windows-style paths on this file system.
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["TMPDIR"] = temp;
            start.Environment["ADB_DEVICES"] = headsets;
            start.Environment["PLATFORM_TOOLS_URL"] = url + "platform-tools-latest-windows.zip";
            // With a null updates argument the server root is used as the update URL; a test
            // passes another URL to make the update check fail.
            start.Environment["UPDATES_URL"] = updates ?? url;

            using var process = Process.Start(start);
            // Closing stdin lets Exit's ReadLine return at once instead of waiting forever for
            // Enter.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Every scenario, failures included, is expected to end with exit code 0.
            Assert.Equal(0, process.ExitCode);
            return output;
        }

        /// <summary>
        /// This gives the layout the fake adb lists as an attached device: a folder named by the
        /// serial holding a model file.
        /// </summary>
        void Plug(string serial, string model)
        {
            Directory.CreateDirectory(Path.Combine(headsets, serial));
            File.WriteAllText(Path.Combine(headsets, serial, "model"), model);
        }

        /// <summary>
        /// Names are sorted so the comparisons do not depend on directory order, and model is
        /// always present because Plug writes it.
        /// </summary>
        string[] Installed(string serial) =>
            Directory.GetFiles(Path.Combine(headsets, serial)).Select(Path.GetFileName).Order().ToArray();

        [Fact]
        public void Adb_IsDownloadedAndStarted_ThenFoundWithoutFetchingTheZipAgain()
        {
            Assert.Contains("Recherche de ADB...Echec\nTéléchargement...OK\nInstallation...OK\nDémarrage de ADB...OK\n", Run());
            Assert.True(File.Exists(Path.Combine(Loader360, "platform-tools", "adb.exe")));

            // The second run uses the same temp, finds the adb.exe left by the first run, and
            // skips the download.
            Assert.Contains("Recherche de ADB...OK\nDémarrage de ADB...OK\n", Run());
        }

        [Fact]
        public void Updates_EveryApkOfTheCatalogueLands_AnApkAlreadyThereIsNotFetchedAgain()
        {
            Directory.CreateDirectory(Loader360);
            // The content "local" differs from anything downloaded, so it still being there after
            // the run proves the file was not fetched again.
            File.WriteAllText(Path.Combine(Loader360, "loader-pico4.apk"), "local");

            Run();

            // Each app_package in the data array of stubs/updates/loader.php must exist in
            // Loader360 after a single run.
            var catalogue = JsonDocument.Parse(File.ReadAllText(Path.Combine(Server.Root, "stubs", "updates", "loader.php")));
            foreach (var package in catalogue.RootElement.GetProperty("data").EnumerateArray())
            {
                Assert.True(File.Exists(Path.Combine(Loader360, package.GetProperty("app_package").GetString())));
            }
            Assert.Equal("local", File.ReadAllText(Path.Combine(Loader360, "loader-pico4.apk")));
        }

        [Fact]
        public void Updates_ServerFails_ErrorShownAndEndsWithoutInstalling()
        {
            Plug("HS001", "Quest_2");

            // A /missing/ path on the same server makes the update check fail, so the headset's
            // folder must still hold only its model file.
            string output = Run("http://127.0.0.1:" + server.Port + "/missing/");

            Assert.Contains("Recherche de mise à jour...Une erreur est survenue !\n", output);
            Assert.DoesNotContain("Installation sur", output);
            Assert.Equal(new[] { "model" }, Installed("HS001"));
        }

        [Fact]
        public void Headsets_NoneFound_EndsWithoutInstalling()
        {
            string output = Run();

            Assert.Contains("0 casque trouvé.\nAucun casque détecté !", output);
            Assert.DoesNotContain("Installation sur", output);
        }

        [Fact]
        public void Headsets_EachGetsItsModelsApk_AnUnsupportedModelGetsNone()
        {
            // Vive_XR has no matching APK: it gets an Erreur line and nothing installed, while the
            // other two receive their model's APK.
            Plug("HS001", "Quest_2");
            Plug("HS002", "Pico_4");
            Plug("HS003", "Vive_XR");

            string output = Run();

            Assert.Contains("3 casques trouvés.\n", output);
            Assert.Contains("Installation sur le casque HS001...OK\n", output);
            Assert.Contains("Installation sur le casque HS002...OK\n", output);
            Assert.Contains("Installation sur le casque HS003...Erreur\nCe modèle n'est pas supporté. Contactez le Service Clients.", output);
            Assert.Equal(new[] { "loader-quest2.apk", "model" }, Installed("HS001"));
            Assert.Equal(new[] { "loader-pico4.apk", "model" }, Installed("HS002"));
            Assert.Equal(new[] { "model" }, Installed("HS003"));
        }
    }
}
