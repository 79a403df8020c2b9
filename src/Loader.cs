/*
 * Installs an APK on each connected Android headset over ADB. If adb.exe is missing from a temp
 * folder, it first downloads the platform-tools zip and extracts it there. It then starts the ADB
 * server and fetches a JSON package list from an update server, which fills the model-to-APK maps
 * and queues any APK files not yet on disk. After downloading those files, it installs the APK
 * matching each device's model. All of this runs in the constructor in that order, and GetAPK
 * depends on the maps having been filled first.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SharpAdbClient;
using SharpAdbClient.DeviceCommands;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;

namespace MiniLoader
{
    class Loader
    {
        /// <summary>
        /// Maps a device model (app_device) to an APK file name (app_package) for entries not
        /// marked kiosk; a later entry with the same model overwrites the earlier one. GetAPK reads
        /// only this map.
        /// </summary>
        Dictionary<string, string> packages = new Dictionary<string, string>();
        /// <summary>
        /// Same model-to-file mapping, filled only from entries whose is_kiosk is true.
        /// </summary>
        Dictionary<string, string> packages_kiosk = new Dictionary<string, string>();

        public Loader()
        {
            Console.WriteLine(
                "██╗░░░░░░█████╗░░█████╗░██████╗░███████╗██████╗░██████╗░░█████╗░░█████╗░\n" +
                "██║░░░░░██╔══██╗██╔══██╗██╔══██╗██╔════╝██╔══██╗╚════██╗██╔═══╝░██╔══██╗\n" +
                "██║░░░░░██║░░██║███████║██║░░██║█████╗░░██████╔╝░█████╔╝██████╗░██║░░██║\n" +
                "██║░░░░░██║░░██║██╔══██║██║░░██║██╔══╝░░██╔══██╗░╚═══██╗██╔══██╗██║░░██║\n" +
                "███████╗╚█████╔╝██║░░██║██████╔╝███████╗██║░░██║██████╔╝╚█████╔╝╚█████╔╝\n" +
                "╚══════╝░╚════╝░╚═╝░░╚═╝╚═════╝░╚══════╝╚═╝░░╚═╝╚═════╝░░╚════╝░░╚════╝░");

            // Every local path below is built by string concatenation onto this folder with
            // backslash separators, so the extracted tools land where the adb.exe existence check
            // and StartServer look.
            String tempFolder = Path.GetTempPath() + "\\Loader360\\";

            Console.WriteLine();
            
            Console.Write("Recherche de ADB...");

            if (File.Exists(tempFolder + "platform-tools\\adb.exe"))
            {
                Print("OK\n", ConsoleColor.Green);
            }
            else
            {
                Print("Echec\n", ConsoleColor.Red);

                Console.Write("Téléchargement...");

                // The environment variable takes precedence over the default platform-tools zip
                // address.
                Uri uri = new Uri(Environment.GetEnvironmentVariable("PLATFORM_TOOLS_URL") ?? "https://dl.google.com/android/repository/platform-tools-latest-windows.zip");
                HttpClient httpClient = new HttpClient();
                // Both calls block on their tasks. The body is read whatever the status code, so a
                // body that is not a zip makes the ZipArchive constructor throw
                // InvalidDataException, which is handled below.
                HttpResponseMessage response = httpClient.GetAsync(uri).Result;
                var unzipTask = response.Content.ReadAsStreamAsync();
                unzipTask.Wait();

                Print("OK\n", ConsoleColor.Green);

                Console.Write("Installation...");

                try
                {
                    var zipArchive = new ZipArchive(unzipTask.Result);

                    foreach (var zipItem in zipArchive.Entries)
                    {
                        // Entries with an empty Name are directory entries, such as
                        // "platform-tools/". They are skipped because each file's directory is
                        // created from its own path.
                        if (zipItem.Name != "")
                        {
                            // Zip paths use forward slashes, so "platform-tools/adb.exe" becomes
                            // tempFolder + "platform-tools\adb.exe".
                            var filename = (tempFolder + zipItem.FullName).Replace("/", "\\");
                            var directoryname = Path.GetDirectoryName(filename);
                            if (!Directory.Exists(directoryname))
                            {
                                Directory.CreateDirectory(directoryname);
                            }

                            var fileStream = File.Create(filename);
                            var archiveEntryStream = zipItem.Open();
                            archiveEntryStream.CopyTo(fileStream);

                            archiveEntryStream.Close();
                            fileStream.Close();
                        }
                    }

                    Print("OK\n", ConsoleColor.Green);
                }
                catch (Exception e) when (e is DirectoryNotFoundException || e is InvalidDataException)
                {
                    Print("Erreur\n", ConsoleColor.Red);
                    Console.WriteLine(e.Message);
                    return;
                }
            }

            Console.Write("Démarrage de ADB...");

            AdbServer adbServer = new AdbServer();
            // Points the server at the extracted binary and restarts an already running server if
            // this adb is newer.
            adbServer.StartServer(tempFolder + "platform-tools\\adb.exe", restartServerIfNewer: true);

            Print("OK\n", ConsoleColor.Green);

            Console.Write("Recherche de mise à jour...");
            
            String updatesUrl = Environment.GetEnvironmentVariable("UPDATES_URL") ?? "https://updates.example/";
            // The reply is read dynamically and must carry a data array whose items have
            // app_device, app_package and optionally is_kiosk.
            var data = LoadJSON(updatesUrl + "loader.php?v=65535");

            // LoadJSON yields null after printing the message for a network or JSON parse failure.
            if (data == null)
            {
                Console.WriteLine();
                Program.Exit();
            }

            Dictionary<string, string> toDownload = new Dictionary<string, string>();

            foreach (var package in data.data)
            {
                // Since is_kiosk is dynamic, a missing or null field fails the null test and the
                // entry goes to the non-kiosk map.
                if (package.is_kiosk != null && package.is_kiosk == true)
                {
                    if (!packages_kiosk.ContainsKey((string)package.app_device))
                    {
                        packages_kiosk.Add((string)package.app_device, (string)package.app_package);
                    }
                    else
                    {
                        packages_kiosk[(string)package.app_device] = (string)package.app_package;
                    }
                }
                else
                {
                    if (!packages.ContainsKey((string)package.app_device))
                    {
                        packages.Add((string)package.app_device, (string)package.app_package);
                    }
                    else
                    {
                        packages[(string)package.app_device] = (string)package.app_package;
                    }
                }

                // Each file name is queued once, keyed by local path with its URL under files/.
                // For example, "a.apk" maps tempFolder + "a.apk" to updatesUrl + "files/a.apk". A
                // file already on disk is not fetched again, whatever its contents.
                if(!File.Exists(tempFolder + package.app_package) && !toDownload.ContainsKey(tempFolder + package.app_package))
                {
                    toDownload.Add(tempFolder + package.app_package, updatesUrl + "files/" + package.app_package);
                }
            }

            Print("OK\n", ConsoleColor.Green);

            if (toDownload.Count > 0)
            {
                Console.Write("Téléchargement...");

                // Downloads run one after another, and no exception from DownloadFile is caught in
                // this method.
                foreach (string file in toDownload.Keys)
                {
                    WebClient webClient = new WebClient();
                    webClient.DownloadFile(toDownload[file], file);
                }

                Print("OK\n", ConsoleColor.Green);
            }

            Console.Write("Recherche de casques...");

            var client = new AdbClient();
            var devices = client.GetDevices();

            Print("OK\n", ConsoleColor.Green);

            // The suffix is added only above one: 3 gives "3 casques trouvés.", while 0 and 1 give
            // "casque trouvé".
            string s = (devices.Count > 1) ? "s" : "";

            Console.Write(devices.Count + " casque" + s + " trouvé" + s + ".\n");

            if (devices.Count == 0)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Aucun casque détecté !\nVérifiez que votre casque est branché et allumé.");
                Console.ForegroundColor = ConsoleColor.White;
                Program.Exit();
            }
            else
            {
                foreach (var device in devices)
                {
                    Console.Write("Installation sur le casque " + device.Serial + "...");

                    // The lookup uses device.Model against the non-kiosk map only; an empty string
                    // means no entry matched.
                    string package = GetAPK(device.Model);

                    if (package == "")
                    {
                        Print("Erreur\n", ConsoleColor.Red);
                        Console.WriteLine("Ce modèle n'est pas supporté. Contactez le Service Clients.");
                    }
                    else
                    {
                        try
                        {
                            PackageManager packageManager = new PackageManager(client, device, true);
                            // The second argument requests a reinstall, so an already installed
                            // version of the package is replaced.
                            packageManager.InstallPackage(tempFolder + package, true);

                            Print("OK\n", ConsoleColor.Green);
                        }
                        catch (Exception e)
                        {
                            Print("Erreur\n", ConsoleColor.Red);
                            Console.WriteLine(e.Message);
                        }
                    }
                }

                Program.Exit();
            }
        }

        /// <summary>
        /// After writing, the color is reset to Gray rather than to whatever color was set before
        /// the call.
        /// </summary>
        public void Print(String message, ConsoleColor color = ConsoleColor.Gray)
        {
            Console.ForegroundColor = color;
            Console.Write(message);
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Returns an empty string rather than null for an unknown model; the constructor tests for
        /// exactly "".
        /// </summary>
        public string GetAPK(string deviceType)
        {
            if(packages.ContainsKey(deviceType))
            {
                return packages[deviceType];
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// WebRequest.Create picks the request type from the URL scheme, and the default showErrors
        /// value is used.
        /// </summary>
        public dynamic LoadJSON(String url)
        {
            return JSONRequest(WebRequest.Create(url));
        }

        private dynamic JSONRequest(WebRequest request, bool showErrors = true)
        {
            try
            {
                WebResponse myResponse = request.GetResponse();
                Stream responseStream = myResponse.GetResponseStream();
                StreamReader sr = new StreamReader(responseStream);
                String strResult = sr.ReadToEnd();
                sr.Close();
                responseStream.Close();
                myResponse.Close();
                // Deserializing without a target type yields a Json.NET token tree, which the
                // caller walks through dynamic member access.
                return Newtonsoft.Json.JsonConvert.DeserializeObject(strResult);
            }
            catch (WebException e)
            {
                Console.Write("Une erreur est survenue !\n" + e.Message);
                return null;
            }
            catch (JsonReaderException e)
            {
                Console.Write("Une erreur est survenue !\n" + e.Message);
                return null;
            }
        }
    }
}
