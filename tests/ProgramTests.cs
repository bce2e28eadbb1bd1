/*
 * Starts the built GacRemove.exe under Mono as a user does, against a registry store and a temp
 * folder of its own, and checks which entries of Mono's GAC are left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace GacRemove.Tests
{
    /// <summary>
    /// Each test adds fake entries to Mono's real GAC folder, runs the program in a child process,
    /// and checks which folders survive; xUnit builds a fresh instance per test, so Dispose cleans
    /// up after each one.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        const string Token = "b13c6f026353e787";

        // Mono reads this once per process, so it is set before the registry is first touched.
        static readonly string RegistryStore = NewFolder();

        static ProgramTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryStore);
        }

        /// <summary>
        /// The folder holding mscorlib.dll, then one level up, then "gac", so the tests use the
        /// same GAC as the Mono that runs them.
        /// </summary>
        readonly string gac = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "..", "gac");
        readonly string tempFolder = NewFolder();
        readonly List<string> entries = new List<string>();

        static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Creates name/version__Token and copies this test assembly into it as name.dll. It
        /// records the whole name folder, so Dispose also removes other versions under the same
        /// name.
        /// </summary>
        string AddGacEntry(string name, string version)
        {
            string folder = Path.Combine(gac, name, version + "__" + Token);
            Directory.CreateDirectory(folder);
            File.Copy(typeof(ProgramTests).Assembly.Location, Path.Combine(folder, name + ".dll"));
            entries.Add(Path.Combine(gac, name));
            return folder;
        }

        /// <summary>
        /// Deleting the key tree first (no error if absent) means every run starts without the key.
        /// Null leaves it absent; an int is stored as a DWORD and a string as a string value.
        /// </summary>
        void RunWithFlag(object value)
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\BelveRix Elektro", false);
            if (value != null)
            {
                RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\BelveRix Elektro\Power-Tool");
                key.SetValue("AutoUpdateProperty", value);
                key.Close();
            }

            ProcessStartInfo start = new ProcessStartInfo("mono", "GacRemove.exe");
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryStore;
            // Points the child's temp folder at this test's own folder, so the files it writes
            // there can be checked and are deleted in Dispose.
            start.EnvironmentVariables["TMPDIR"] = tempFolder;
            using (Process process = Process.Start(start))
            {
                // Draining redirected output before waiting keeps the child from blocking on a
                // full pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            // A name added twice is listed twice; the Exists check skips the second delete.
            foreach (string entry in entries)
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, true);
                }
            }
            Directory.Delete(tempFolder, true);
        }

        [Fact]
        public void WithoutKeyRemovesListedEntriesOnly()
        {
            string first = AddGacEntry("bje.uab", "2.0.0.0");
            string last = AddGacEntry("Microsoft.Practices.ObjectBuilder", "2.0.0.1");
            // Same name but another version, so removal must match on version, not name alone.
            string unlisted = AddGacEntry("bje.uab", "3.0.0.0");

            RunWithFlag(null);

            Assert.False(Directory.Exists(first));
            Assert.False(Directory.Exists(last));
            Assert.True(Directory.Exists(unlisted));
            Assert.False(File.Exists(Path.Combine(tempFolder, "gacutil_1.exe")));
        }

        [Fact]
        public void FlagOfOneSkipsCleanup()
        {
            string listed = AddGacEntry("bje.uab", "2.0.0.0");

            RunWithFlag(1);

            Assert.True(Directory.Exists(listed));
            Assert.Empty(Directory.GetFiles(tempFolder));
        }

        [Fact]
        public void OtherFlagValueRunsCleanup()
        {
            string listed = AddGacEntry("bje.uab", "2.0.0.0");

            // A string "0", not the DWORD 1, so a non-matching value must still run cleanup.
            RunWithFlag("0");

            Assert.False(Directory.Exists(listed));
        }
    }
}
