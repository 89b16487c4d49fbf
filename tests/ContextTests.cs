using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace Context.Tests
{
    /// <summary>
    /// A display of the tests' own (Xvfb) with xclipboard keeping the clipboard after Context.exe
    /// exits, and a folder of test data: a.txt and sub/.
    /// </summary>
    public class Display : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Process xvfb, keeper;

        public Display()
        {
            xvfb = ContextTests.Start("Xvfb", "-displayfd 1 -screen 0 1024x768x24", null);
            Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
            keeper = ContextTests.Start("xclipboard", "", null);
            ContextTests.Run("xdotool", "search --sync --name ^xclipboard$");
            Directory.CreateDirectory(Path.Combine(Root, "sub"));
            File.WriteAllText(Path.Combine(Root, "a.txt"), "a");
        }

        public void Dispose()
        {
            keeper.Kill();
            xvfb.Kill();
            Directory.Delete(Root, true);
            File.Delete(Root + ".txt");
        }
    }

    /// <summary>
    /// Runs the built Context.exe under Mono as a user does, each test on a copy of the build
    /// output with its own config; they share one clipboard, so they run one at a time.
    /// </summary>
    public class ContextTests : IClassFixture<Display>
    {
        static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/Debug/net48"));
        const string Share = @"\\fileserver\share";
        readonly string root;

        public ContextTests(Display display)
        {
            root = display.Root;
        }

        internal static Process Start(string file, string args, string mprConnections, string iomap = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            psi.EnvironmentVariables["MPR_CONNECTIONS"] = mprConnections;
            psi.EnvironmentVariables["MONO_IOMAP"] = iomap;
            return Process.Start(psi);
        }

        internal static string Run(string file, string args)
        {
            Process p = Start(file, args, null);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>
        /// A copy of the build output with a config that holds the format and unc, or without a
        /// format, the shipped src/App.config (a window run from bin may have changed the built one).
        /// </summary>
        string Install(string format = null, string unc = "0")
        {
            string dir = Path.Combine(root, Path.GetRandomFileName());
            string config = Path.Combine(dir, "Context.exe.config");
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(Build))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            if (format == null)
            {
                File.Copy(Path.Combine(Build, "../../../App.config"), config, true);
            }
            else
            {
                File.WriteAllText(config, "<configuration><appSettings><add key=\"FORMAT\" value=\"" + format
                    + "\" /><add key=\"NETWORKDRIVECHANGE\" value=\"" + unc + "\" /></appSettings></configuration>");
            }
            return dir;
        }

        /// <summary>Runs Context.exe with the paths, as Send To does, and reads the clipboard.</summary>
        static string Copy(string dir, string mprConnections, string iomap, params string[] paths)
        {
            Process p = Start("mono", "'" + Path.Combine(dir, "Context.exe") + "' '" + string.Join("' '", paths) + "'", mprConnections, iomap);
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return Run("xclip", "-o -selection clipboard");
        }

        /// <summary>The X window of a form or control, found by its text.</summary>
        static string Window(string name)
        {
            for (int tries = 0; tries < 100; ++tries)
            {
                foreach (string id in Run("xdotool", "search --onlyvisible --name ''").Split('\n'))
                {
                    if (id != "" && Run("xdotool", "getwindowname " + id).TrimEnd('\n') == name) return id;
                }
                Thread.Sleep(200);
            }
            throw new Exception("no window " + name);
        }

        static void Click(string id, int x = 5, int y = 5)
        {
            Run("xdotool", "mousemove --window " + id + " " + x + " " + y + " click 1");
        }

        [Fact]
        public void CopiesFileFolderAndMissingPathInTheFormat()
        {
            string dir = Install("[$PATH|$FILENAME]$RET-");

            string clip = Copy(dir, null, null, Path.Combine(root, "a.txt"), Path.Combine(root, "sub"), Path.Combine(root, "missing"));

            Assert.Equal("[" + root + @"\|a.txt]" + "\n-\n[" + root + @"/sub\|]" + "\n-\n\n", clip);
        }

        [Fact]
        public void UncArgumentsKeepTheirPathAndEndTheFolderInABackslash()
        {
            // NETWORKDRIVECHANGE is on and "/" is mapped, so a path that missed the IsUnc branches
            // would come out under the share.
            string dir = Install("$PATH$FILENAME", "1");
            string unc = @"\\" + root.Substring(1).Replace('/', '\\');

            string clip = Copy(dir, "/=" + Share, "all", unc + @"\sub", unc + @"\a.txt");

            Assert.Equal(root + "/sub\\\n" + root + "\\a.txt\n", clip);
        }

        [Fact]
        public void NetworkDriveChangeSwapsAMappedRootForItsShare()
        {
            string dir = Install("$PATH$FILENAME", "1");
            string file = root + ".txt";
            File.WriteAllText(file, "x");
            string name = Path.GetFileName(file);

            Assert.Equal(Share + @"\tmp\" + "\n" + Share + @"\tmp\" + name + "\n", Copy(dir, "/=" + Share, null, "/tmp", file));
            Assert.Equal("/tmp\\" + name + "\n", Copy(dir, "C:=" + Share, null, file));
        }

        [Fact]
        public void SettingsWindowLoadsSavesAndCloses()
        {
            string dir = Install();
            Process p = Start("mono", "'" + Path.Combine(dir, "Context.exe") + "'", null);

            Click(Window("PATHコピる君"), 100, 50);
            Run("xdotool", "key ctrl+a");
            Run("xdotool", "type '$FILENAME'");
            Run("xdotool", "key Return");
            Run("xdotool", "type 'in $PATH'");
            Click(Window("ネットワークドライブをUNCへ変更する"));
            Click(Window("設定"));
            Click(Window("OK"));

            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(dir, "Context.exe.config"));
            Assert.Equal("$FILENAME\nin $PATH", config.SelectSingleNode("//add[@key='FORMAT']/@value").Value);
            Assert.Equal("1", config.SelectSingleNode("//add[@key='NETWORKDRIVECHANGE']/@value").Value);

            Click(Window("閉じる"));
            Assert.True(p.WaitForExit(10000));
            Assert.Equal("a.txt\nin " + root + "\\\n", Copy(dir, null, null, Path.Combine(root, "a.txt")));
        }
    }
}
