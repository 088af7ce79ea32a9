/*
 * Integration tests that build a temporary tree of fake engine folders, run the UE4Register entry
 * point with that tree as the working folder, and read back the values under the current user's
 * Builds registry key. Only values whose data points inside the temporary root are counted, so
 * other registrations on the machine are ignored and kept on cleanup. Dispose deletes those values
 * and the folders.
 */
using System;
using System.IO;
using System.Linq;

using Microsoft.Win32;
using Xunit;

namespace UE4Register.Tests
{
    // One class, so the tests that change the process-wide working folder never run in parallel.
    public class ProgramTests : IDisposable
    {
        const string BuildsPath = @"Software\Epic Games\Unreal Engine\Builds";

        readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string Key = Guid.NewGuid().ToString();

        public ProgramTests()
        {
            // Each of the three gets an editor executable, but only Keyed and Unkeyed are expected
            // to register; EmptyKey has a blank key file and NoEditor has no editor.
            foreach (string Build in new[] { "Keyed", "Unkeyed", "EmptyKey" })
            {
                Directory.CreateDirectory(Path.Combine(Root, Build, "Engine/Binaries/Win64"));
                File.WriteAllText(Path.Combine(Root, Build, "Engine/Binaries/Win64/UE4Editor.exe"), "");
            }
            File.WriteAllText(Path.Combine(Root, "Keyed/UE4Register.key"), Key);
            File.WriteAllText(Path.Combine(Root, "EmptyKey/UE4Register.key"), "");
            Directory.CreateDirectory(Path.Combine(Root, "NoEditor"));
        }

        public void Dispose()
        {
            using (RegistryKey Builds = Registry.CurrentUser.OpenSubKey(BuildsPath, true))
            {
                foreach (string Name in Ours(Builds))
                {
                    Builds.DeleteValue(Name);
                }
            }
            Directory.Delete(Root, true);
        }

        string[] Ours(RegistryKey Builds)
        {
            // Backslashes become slashes so a value stored Windows-style, like the "-old" one,
            // still matches Root; a non-string value would make the cast throw.
            return Builds.GetValueNames()
                .Where(Name => ((string)Builds.GetValue(Name)).Replace("\\", "/").StartsWith(Root))
                .ToArray();
        }

        string[] Run()
        {
            // The working folder is process-wide, so it is restored even if the entry point
            // throws.
            string Saved = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Root;
            try
            {
                System.Reflection.Assembly.Load("UE4Register").EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Environment.CurrentDirectory = Saved;
            }
            using (RegistryKey Builds = Registry.CurrentUser.OpenSubKey(BuildsPath))
            {
                return Ours(Builds).Select(Name => Name + "=" + Builds.GetValue(Name)).ToArray();
            }
        }

        [Fact]
        public void RegistersEachBuildWithItsKeyOrANewGuid()
        {
            string[] Entries = Run();

            Assert.Equal(2, Entries.Length);
            Assert.Contains(Key + "=" + Root + "/Keyed", Entries);
            string Unkeyed = Entries.Single(Entry => Entry.EndsWith("=" + Root + "/Unkeyed"));
            // Throws, failing the test, unless the unkeyed build was named with a GUID.
            Guid.Parse(Unkeyed.Split('=')[0]);
        }

        [Fact]
        public void ReRegisteringLeavesOneEntryPerFolderAndKeepsOthers()
        {
            using (RegistryKey Builds = Registry.CurrentUser.CreateSubKey(BuildsPath))
            {
                // This stale entry for Keyed, written with backslashes, must be replaced, while
                // "-other" points at an unregistered folder and must survive.
                Builds.SetValue(Key + "-old", (Root + "/Keyed").Replace("/", "\\"));
                Builds.SetValue(Key + "-other", Root + "/Other");
            }

            string[] First = Run();
            string[] Entries = Run();

            Assert.Equal(3, Entries.Length);
            Assert.Contains(Key + "=" + Root + "/Keyed", Entries);
            Assert.Contains(Key + "-other=" + Root + "/Other", Entries);
            // The second run must reuse the GUID the first run gave Unkeyed.
            Assert.Contains(First.Single(Entry => Entry.EndsWith("=" + Root + "/Unkeyed")), Entries);
        }
    }
}
