/*
 * A WPF dialog that checks for a newer release when it loads, downloads it on request, and closes
 * with a true dialog result once a download path exists. Both steps run through one async wrapper
 * that owns the cancellation source, so only one operation runs at a time and closing the window
 * cancels it instead.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows;
using FieldConsole.Deployment;

namespace FieldConsole.App;

public partial class UpdateWindow : Window
{
    /// <summary>
    /// Three-part version, such as 1.4.2, compared against the release version in Check.
    /// </summary>
    private readonly string _version = typeof(UpdateWindow).Assembly.GetName().Version!.ToString(3);
    private CancellationTokenSource? _operation;
    public string? DownloadedPath { get; private set; }
    public UpdateRelease? Release { get; private set; }
    public UpdateWindow()
    {
        InitializeComponent();
        CurrentText.Text = "当前版本 " + _version;
    }
    private async void Window_Loaded(object sender, RoutedEventArgs e) => await Check();
    private async System.Threading.Tasks.Task Execute(Func<CancellationToken, System.Threading.Tasks.Task> action)
    {
        // A second call while an operation is running is ignored, not queued.
        if (_operation is not null) return;
        _operation = new CancellationTokenSource(); ActionButton.IsEnabled = false; CancelUpdateButton.Content = "取消";
        // Cancellation and other errors both end here, and the finally block re-enables the action
        // button so the user can retry.
        try { await action(_operation.Token); }
        catch (Exception exception) { StatusText.Text = exception is OperationCanceledException ? "已取消" : "更新未完成"; NotesText.Text = exception is OperationCanceledException ? "可以重新检查或下载更新。" : exception.Message; }
        finally { _operation.Dispose(); _operation = null; ActionButton.IsEnabled = true; CancelUpdateButton.Content = "关闭"; }
    }
    private async System.Threading.Tasks.Task Check() => await Execute(async token =>
    {
        StatusText.Text = "正在检查更新"; using var client = new UpdateClient(null, null);
        var latest = await client.CheckAsync(token);
        // Equal versions count as up to date. Version.Parse throws on a malformed string, which
        // Execute reports as a failure.
        if (Version.Parse(latest.Version) <= Version.Parse(_version))
        {
            StatusText.Text = "已是最新版本"; NotesText.Text = "FieldConsole " + _version; Release = null; ActionButton.Content = "重新检查"; return;
        }
        // Size is in bytes, so 5242880 bytes divided by 1048576 shows as 5.0 MB.
        Release = latest; StatusText.Text = "发现新版本 " + latest.Version; NotesText.Text = $"{latest.Notes}\n\n安装包 {latest.Size / 1048576.0:F1} MB"; ActionButton.Content = "下载更新";
    });
    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        // The one button steps through three states: it closes the dialog after a download,
        // rechecks when there is no release, and otherwise downloads.
        if (DownloadedPath is not null) { DialogResult = true; return; }
        if (Release is null) { await Check(); return; }
        await Execute(async token =>
        {
            using var client = new UpdateClient(null, null);
            var cache = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FieldConsole", "updates");
            // A Progress created on the UI thread posts its reports back to that thread, so the
            // handler can update controls.
            DownloadedPath = await client.DownloadAsync(Release, cache, new Progress<DeploymentProgress>(p => { DownloadProgress.Value = p.Percent; StatusText.Text = p.Stage; NotesText.Text = p.Detail; }), token);
            StatusText.Text = "更新已准备好"; NotesText.Text = "点击后退出配置台并打开安装器。"; ActionButton.Content = "退出并更新";
        });
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) { if (_operation is not null) _operation.Cancel(); else Close(); }
    /// <summary>
    /// Closing during an operation is blocked and cancels it instead. The user must close again
    /// after it finishes.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e) { if (_operation is not null) { _operation.Cancel(); e.Cancel = true; } }
}
