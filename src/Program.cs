/*
 * Replaces a running application with a newer build. It takes the main process id and a
 * Base64-encoded UTF-8 installer URL from the command line, waits for or kills that process,
 * downloads the installer to the temp folder, runs it silently, deletes it, and relaunches the
 * main executable from the updater's own directory. The steps run strictly in order on one thread.
 * A failed download or installer launch shows an error box and stops, so in those cases the main
 * program is not relaunched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Updater
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Both arguments are required; with fewer than two the updater exits before touching
            // anything.
            if (args.Length < 2)
            {
                MessageBox.Show("更新参数错误", "更新失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // int.Parse and the Base64 decode sit outside any try, so a malformed argument throws
            // unhandled.
            int    mainPid      = int.Parse(args[0]);
            string installerUrl = Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
            string appDir       = AppDomain.CurrentDomain.BaseDirectory;

            // 1. 等待主程序退出
            try
            {
                // GetProcessById throws when the process is already gone, and the empty catch
                // treats that as a normal exit. The wait lasts at most 5 s graceful plus 3 s after
                // Kill.
                Process main = Process.GetProcessById(mainPid);
                if (!main.HasExited)
                    main.WaitForExit(5000);
                if (!main.HasExited)
                {
                    main.Kill();
                    main.WaitForExit(3000);
                }
            }
            catch { /* 进程已退出 */ }

            // This fixed 1.5 s pause runs whether or not the process was found.
            Thread.Sleep(1500);

            // 2. 下载安装包
            string tempSetup = Path.Combine(Path.GetTempPath(), "qn_setup_" + DateTime.Now.Ticks + ".exe");
            // The tick count in the temp name gives each run a distinct file.
            try
            {
                using (var handler = new HttpClientHandler { AllowAutoRedirect = true })
                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromMinutes(10);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
                    // .Result blocks synchronously and wraps failures in an AggregateException,
                    // whose Message goes into the error box. The whole body is buffered in memory
                    // before it is written.
                    byte[] bytes = client.GetByteArrayAsync(installerUrl).Result;
                    File.WriteAllBytes(tempSetup, bytes);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("下载更新失败: " + ex.Message, "更新失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 3. 静默运行 Inno Setup
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName               = tempSetup,
                    Arguments              = "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES",
                    WorkingDirectory       = Path.GetTempPath(),
                    UseShellExecute        = true
                };
                Process setup = Process.Start(psi);
                // After 300000 ms the updater moves on even if setup is still running, and a
                // locked file is then left behind by TryDelete. The null check covers Start
                // returning no process.
                setup?.WaitForExit(5 * 60 * 1000);
            }
            catch (Exception ex)
            {
                MessageBox.Show("运行安装程序失败: " + ex.Message, "更新失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                TryDelete(tempSetup);
                return;
            }

            TryDelete(tempSetup);

            // 4. 重新启动主程序
            try
            {
                string exePath = Path.Combine(appDir, "千牛连接器.exe");
                if (File.Exists(exePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName         = exePath,
                        WorkingDirectory = appDir,
                        UseShellExecute  = true
                    });
                }
                else
                {
                    MessageBox.Show("更新完成，请手动启动千牛连接器", "更新完成",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动主程序失败: " + ex.Message, "更新完成",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Best-effort delete: any exception, such as the file still being locked, is swallowed.
        /// </summary>
        static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { /* 临时文件，删不掉就留着 */ }
        }
    }
}
