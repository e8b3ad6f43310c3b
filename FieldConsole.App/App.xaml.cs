/*
 * Runs in one of two modes: when the first argument is --install-driver it runs the installer on a
 * pool thread and exits with its code, otherwise it opens the main window only after taking a
 * session-wide named semaphore.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace FieldConsole.App;

public partial class App : Application
{
    public bool OpenMainWindowOnStartup { get; set; } = true;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.FirstOrDefault() == "--install-driver")
        {
            // Keeps the process running with no window open until Shutdown passes the installer's
            // exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            int code;
            try { code = await Task.Run(() => Core.DriverInstaller.RunElevatedAsync(e.Args)); }
            catch { code = 20004; }
            Shutdown(code);
            return;
        }
        if (OpenMainWindowOnStartup)
        {
            using var gate = new Semaphore(1, 1, "Local\\FieldConsole.Deployment.Gate");
            if (!gate.WaitOne(2000))
            {
                MessageBox.Show("正在安装更新，请稍后再打开配置台。", "FieldConsole");
                Shutdown();
                return;
            }
            try { MainWindow = new MainWindow(); MainWindow.Show(); }
            finally { gate.Release(); }
        }
    }
}
