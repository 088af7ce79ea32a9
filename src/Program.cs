/*
 * Registers each engine build folder found directly under the working folder in the current user's
 * registry at Software\Epic Games\Unreal Engine\Builds, as a value named by a per-folder key whose
 * data is the folder's forward-slash path. Main first relaunches itself through "runas" when not
 * running as an administrator. Otherwise it scans subfolders for
 * Engine/Binaries/Win64/UE4Editor.exe, reads or creates a UE4Register.key file in each match, and
 * passes the key and path to AdjustRegistryKey. That method opens or creates the three nested keys
 * in order, removes values pointing at the same path, then writes the new value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

using Microsoft.Win32;

namespace UE4Register
{
    class Program
    {
        static void Main(string[] args)
        {
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                ProcessStartInfo proc = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
                proc.Verb = "runas";
                proc.WorkingDirectory = Environment.CurrentDirectory;

                // The elevated copy starts in this working folder with no arguments, and this
                // instance exits without waiting, so nothing is registered here.
                Process.Start(proc);
            }
            else
            {
                foreach (string Directory in System.IO.Directory.GetDirectories(Environment.CurrentDirectory))
                {
                    string EnginePath = Directory + "/Engine/Binaries/Win64/UE4Editor.exe";

                    if (File.Exists(EnginePath))
                    {
                        // Forward slashes give one form of the path, so the comparison in
                        // AdjustRegistryKey matches stored values whichever separator they were
                        // written with.
                        string FixedPath = Directory.Replace("\\", "/");
                        string KeyPath   = Directory + "/UE4Register.key";

                        string Key = "";

                        if (File.Exists(KeyPath))
                        {
                            // Trim drops a trailing newline or spaces from a hand-edited key file,
                            // so the value name stays the same across runs.
                            Key = File.ReadAllText(FixedPath + "/UE4Register.key").Trim();
                        }
                        else
                        {
							// We don't have a registered key. Lets just
							// generate some random key and register it with 
							// the new directory.
                            Key = System.Guid.NewGuid().ToString();
                            // The key is saved beside the engine, so later runs reuse the same
                            // value name for this folder.
                            File.WriteAllText(KeyPath, Key);
                        }

                        // A key file holding only whitespace trims to "", and that folder is
                        // skipped without touching the registry.
                        if (Key != "")
                        {
                            AdjustRegistryKey(Key, FixedPath);
                        }

                    }
                }

            }
        }

        static void AdjustRegistryKey(String Key, String Directory)
        {
            Console.WriteLine("Processing Engine Build [" + Key + "] at \"" + Directory + "\"... ");

            RegistryKey EpicGamesKey = null;
            RegistryKey UnrealEngineKey = null;
            RegistryKey BuildsKey = null;

            // Each level is opened for writing first and created under its parent only when
            // missing, so later levels always have a parent handle to create from.
            EpicGamesKey = Registry.CurrentUser.OpenSubKey(@"Software\Epic Games\", true);
            if (EpicGamesKey == null)
            {
                EpicGamesKey = Registry.CurrentUser.OpenSubKey(@"Software", true).CreateSubKey("Epic Games");
            }
            if (EpicGamesKey == null)
            {
                Console.WriteLine("Unable to create the required registry entry 'Software\\Epic Games'");
                return;
            }

            UnrealEngineKey = Registry.CurrentUser.OpenSubKey(@"Software\Epic Games\Unreal Engine", true);
            if (UnrealEngineKey == null)
            {
                UnrealEngineKey = EpicGamesKey.CreateSubKey("Unreal Engine");
            }
            if (UnrealEngineKey == null)
            {
                EpicGamesKey.Close();
                Console.WriteLine(@"Unable to create the required registry entry 'Software\Epic Games\Unreal Engine'");
                return;
            }

            BuildsKey = Registry.CurrentUser.OpenSubKey(@"Software\Epic Games\Unreal Engine\Builds", true);
            if (BuildsKey == null)
            {
                BuildsKey = UnrealEngineKey.CreateSubKey("Builds");
            }
            if (BuildsKey == null)
            {
                UnrealEngineKey.Close();
                EpicGamesKey.Close();
                Console.WriteLine(@"Unable to create the required registry entry 'Software\Epic Games\Unreal Engine\Builds'");
                return;
            }

			
            // This second handle to Builds is closed at the end of the loop, and BuildsKey is
            // closed separately afterwards.
            RegistryKey BuildsRegistryKey = Registry.CurrentUser.OpenSubKey(@"Software\Epic Games\Unreal Engine\Builds", true);

            if (BuildsRegistryKey != null)
            {
                // GetValueNames returns an array taken before the loop, so deleting values inside
                // it does not disturb the iteration.
                foreach (String ValueName in BuildsRegistryKey.GetValueNames())
                {   
					////// CLEAN UP ///// 
					// Remove any duplicate entries that exist with the specific path.
					// This can happen for users copying ZIP packages and re-generating
					// Project files. This would append a new GUID, but we would
					// be moving the same engine directory everywhere.

                    var value = (String)BuildsRegistryKey.GetValue(ValueName);
                    // For example, a stored "C:\Engines\UE4" becomes "C:/Engines/UE4", equals
                    // Directory and is deleted, even when its name is this build's own key.
                    var fixedValue = value.Replace("\\", "/");
                    if (fixedValue == Directory)
                    {
                        BuildsRegistryKey.DeleteValue(ValueName);
                    }
                }

                // SetValue replaces any value already stored under this key name.
                BuildsRegistryKey.SetValue(Key, Directory);
                BuildsRegistryKey.Close();
            }
            BuildsKey.Close();
            UnrealEngineKey.Close();
            EpicGamesKey.Close();

        }
    }
}
