/*
 * Runs checkupdate.exe under mono the way a user would, in a temporary app folder that holds
 * copies of the built checkupdate.exe and version.xml. A Python stub serves serveDir on a free
 * port, and the updater reaches it through the http_proxy variable. xdotool answers the updater's
 * dialog. Each test places files in serveDir/update or the app folder, calls StartServer if it
 * needs the server, runs RunUpdater, and then checks the app folder and the log text in
 * version.xml. Dispose kills the server and removes both folders.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.CSharp;
using xmlclass;
using Xunit;

namespace checkupdate.Tests
{
    /// <summary>
    /// 以用户方式运行 checkupdate.exe：临时程序目录，stubs/update_server.py 经 http_proxy 提供升级文件，xdotool 回答对话框
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private readonly string appDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string serveDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly int port = LibraryTests.FreePort();
        private Process server;

        public UpdaterTests()
        {
            Directory.CreateDirectory(appDir);
            Directory.CreateDirectory(Path.Combine(serveDir, "update"));
            foreach (string name in new[] { "checkupdate.exe", "version.xml" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(appDir, name));
        }

        public void Dispose()
        {
            if (server != null && !server.HasExited)
                server.Kill();
            Directory.Delete(appDir, true);
            Directory.Delete(serveDir, true);
        }

        private void StartServer()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder until a folder holding stubs/update_server.py is
            // found; the trailing slash is trimmed so GetDirectoryName moves up one level.
            while (!File.Exists(Path.Combine(dir, "stubs", "update_server.py")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "update_server.py") + "\" \"" + serveDir + "\" " + port) { UseShellExecute = false });
            // Tries to connect up to 101 times, 100 ms apart; once i reaches 100 the filter no
            // longer matches, and the SocketException escapes to fail the test.
            for (int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        private static string Run(string file, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reads all output before WaitForExit, so a full redirected pipe cannot block the
            // child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        /// <summary>
        /// 启动升级程序，回答“自动升级”对话框，等待其结束
        /// </summary>
        private void RunUpdater(bool yes)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "checkupdate.exe") { WorkingDirectory = appDir, UseShellExecute = false };
            psi.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + port;
            Process updater = Process.Start(psi);
            // 对话框出现前不启动其他进程：升级程序此时正在遍历进程
            Run("timeout", "60 xdotool search --sync --name ^Yes$");
            // The last window whose title is 自动升级 is taken as the dialog.
            string dialog = null;
            foreach (string w in Run("xdotool", "search --name .").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (Run("xdotool", "getwindowname " + w).Trim() == "自动升级")
                    dialog = w;
            Assert.NotNull(dialog);
            // Return presses the focused default button; Tab moves focus to the other button
            // first, which answers no.
            Run("xdotool", "key --window " + dialog + (yes ? " Return" : " Tab Return"));
            Assert.True(updater.WaitForExit(60000));
        }

        private string AppFile(string name)
        {
            return Path.Combine(appDir, name);
        }

        [Fact]
        public void Yes_InstallsAndStartsMainProgram_ClosesRunningOne()
        {
            string started = AppFile("started");
            // The served 1.0.0 is a small program that creates the started file when run, so its
            // launch can be seen.
            CompilerParameters options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(serveDir, "update", "1.0.0") };
            CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class P { static void Main() { System.IO.File.WriteAllText(@\"" + started + "\", \"\"); } }");
            Assert.Empty(compiled.Errors);
            // A copy of sleep named MT45API_main stands for a running main program, and the
            // updater is expected to close it.
            File.Copy("/bin/sleep", AppFile("MT45API_main"));
            Process running = Process.Start(AppFile("MT45API_main"), "60");
            Directory.CreateDirectory(AppFile("pack"));
            StartServer();

            RunUpdater(true);

            Assert.True(running.HasExited);
            Assert.Equal(File.ReadAllBytes(options.OutputAssembly), File.ReadAllBytes(AppFile("1.0.0")));
            Assert.False(Directory.Exists(AppFile("pack")));
            // The new program is started by the updater without waiting, so the test polls for up
            // to about 10 seconds.
            for (int i = 0; i < 100 && !File.Exists(started); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(started));
        }

        [Fact]
        public void No_EndsWithoutDownloading()
        {
            File.WriteAllText(Path.Combine(serveDir, "update", "1.0.0"), "url");
            StartServer();

            RunUpdater(false);

            Assert.False(File.Exists(AppFile("1.0.0")));
            Assert.False(Directory.Exists(AppFile("pack")));
            // Declining leaves no failure entry, so the log text stays empty.
            Assert.Equal(string.Empty, new XMLoperationClass(AppFile("version.xml")).GetAttributeValue("log", "text"));
        }

        [Fact]
        public void UpdateIni_DownloadsFromUpdateHost()
        {
            File.WriteAllText(Path.Combine(serveDir, "update", "1.0.0"), "url");
            // The two sources hold different text, so the result shows which one was used once
            // appset/update.ini exists.
            File.WriteAllText(Path.Combine(serveDir, "1.0.0"), "update");
            Directory.CreateDirectory(AppFile("appset"));
            File.WriteAllText(AppFile("appset/update.ini"), "");
            StartServer();

            RunUpdater(true);

            Assert.Equal("update", File.ReadAllText(AppFile("1.0.0")));
        }

        [Fact]
        public void Yes_MainProgramBusy_LogsFailedCopy()
        {
            File.WriteAllText(Path.Combine(serveDir, "update", "1.0.0"), "url");
            // The main program file is in use by a running process, so the updater cannot copy
            // over it.
            File.Copy("/bin/sleep", AppFile("1.0.0"));
            Process running = Process.Start(AppFile("1.0.0"), "60");
            StartServer();

            RunUpdater(true);

            // Killed before the assertion so a failing assert does not leave it running.
            running.Kill();
            Assert.Contains("1.0.0更新失败: ", new XMLoperationClass(AppFile("version.xml")).GetAttributeValue("log", "text"));
        }

        [Fact]
        public void ServerDown_EndsAfterTries_LogsFailedStart()
        {
            // StartServer is not called, so nothing listens on the proxy port and every download
            // attempt fails.
            RunUpdater(true);

            Assert.False(File.Exists(AppFile("1.0.0")));
            Assert.Contains("1.0.0更新失败: ", new XMLoperationClass(AppFile("version.xml")).GetAttributeValue("log", "text"));
        }
    }
}
