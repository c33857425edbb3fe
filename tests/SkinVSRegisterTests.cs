using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SkinVSRegister.Tests
{
    // Tests of one class run one at a time: the DLL that one writes is gone when the next starts.
    public class SkinVSRegisterTests
    {
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');

        // Runs an exe of the test folder under Mono in a new working folder whose toolbox.txt holds the
        // lines given; hands back what it printed, and the toolbox's lines afterwards in ordinal order.
        static string Run(string exe, string arguments, ref string[] toolbox)
        {
            string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(work);
            File.WriteAllLines(Path.Combine(work, "toolbox.txt"), toolbox);
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, exe) + "\" " + arguments)
            {
                WorkingDirectory = work, UseShellExecute = false, RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                toolbox = File.ReadAllLines(Path.Combine(work, "toolbox.txt")).OrderBy(line => line, StringComparer.Ordinal).ToArray();
                Directory.Delete(work, true);
                return output;
            }
        }

        // The path of the component DLL that the program wants, as it prints it when the DLL is missing.
        static string MissingComponent()
        {
            string[] toolbox = { };
            string output = Run("SkinVSRegister.exe", "", ref toolbox);
            Assert.StartsWith("File not found: " + Folder + "\\", output);
            Assert.DoesNotContain("Register finished", output);
            return output.Substring("File not found: ".Length).Trim();
        }

        // Registers with the component DLL beside VisualStudio.exe; hands back the toolbox afterwards.
        static string[] Register(string[] toolbox)
        {
            string component = MissingComponent();
            string written = Path.Combine(Folder, component.Substring(component.LastIndexOf('\\') + 1));
            File.WriteAllText(written, "");
            try
            {
                Assert.Contains("Register finished", Run("VisualStudio.exe", "", ref toolbox));
                Assert.Contains(toolbox, line => line.EndsWith("\t" + component));
                return toolbox;
            }
            finally
            {
                File.Delete(written);
            }
        }

        [Fact]
        public void RegisterWithoutTheComponentSaysWhichFileItMisses()
        {
            Assert.EndsWith(".dll", MissingComponent());
        }

        [Fact]
        public void RegisterLeavesOneEntryInEachInstalledVersion()
        {
            // 7.1's tab already holds an entry of the item; 8.0 is installed too, 7 is not.
            string[] once = Register(new[] { "7.1" });
            string[] twice = Register(once.Concat(new[] { "8.0" }).ToArray());
            Assert.Equal(once.Concat(once.Select(line => "8.0" + line.Substring(3))), twice);
        }

        [Fact]
        public void UnregisterRemovesTheItemAndTabsLeftWithOneItemOrNone()
        {
            string[] toolbox = Register(new[] { "8.0", "7.1", "7" });
            string tab = toolbox.Last().Split('\t')[1];
            toolbox = toolbox.Concat(new[] { "8.0\t" + tab + "\tOne\ta.dll", "7.1\t" + tab + "\tOne\ta.dll", "7.1\t" + tab + "\tTwo\tb.dll" }).ToArray();
            Run("VisualStudio.exe", "/u", ref toolbox);
            Assert.Equal(new[] { "7", "7.1", "7.1\t" + tab, "7.1\t" + tab + "\tOne\ta.dll", "7.1\t" + tab + "\tTwo\tb.dll", "8.0" }, toolbox);
        }
    }
}
