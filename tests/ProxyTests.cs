/*
 * Checks, by running Host.exe under mono, that the host's calls reach a generated proxy library
 * and that the library is rebuilt from the template only when needed. Each test works in its own
 * temporary folder holding copies of the host, the subassembly and the template. Run starts the
 * host in that folder and captures both output streams. EditTemplate rewrites the template and
 * dates it against the generated library, so a test can make the template newer or older than that
 * library.
 */
namespace Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;
    using Xunit;

    public class ProxyTests
    {
        /// <summary>
        /// The three files that NewFolder copies are read from here.
        /// </summary>
        private static readonly string _built = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Used both as the prefix of the generated library's file name and as text expected in the
        /// host's output.
        /// </summary>
        private const string Xaml = "dbb4a8fe9c7c43fead5311dbcf8e582e";

        private static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in new[] { "Host.exe", "Subassembly.dll", "ProxyDllTemplate.tpl" })
            {
                File.Copy(Path.Combine(_built, file), Path.Combine(dir, file));
            }
            return dir;
        }

        private static int Run(string dir, out string stdout, out string stderr)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "Host.exe Subassembly.dll Subassembly.RStO12_Tafel_2_Zeile_1_3_V2019_1");
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Standard error is drained in the background while standard output is read, so a
                // child process that fills one pipe cannot stall waiting on the other.
                Task<string> error = process.StandardError.ReadToEndAsync();
                stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                stderr = error.Result;
                return process.ExitCode;
            }
        }

        private static void EditTemplate(string dir, string from, string to, TimeSpan afterLibrary)
        {
            string template = Path.Combine(dir, "ProxyDllTemplate.tpl");
            File.WriteAllText(template, File.ReadAllText(template).Replace(from, to));
            // This needs the proxy library from an earlier Run to exist. A positive offset makes
            // the template newer than the library and a negative one makes it older.
            File.SetLastWriteTime(template, File.GetLastWriteTime(Path.Combine(dir, Xaml + "_Proxy.dll")) + afterLibrary);
        }

        [Fact]
        public void FourCallsReachTheGeneratedLibrary()
        {
            string dir = NewFolder();
            string stdout, stderr;

            Assert.Equal(0, Run(dir, out stdout, out stderr));
            Assert.True(File.Exists(Path.Combine(dir, Xaml + "_Proxy.dll")));
            string[] expected = { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };
            // Splitting on newlines and dropping empty entries keeps a trailing newline from
            // adding an extra element.
            Assert.Equal(Array.ConvertAll(expected, m => m + " " + Xaml + " 13.0.613.0"), stdout.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void OnlyANewerTemplateIsRecompiled()
        {
            string dir = NewFolder();
            string stdout, stderr;
            Run(dir, out stdout, out stderr);

            EditTemplate(dir, "Draw %", "Redraw %", TimeSpan.FromMinutes(1));
            Assert.Equal(0, Run(dir, out stdout, out stderr));
            Assert.Contains("Redraw " + Xaml, stdout);

            // The edited template is dated before the library, so the output is expected to stay
            // "Redraw".
            EditTemplate(dir, "Redraw %", "Stale %", TimeSpan.FromMinutes(-1));
            Assert.Equal(0, Run(dir, out stdout, out stderr));
            Assert.Contains("Redraw " + Xaml, stdout);

            // With the template gone, the library already built is still expected to be used.
            File.Delete(Path.Combine(dir, "ProxyDllTemplate.tpl"));
            Assert.Equal(0, Run(dir, out stdout, out stderr));
            Assert.Contains("Redraw " + Xaml, stdout);
        }

        [Fact]
        public void MissingOrBrokenTemplateFailsTheRun()
        {
            string dir = NewFolder();
            string stdout, stderr;
            File.WriteAllText(Path.Combine(dir, "ProxyDllTemplate.tpl"), "not C#");
            Assert.NotEqual(0, Run(dir, out stdout, out stderr));
            Assert.Contains("Failed to compile assembly from source!", stderr);

            dir = NewFolder();
            // A fresh folder has no generated library to fall back on, so a missing template is
            // expected to fail the run.
            File.Delete(Path.Combine(dir, "ProxyDllTemplate.tpl"));
            Assert.NotEqual(0, Run(dir, out stdout, out stderr));
            Assert.Contains("ProxyDllTemplate.tpl", stderr);
        }
    }
}
