/*
 * Drives a serial-console workflow: it scans USB and serial devices, installs matched drivers,
 * opens a CLI session, reads the configuration, takes encrypted backups, builds and applies change
 * plans, runs verify commands and saves the startup configuration. Most user actions go through
 * Run, which allows one operation at a time via _busy, owns the cancellation source and reports
 * failures. UpdateState recomputes most control states from _busy, _session, Ready, the plans and
 * _pendingChange. After scans and operations, QueueDriverCheck schedules an automatic driver
 * install, but only while no session, busy operation, update dialog or closing blocks it. Device
 * rescans come from an initial scan and from a debounced 800 ms timer restarted by a window
 * message hook.
 */
using System.Diagnostics;

namespace FieldConsole.App;

using FieldConsole.Core;
using FieldConsole.Deployment;
using Microsoft.Win32;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

public partial class MainWindow : Window
{
    /// <summary>
    /// Called on a thread-pool thread by RefreshDevices; each result replaces _devices.
    /// </summary>
    private readonly Func<IReadOnlyList<PortDevice>> _scanDevices;
    /// <summary>
    /// Returns an integer result code that DriverInstaller.IsSuccessCode and Describe interpret.
    /// </summary>
    private readonly Func<PortDevice,DriverPackage,CancellationToken,Task<int>> _installDriver;
    /// <summary>
    /// When false, checkbox changes are not written to disk and the initial checkbox state comes
    /// from the constructor's automatic argument.
    /// </summary>
    private readonly bool _persistDriverPreferences;
    /// <summary>
    /// True for the whole of InstallDriver; it disables Cancel and changes the message shown when
    /// closing is refused.
    /// </summary>
    private bool _installingDriver;
    /// <summary>
    /// Keeps at most one background driver check queued; the queued callback clears it before it
    /// starts checking.
    /// </summary>
    private bool _driverCheckQueued;
    /// <summary>
    /// Set only after InitializeComponent and the initial checkbox assignment, so handlers fired
    /// during construction neither save the preference nor start checks.
    /// </summary>
    private bool _driverUiReady;
    private bool _closing;
    private CliSession? _session;
    private RouterConfig? _config;
    private DeviceBackup? _backup;
    private ChangePlan? _importPlan;
    private ChangePlan? _wanPlan;
    private string? _importText;
    private DeviceDialect? _importDialect;
    /// <summary>
    /// Set by Run for the length of an operation; Run ignores new actions while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set when Apply starts executing a plan, even if execution later fails, and cleared only by a
    /// verified save or a disconnect; it blocks updates and triggers confirmation on disconnect and
    /// close.
    /// </summary>
    private bool _pendingChange;
    /// <summary>
    /// Prevents overlapping scans from the timer, an install loop and explicit refreshes.
    /// </summary>
    private bool _scanning;
    private bool _maintenanceOpen;
    private readonly Func<SerialSettings,IConsoleTransport> _transportFactory;
    /// <summary>
    /// Exists only while Run executes an action; Cancel_Click cancels it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Consulted per device by CheckDriversAsync; the manual install path also calls TryBegin but
    /// ignores its result.
    /// </summary>
    private readonly DriverInstallPolicy _driverPolicy = new();
    private IReadOnlyList<PortDevice> _devices = [];
    private sealed record DriverPreference(bool AutoInstall);
    private static string DriverPreferencePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FieldConsole","driver-preferences.json");
    /// <summary>
    /// A missing file, an unreadable file or malformed JSON defaults to auto-install on, as does a
    /// file containing JSON null; other exception types propagate.
    /// </summary>
    private static bool ReadDriverPreference()
    {
        try{return JsonSerializer.Deserialize<DriverPreference>(File.ReadAllText(DriverPreferencePath))?.AutoInstall??true;}
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException){return true;}
    }
    private void AutoDriver_Changed(object sender,RoutedEventArgs e)
    {
        if(!_driverUiReady)return;
        if(_persistDriverPreferences)
        {
            try
            {
                // The folder must exist before WriteAllText, which does not create directories.
                Directory.CreateDirectory(Path.GetDirectoryName(DriverPreferencePath)!);
                File.WriteAllText(DriverPreferencePath,JsonSerializer.Serialize(new DriverPreference(AutoDriverBox.IsChecked==true)));
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){Log("自动安装偏好未保存："+ex.Message,true);}
        }
        // Turning the option off only saves it, because QueueDriverCheck returns when the box is
        // unchecked.
        QueueDriverCheck();
    }
    /// <summary>
    /// Prefers the grid selection; otherwise it picks the first scanned device with error code 28
    /// that has a catalog package. The null-conditional lets this run before the grid exists.
    /// </summary>
    private PortDevice? SelectedDriverDevice()=>DriverGrid?.SelectedItem as PortDevice??
        _devices.FirstOrDefault(d=>d.ErrorCode==28&&DriverCatalog.Match(d)!=null);
    private void DriverSelection_Changed(object sender,SelectionChangedEventArgs e){if(_driverUiReady)UpdateState();}
    private void QueueDriverCheck()
    {
        // Every condition that would make an automatic install unsafe or unwanted blocks queuing,
        // including an open session, a running operation and the update dialog.
        if(!_driverUiReady||_closing||_maintenanceOpen||_driverCheckQueued||_busy||_session!=null||AutoDriverBox.IsChecked!=true)return;
        _driverCheckQueued=true;
        // Background priority lets pending UI work finish first. The flag is cleared before
        // awaiting, so another check can be queued while this one runs.
        _=Dispatcher.InvokeAsync(async()=>{_driverCheckQueued=false;await CheckDriversAsync();},DispatcherPriority.Background);
    }
    internal async Task CheckDriversAsync()
    {
        // Repeats the guards because state can change between queuing and the dispatcher running
        // the check.
        if(_closing||_maintenanceOpen||_busy||_session!=null||AutoDriverBox.IsChecked!=true)return;
        foreach(var d in _devices)
        {
            var p=DriverCatalog.Match(d);
            // The first device the policy accepts is installed and the loop stops, so one check
            // installs at most one driver; the next device is picked up by the check queued in
            // InstallDriver's finally.
            if(_driverPolicy.TryBegin(d,p,_session!=null,_busy,AutoDriverBox.IsChecked==true))
            {
                await InstallDriver(d,p!);
                return;
            }
        }
    }
    private async void InstallDriver_Click(object sender,RoutedEventArgs e)
    {
        if(_busy||_session!=null)return;
        var device=SelectedDriverDevice();
        var package=device==null?null:DriverCatalog.Match(device);
        // Also rejects a null device, because device?.ErrorCode is then null, which is not equal
        // to 28.
        if(device?.ErrorCode!=28||package==null){Log("请选择缺少驱动且有内置匹配驱动的设备。",true);return;}
        // Records the manual attempt with session and busy passed as false and auto as true; the
        // install proceeds whatever TryBegin returns.
        _driverPolicy.TryBegin(device,package,false,false,true);
        await InstallDriver(device,package);
    }
    private async Task InstallDriver(PortDevice device,DriverPackage package)
    {
        // Set before Run so the UpdateState call inside Run already disables Cancel.
        _installingDriver=true;
        try
        {
            await Run(async token=>
            {
                // Every exception, including cancellation, is logged here, so Run never shows its
                // message box for driver installs.
                try
                {
                    Log($"安装 {package.Name} / {package.Version}，设备：{device.Name}。请确认 Windows 管理员授权。");
                    var result=await _installDriver(device,package,token);
                    Log(DriverInstaller.Describe(result),!DriverInstaller.IsSuccessCode(result));
                    // The rescan uses CancellationToken.None so it is not tied to the operation's
                    // token.
                    await RefreshDevices(CancellationToken.None);
                    if(DriverInstaller.IsSuccessCode(result))
                    {
                        // Polls up to 10 times, one second apart, for the device with the same
                        // hardware ID to report error code 0, which gives roughly ten seconds for
                        // Windows to bind the driver.
                        for(var i=0;i<10;i++)
                        {
                            var ready=_devices.FirstOrDefault(d=>d.HardwareId.Equals(device.HardwareId,StringComparison.OrdinalIgnoreCase));
                            // Is false when the device is absent from the scan, as well as when it
                            // still reports an error.
                            if(ready?.ErrorCode is 0)
                            {
                                // A healthy device can have no COM port, so the message then asks
                                // the user to pick the port manually.
                                Log(ready.Port.Length>0?$"驱动已就绪：{ready.Port} / {ready.Name}。":"设备驱动状态正常，请在串口列表中选择对应 COM 口。");
                                return;
                            }
                            await Task.Delay(1000);await RefreshDevices(CancellationToken.None);
                        }
                        var latest=_devices.FirstOrDefault(d=>d.HardwareId.Equals(device.HardwareId,StringComparison.OrdinalIgnoreCase));
                        Log(latest==null?"暂未检测到该设备，请重新插入转接线。":"设备尚未就绪："+latest.Status+"。可重新插拔后检测。",true);
                    }
                }
                catch(Exception ex){Log("驱动安装未完成："+ex.Message,true);}
            });
        }
        finally{_installingDriver=false;UpdateState();QueueDriverCheck();}
    }
    /// <summary>
    /// Backups live next to the driver preference file under LocalApplicationData.
    /// </summary>
    private readonly BackupStore _store=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FieldConsole","backups"));
    /// <summary>
    /// Debounce timer for device changes: every hooked message restarts it, so one scan runs 800 ms
    /// after the last message in a burst.
    /// </summary>
    private readonly DispatcherTimer _timer=new(){Interval=TimeSpan.FromMilliseconds(800)};
    /// <summary>
    /// Change key built from each device's hardware ID, status and port; the lists and the log are
    /// only refreshed when it differs.
    /// </summary>
    private string _lastInventory="";
    /// <summary>
    /// Production wiring: real serial transport, real scanner, real driver installer, automatic
    /// installs on and the preference persisted.
    /// </summary>
    public MainWindow():this(settings=>new SerialTransport(settings),DeviceDetector.Scan,(d,p,ct)=>DriverInstaller.RequestAsync(d,p,ct),true,true){}
    /// <summary>
    /// Driver installs throw, auto-install starts off and nothing is persisted.
    /// </summary>
    internal MainWindow(Func<SerialSettings,IConsoleTransport> transportFactory):this(transportFactory,DeviceDetector.Scan,(_,_,_)=>throw new InvalidOperationException("Driver installation is disabled in tests."),false,false){}
    internal MainWindow(Func<SerialSettings,IConsoleTransport> transportFactory,Func<IReadOnlyList<PortDevice>> scanDevices,
        Func<PortDevice,DriverPackage,CancellationToken,Task<int>> installDriver,bool automatic,bool persistPreferences=false)
    {
        _transportFactory=transportFactory;
        _scanDevices=scanDevices;
        _installDriver=installDriver;
        _persistDriverPreferences=persistPreferences;
        InitializeComponent();
        // Assigned before _driverUiReady is set, so the Checked event this raises is ignored by
        // AutoDriver_Changed.
        AutoDriverBox.IsChecked=persistPreferences?ReadDriverPreference():automatic;
        _driverUiReady=true;
        // Network editor plans go through the same confirmation and execution path as the import
        // and WAN plans.
        NetworkEditor.ApplyRequested+=async plan=>await Apply(plan);
        UpdateState();
    }

    /// <summary>
    /// Handles both ComboBoxItem entries and plain item values; returns an empty string when
    /// nothing is selected.
    /// </summary>
    private static string Selected(ComboBox box)=>(box.SelectedItem as ComboBoxItem)?.Content?.ToString()??box.SelectedItem?.ToString()??"";

    /// <summary>
    /// True only when a session exists, reports ready and has not faulted.
    /// </summary>
    private bool Ready=> _session is {IsReady:true,Faulted:false};

    private async void Window_Loaded(object sender,RoutedEventArgs e)
    {
        UpdateState();
        // The first scan runs inside Run, so its errors are logged and shown like any other
        // operation.
        await Run(RefreshDevices);
        // Tick scans run outside Run so they don't set _busy; while an operation is busy the timer
        // is simply restarted and the scan is retried 800 ms later.
        _timer.Tick+=async(_,_)=>
        {
            _timer.Stop();
            if(_busy){_timer.Start();return;}
            try{await RefreshDevices(CancellationToken.None);}
            catch(Exception ex){Log("设备变更检测失败，请手动刷新："+ex.Message,true);}
        };
        (PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource)?.AddHook((hwnd,message,_,_,ref handled)=>
        {
            // Restarting the timer on message 0x0219 coalesces bursts into one rescan; returning
            // zero without setting handled leaves normal message processing unchanged.
            if(message==0x0219){_timer.Stop();_timer.Start();}
            return nint.Zero;
        });
    }

    /// <summary>
    /// Serialises operations: a call made while another is running returns without doing anything.
    /// Cancellation logs a warning about partly applied writes, while other errors are logged and
    /// shown with secrets redacted.
    /// </summary>
    private async Task Run(Func<CancellationToken,Task> action)
    {
        if(_busy)return;
        _busy=true;
        _operation=new CancellationTokenSource();
        UpdateState();
        try{await action(_operation.Token);}
        catch(OperationCanceledException){Log("任务已停止。若已开始写入，配置可能部分生效，请核对备份。",true);}
        catch(Exception ex){Log(ex.Message,true);MessageBox.Show(this,RouterConfig.Redact(ex.Message),"操作未完成",MessageBoxButton.OK,MessageBoxImage.Warning);}
        finally{_busy=false;_operation.Dispose();_operation=null;UpdateState();QueueDriverCheck();}
    }

    private void UpdateState()
    {
        // Returns while the named controls have not been created yet.
        if(WorkArea is null)return;
        WorkArea.IsEnabled=!_busy;
        ConnectionPanel.IsEnabled=!_busy&&_session is null;
        ConnectButton.IsEnabled=!_busy&&_session is null;
        UpdateButton.IsEnabled=!_busy&&_session is null&&!_pendingChange;
        DisconnectButton.IsEnabled=!_busy&&_session is not null;
        ReadButton.IsEnabled=!_busy&&Ready;
        // Cancel stays off during driver installs, which cannot be stopped from here.
        CancelButton.IsEnabled=_busy&&!_installingDriver;
        InstallDriverButton.IsEnabled=!_busy&&_session==null&&SelectedDriverDevice() is {ErrorCode:28} driverDevice
            &&DriverCatalog.Match(driverDevice)!=null;
        // Ready being true implies _session is non-null, which the null-forgiving operator relies
        // on.
        SaveButton.IsEnabled=!_busy&&Ready&&_session!.SupportsConfiguration;
        VerifyPanel.IsEnabled=!_busy;
        VerifyButton.IsEnabled=!_busy&&Ready;
        // Apply needs a connected, writable session and a plan that exists and reports CanApply.
        ApplyImportButton.IsEnabled=Ready&&_session!.SupportsConfiguration&&_importPlan?.CanApply==true;
        ApplyWanButton.IsEnabled=Ready&&_session!.SupportsConfiguration&&_wanPlan?.CanApply==true;
        NetworkEditor.SetWritable(!_busy&&Ready&&_session!.SupportsConfiguration);
        BackupSyntaxPanel.Visibility=_session?.IsRgos==true?Visibility.Visible:Visibility.Collapsed;
        StateText.Text=_session==null?"未连接":_session.Faulted?"会话异常 / 需重连":"已连接 / "+_session.TransportName;
        StateBadge.Background=new SolidColorBrush(Ready?Color.FromRgb(196,230,215):Color.FromRgb(222,232,229));
        ChangeStatus.Visibility=_pendingChange?Visibility.Visible:Visibility.Collapsed;
        DeviceSubtitle.Visibility=_session==null?Visibility.Collapsed:Visibility.Visible;
        if(_session!=null) DeviceSubtitle.Text=$"{_session.Hostname}  ·  {_session.TransportName}{(_session.SupportsConfiguration?"":"  ·  只读")}";
    }

    private void Log(string message,bool error=false)
    {
        // Every logged line is passed through Redact, so secrets are hidden in the log box.
        var line=$"[{DateTime.Now:HH:mm:ss}] {(error?"注意：":"")}{Core.RouterConfig.Redact(message)}\n";
        LogBox.AppendText(line);
        // Trims in batches: once the text exceeds 80,000 characters only the last 60,000 are kept,
        // so a log at 80,050 characters drops its oldest 20,050.
        if(LogBox.Text.Length>80000) LogBox.Text=LogBox.Text[^60000..];
        LogBox.ScrollToEnd();
    }

    private async Task RefreshDevices(CancellationToken token)
    {
        if(_scanning)return;
        _scanning=true;
        try
        {
        var previous=(PortBox.SelectedItem as PortDevice)?.Port;
        // Scanning runs off the UI thread; the token only stops the scan if it is cancelled before
        // the task starts.
        var devices=await Task.Run(_scanDevices,token);
        _devices=devices;
        var inventory=string.Join("|",devices.Select(x=>x.HardwareId+x.Status+x.Port));
        // A null ItemsSource forces the first population even when the device list is empty.
        if(_lastInventory!=inventory||PortBox.ItemsSource==null)
        {
            // Keeps the driver grid selection across rescans by matching the hardware ID.
            string? selectedId=(DriverGrid.SelectedItem as PortDevice)?.HardwareId;
            DriverGrid.ItemsSource=devices;
            DriverGrid.SelectedItem=devices.FirstOrDefault(d=>d.HardwareId==selectedId);
            var ports=devices.Where(x=>x.Port.Length>0).ToArray();
            PortBox.ItemsSource=ports;
            // Keeps the previously chosen COM port if it is still present; otherwise it falls back
            // to the first port.
            PortBox.SelectedItem=ports.FirstOrDefault(x=>x.Port==previous)??ports.FirstOrDefault();
            // Counts devices whose status text contains the same error marker that Connect
            // rejects.
            Log($"检测到 {ports.Length} 个串口，{devices.Count(x=>x.Status.Contains("代码"))} 个异常 USB/串口设备。");
            _lastInventory=inventory;
        }
        }
        finally{_scanning=false;UpdateState();QueueDriverCheck();}
    }

    private async void Refresh_Click(object sender,RoutedEventArgs e)=>await Run(RefreshDevices);

    private void Driver_Click(object sender,RoutedEventArgs e)
    {
        // Prefers the driver grid selection, then the selected serial port.
        var device=DriverGrid.SelectedItem as PortDevice??PortBox.SelectedItem as PortDevice;
        if(device==null||device.DriverUrl.Length==0){MessageBox.Show(this,"未找到对应厂商，请选择设备并核对硬件 ID。","驱动检测");return;}
        MessageBox.Show(this,"设备："+device.Name+"\n硬件 ID："+device.HardwareId,"官方驱动页面");
        // Shell execution opens the vendor URL in the default browser.
        Process.Start(new ProcessStartInfo(device.DriverUrl){UseShellExecute=true});
    }

    private async void Connect_Click(object sender,RoutedEventArgs e)=>await Connect();
    private async Task Connect()=>await Run(async token=>
    {
        if(PortBox.SelectedItem is not PortDevice selected)throw new InvalidOperationException("没有可连接的 COM 口，请检查转接线及驱动。");
        if(selected.Status.Contains("代码"))throw new InvalidOperationException("所选串口存在驱动/设备异常，请先处理。");
        // Parse failures on the combo box values throw and are reported by Run.
        var settings=new SerialSettings(selected.Port,int.Parse(Selected(BaudBox)),int.Parse(Selected(BitsBox)),Enum.Parse<Parity>(Selected(ParityBox)),
            Enum.Parse<StopBits>(Selected(StopBox)),Enum.Parse<Handshake>(Selected(FlowBox)),Selected(EncodingBox));
        // Transport creation runs on the thread pool so opening the port does not block the UI.
        var transport=await Task.Run(()=>_transportFactory(settings),token);
        _session=new CliSession(transport);
        // Activity can be raised off the UI thread, so logging is marshalled through the
        // Dispatcher.
        _session.Activity+=(command)=>Dispatcher.Invoke(()=>Log("> "+command));
        Log("正在连接 "+transport.Name+"。");
        try
        {
        await _session.LoginAsync(UsernameBox.Text.Trim(),PasswordBox.Password,EnableBox.Password,token);
        Log("已连接："+_session.Hostname+"。"+(_session.SupportsConfiguration?"":"尚未识别命令系统，当前只读。"));
        await ReadConfig(token);
        }catch{_session.Dispose();_session=null;throw;}
    });

    private void Disconnect_Click(object sender,RoutedEventArgs e)
    {
        // Asks for confirmation only when a change is pending.
        if(_pendingChange && MessageBox.Show(this,"存在待确认或未保存的配置变更，是否断开连接？","断开连接",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        // Clearing _pendingChange here drops the pending state even though the device may still
        // hold unsaved changes.
        _session?.Dispose();_session=null;_config=null;_pendingChange=false;
        NetworkEditor.LoadConfig(null);
        InvalidatePlans();
        InterfaceGrid.ItemsSource=null;SourceBox.ItemsSource=null;TargetBox.ItemsSource=null;BackupSyntaxBox.SelectedIndex=0;
        DeviceSubtitle.Text="";
        Log("连接已关闭。");
        UpdateState();
        QueueDriverCheck();
    }

    private void NeedSession()
    {
        if(!Ready)throw new InvalidOperationException("请先连接设备；会话异常时需要断开重连。");
    }

    private void NeedConfig()
    {
        NeedSession();
        if(_config==null)throw new InvalidOperationException("请先读取设备配置。");
    }

    private async Task ReadConfig(CancellationToken token)
    {
        NeedSession();
        var config=await _session!.ReadConfigAsync(token);
        // A result with an unknown hostname or no interfaces is refused, so no writable baseline
        // or plan is ever built from it.
        if(config.Hostname=="unknown" || !config.Interfaces.Any())
            throw new InvalidDataException("设备返回不包含完整 hostname / interface，未建立可写基线。");
        DisplayConfig(config);
        Log($"配置已读取：{config.Hostname}，{config.Interfaces.Count()} 个接口。界面密码已隐藏。");
    }

    private void DisplayConfig(RouterConfig config)
    {
        _config=config;
        // Existing plans were built against the previous configuration, so they are discarded.
        InvalidatePlans();
        NetworkEditor.LoadConfig(config);
        InterfaceGrid.ItemsSource=config.Interfaces.Select(b=>
        {
            var line=b.Lines.Select(l=>l.Trim()).FirstOrDefault(l=>l.StartsWith("ip address ")||l.StartsWith("switchport access vlan "))
                ?.Replace("ip address ","")?.Replace("switchport access ","")??"未配置";
            // [12..] removes the 12-character "description " prefix.
            var description=b.Lines.Select(l=>l.Trim()).FirstOrDefault(l=>l.StartsWith("description "))?[12..]??"";
            return new{接口=b.Name,地址=line,描述=description,状态=b.Lines.Any(l=>l.Trim()=="shutdown")?"已 shutdown":"未配置 shutdown"};
        }).ToArray();
        InterfaceSummary.Text=$"{config.Hostname}  /  {config.Interfaces.Count()} 个接口";
        // Only physical ports are offered for the WAN move. The defaults prefer GigabitEthernet
        // 0/0 and 0/1, otherwise the first and last ports.
        var portNames=config.Interfaces.Select(b=>b.Name).Where(DeviceProfile.IsPhysical).ToArray();
        SourceBox.ItemsSource=portNames;TargetBox.ItemsSource=portNames;
        SourceBox.SelectedItem=portNames.FirstOrDefault(n=>n=="GigabitEthernet 0/0")??portNames.FirstOrDefault();
        TargetBox.SelectedItem=portNames.FirstOrDefault(n=>n=="GigabitEthernet 0/1")??portNames.LastOrDefault();
        VerifyBox.Items.Clear();
        foreach(var item in config.Profile.Checks(config))VerifyBox.Items.Add(item);
        VerifyBox.SelectedIndex=0;
    }

    private async void Read_Click(object sender,RoutedEventArgs e)=>await Run(ReadConfig);

    private void InvalidatePlans()
    {
        _importPlan=null;_wanPlan=null;
        // Null checks cover calls made before the controls exist.
        if(ApplyImportButton!=null)ApplyImportButton.IsEnabled=false;
        if(ApplyWanButton!=null)ApplyWanButton.IsEnabled=false;
        NetworkEditor?.Invalidate();
    }

    private async void Backup_Click(object sender,RoutedEventArgs e)=>await Run(async token=>
    {
        NeedSession();
        var (backup,path)=await _store.CaptureAsync(_session!,token);
        SetBackup(backup,path);
        Log("加密备份已完成："+Path.GetFileName(path));
    });

    private void SetBackup(DeviceBackup backup,string path)
    {
        _backup=backup;BackupPathText.Text=path;
        // Demo backups are labelled in the hint and refused later by the import path.
        BackupHint.Text=$"{(backup.Demo?"测试备份 / ":"")}{backup.Hostname} · {backup.Created:yyyy-MM-dd HH:mm:ss}";
        ShowBackup();
    }

    private void ShowBackup()
    {
        if(BackupPreview!=null&&_backup!=null)
            BackupPreview.Text=RouterConfig.Redact(BackupPartBox.SelectedIndex==1?_backup.Startup:_backup.Running);
    }

    private void BackupPart_Changed(object sender,SelectionChangedEventArgs e)=>ShowBackup();

    /// <summary>
    /// Runs inside Run so load or decryption errors are reported the usual way.
    /// </summary>
    private async void OpenBackup_Click(object sender,RoutedEventArgs e)=>await Run(_=>
    {
        var dialog=new OpenFileDialog{Filter="FieldConsole 加密备份|*.fcbak"};
        if(dialog.ShowDialog(this)==true){SetBackup(BackupStore.Load(dialog.FileName),dialog.FileName);Log("已打开备份。");}
        return Task.CompletedTask;
    });

    private async void Export_Click(object sender,RoutedEventArgs e)=>await Run(async token=>
    {
        if(_backup==null)throw new InvalidOperationException("请先备份设备或打开已有备份。");
        if(MessageBox.Show(this,"将导出包含密码和密钥的明文配置，是否继续？","明文导出",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        var dialog=new SaveFileDialog{Filter="配置文本|*.txt",FileName=_backup.Hostname+"_"+(BackupPartBox.SelectedIndex==1?"startup":"running")+".txt"};
        if(dialog.ShowDialog(this)==true)
        {
            // Writes the unredacted text as UTF-8 without a BOM, only after the explicit plaintext
            // warning.
            await File.WriteAllTextAsync(dialog.FileName,BackupPartBox.SelectedIndex==1?_backup.Startup:_backup.Running,new UTF8Encoding(false),token);
            Log("明文配置已导出。");
        }
    });

    private void BackupFolder_Click(object sender,RoutedEventArgs e)
    {
        // The folder is created first so the shell has something to open.
        Directory.CreateDirectory(_store.Root);
        Process.Start(new ProcessStartInfo(_store.Root){UseShellExecute=true});
    }

    private async void ImportFile_Click(object sender,RoutedEventArgs e)=>await Run(async token=>
    {
        var dialog=new OpenFileDialog{Filter="配置 / 加密备份|*.txt;*.cfg;*.conf;*.fcbak"};
        if(dialog.ShowDialog(this)!=true)return;
        await LoadImportFileAsync(dialog.FileName,token);
    });

    internal async Task LoadImportFileAsync(string path,CancellationToken token)
    {
        // Clears the previous import state first, so a failed load leaves nothing that can be
        // planned.
        _importPlan=null;_importText=null;_importDialect=null;UpdateState();
        ImportPreview.Text="正在检查文件。";
        // Rejects files over 8,000,000 bytes before reading them.
        if(new FileInfo(path).Length>8_000_000)throw new InvalidDataException("文件过大。");
        if(Path.GetExtension(path).Equals(".fcbak",StringComparison.OrdinalIgnoreCase))
        {
            var backup=BackupStore.Load(path);
            if(backup.Demo)throw new InvalidDataException("该备份为测试数据，不能导入设备。");
            _importDialect=DeviceProfile.Detect(backup.Version).Dialect;
            // The dialect is compared here only when connected; ImportPlan_Click checks it again
            // against the loaded configuration.
            if(Ready&& _importDialect!=_session!.Profile.Dialect)
                throw new InvalidDataException("备份文件的命令系统与当前设备不一致，不能直接导入。");
            _importText=backup.Running;ImportPathText.Text=path+"（运行配置）";
        }
        else
        {
            var bytes=await File.ReadAllBytesAsync(path,token);
            // Strict UTF-8 throws on invalid bytes, which triggers the fallback.
            try{_importText=new UTF8Encoding(false,true).GetString(bytes);}
            catch(DecoderFallbackException){System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);_importText=System.Text.Encoding.GetEncoding("gb18030",EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback).GetString(bytes);}
            ImportPathText.Text=path;
        }
        // Parses without a profile only as a syntax check; the result is discarded and parse
        // errors propagate to Run.
        RouterConfig.Parse(_importText,null);
        _importPlan=null;
        ImportPreview.Text="文件预览（已隐藏密码，尚未生成计划）\n\n"+RouterConfig.Redact(_importText);
    }

    private async void ImportPlan_Click(object sender,RoutedEventArgs e)=>await Run(_=>
    {
        NeedConfig();
        if(_importText==null)throw new InvalidOperationException("请先选择配置文件。");
        // Text files leave _importDialect null, so only backup-based imports get this check.
        if(_importDialect!=null&&_importDialect!=_config!.Profile.Dialect)
            throw new InvalidDataException("备份文件的命令系统与当前设备不一致，不能直接导入。");
        _importPlan=PlanBuilder.Import(_config!,_importText);
        var importedConfig=RouterConfig.Parse(_importText,_config!.Profile);
        // Flattens each block into its header plus "header / line" entries; for example, a block
        // "interface Gi0/1" with " description WAN" yields "interface Gi0/1" and "interface Gi0/1
        // / description WAN".
        var before=_config.Blocks.SelectMany(b=>new[]{b.Header}.Concat(b.Lines.Select(l=>b.Header+" / "+l.Trim()))).ToHashSet();
        var after=importedConfig.Blocks.SelectMany(b=>new[]{b.Header}.Concat(b.Lines.Select(l=>b.Header+" / "+l.Trim()))).ToHashSet();
        // Lists only entries present in the import but not on the device; removed lines do not
        // appear in this reference diff.
        var differences=after.Except(before).ToArray();
        ImportPreview.Text=_importPlan.Preview+$"\n\n--- 文本差异参考：{differences.Length} 项新增或不同 ---\n"+RouterConfig.Redact(string.Join("\n",differences.Select(x=>"+ "+x)));
        Log($"导入计划：{_importPlan.Commands.Count} 条命令，{_importPlan.Errors.Count} 个阻止项。");
        return Task.CompletedTask;
    });

    private void WanInput_Changed(object sender,SelectionChangedEventArgs e)
    {_wanPlan=null;if(ApplyWanButton!=null)ApplyWanButton.IsEnabled=false;}

    private async void WanPlan_Click(object sender,RoutedEventArgs e)=>await Run(_=>
    {
        NeedConfig();
        _wanPlan=PlanBuilder.Wan(_config!,SourceBox.SelectedItem?.ToString()??"",TargetBox.SelectedItem?.ToString()??"",BackupSyntaxBox.SelectedIndex);
        WanPreview.Text=_wanPlan.Preview;
        Log($"WAN 计划：{_wanPlan.Commands.Count} 条命令，{_wanPlan.Errors.Count} 个阻止项。");
        return Task.CompletedTask;
    });

    private async void ApplyImport_Click(object sender,RoutedEventArgs e)=>await Apply(_importPlan);
    private async void ApplyWan_Click(object sender,RoutedEventArgs e)=>await Apply(_wanPlan);

    private async Task Apply(ChangePlan? plan)
    {
        // Does nothing without an applicable plan and a ready session. The confirmation dialog is
        // shown before Run, while the window is not yet busy.
        if(plan?.CanApply!=true||!Ready)return;
        var confirm=new ConfirmWindow(plan.Title,_session!.Hostname,$"{plan.Title}\n命令数量：{plan.Commands.Count}\n执行前备份配置，执行后单独保存。"){Owner=this};
        if(confirm.ShowDialog()!=true)return;
        await Run(async token=>
        {
            var executor=new ChangeExecutor(_store);
            // Progress events may arrive off the UI thread; for example, 3 of 12 commands done
            // gives a value of 25.
            executor.Progress+=(done,total,cmd)=>Dispatcher.Invoke(()=>Progress.Value=total>0?done*100.0/total:0);
            // Set before execution so a partly applied plan still counts as an unsaved change.
            _pendingChange=true;
            try
            {
                var config=await executor.ApplyAsync(_session!,plan,token);
                DisplayConfig(config);
                Log("计划执行完成，已回读配置。尚未 write；请检查链路、OSPF、路由与实际业务。");
                // Only plans carrying a Source get the cable-move reminder.
                if(plan.Source!=null)MessageBox.Show(this,$"配置已从 {plan.Source} 迁移到 {plan.Target}。\n\n请移动 WAN 网线，检查链路与业务后保存配置。","换口完成");
            }
            finally
            {
                InvalidatePlans();
                // Plans are invalidated whether or not execution succeeded, and the executor's
                // pre-change backup, when one exists, becomes the current backup.
                if(executor.LastBackupPath!=null){SetBackup(BackupStore.Load(executor.LastBackupPath),executor.LastBackupPath);Log($"变更前备份：{executor.LastBackupPath}\n已确认完成 {executor.Completed} 条命令。执行记录位于同名 .journal.txt。");}
            }
        });
    }

    private async void Verify_Click(object sender,RoutedEventArgs e)=>await Run(async token=>
    {
        NeedSession();
        // Runs the selected verify command and logs its output redacted.
        var output=await _session!.CommandAsync(Selected(VerifyBox),token);
        Log(output.Length==0?"设备未返回内容。":output);
    });

    private async void Save_Click(object sender,RoutedEventArgs e)
    {
        if(!Ready)return;
        var confirm=new ConfirmWindow("保存设备配置",_session!.Hostname,"请确认接口、路由和实际业务已经验证。\n将执行 write，用当前运行配置更新设备启动配置。\n保存前会再生成一次完整备份。"){Owner=this};
        if(confirm.ShowDialog()!=true)return;
        await Run(async token=>
        {
            // A full backup is taken before write, so the parsed running configuration below is
            // exactly what was captured.
            var (backup,path)=await _store.CaptureAsync(_session!,token);
            SetBackup(backup,path);
            var before=RouterConfig.Parse(backup.Running,_session.Profile);
            var output=await _session.SaveStartupAsync(token);
            var startup=RouterConfig.Parse(await _session.CommandAsync("show startup-config",token),_session.Profile);
            // Success requires the read-back startup configuration to hash the same as the
            // captured running configuration; otherwise _pendingChange stays set.
            if(before.Hash!=startup.Hash)throw new InvalidDataException("write 已发送，但启动配置与运行配置回读不一致。请人工检查，不能确认保存成功。");
            _pendingChange=false;Log("write 完成，启动配置回读校验一致。"+output);
        });
    }

    /// <summary>
    /// Only signals the token; the running action decides when to stop.
    /// </summary>
    private void Cancel_Click(object sender,RoutedEventArgs e){_operation?.Cancel();Log("已请求停止。");}

    private void Update_Click(object sender,RoutedEventArgs e)
    {
        // Updates are allowed only while idle, disconnected and without pending changes.
        if(_busy||_session!=null||_pendingChange)return;
        // Blocks driver checks while the modal update dialog is open.
        _maintenanceOpen=true;
        try
        {
            var window=new UpdateWindow{Owner=this};
            if(window.ShowDialog()==true&&window.DownloadedPath!=null&&window.Release!=null)
            {UpdateClient.LaunchVerified(window.DownloadedPath,window.Release);Close();}
        }
        catch(Exception ex){Log("更新未启动："+ex.Message,true);}
        finally{_maintenanceOpen=false;QueueDriverCheck();}
    }

    private void Window_Closing(object sender,System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused while any operation runs, because it could interrupt writes or a
        // driver install.
        if(_busy){MessageBox.Show(this,_installingDriver?"驱动正在安装，请等待 Windows 返回后再关闭。":"请先停止当前任务，等待返回后再关闭。");e.Cancel=true;return;}
        if(_pendingChange && MessageBox.Show(this,"存在待确认或未保存的配置变更，是否关闭软件？","关闭软件",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)
        {e.Cancel=true;return;}
        // Stops any further driver checks before the session is released.
        _closing=true;
        _timer.Stop();
        _session?.Dispose();
    }
}
