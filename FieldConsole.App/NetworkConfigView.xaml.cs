/*
 * Builds a parameter form for each configuration feature, fills it from a loaded RouterConfig, and
 * turns the entered values into a ChangePlan through NetworkPlans. Choosing a feature or loading a
 * config rebuilds the form. Every user edit discards the current plan through Invalidate, so Apply
 * and Export only act on a plan generated from the values now on screen. Controls are stored in
 * _fields by key and read back through Value, Checked and State, which return empty or default
 * values for keys the current feature lacks. Applying the plan is left to subscribers of
 * ApplyRequested.
 */
using FieldConsole.Core;
using System.Text;
using Microsoft.Win32;
using System.IO;
using MessageBox = System.Windows.MessageBox;

namespace FieldConsole.App;

public partial class NetworkConfigView
{
    /// <summary>
    /// Null until a device config is loaded; Generate, ShowCurrent and FillPort check it before
    /// use.
    /// </summary>
    private RouterConfig? _config;
    /// <summary>
    /// _loading is true while CreateForm or FillPort set control values, so Changed ignores those
    /// programmatic edits instead of discarding the plan and redrawing for each one.
    /// </summary>
    private bool _writable, _loading;
    /// <summary>
    /// Holds only the current feature's controls and is cleared on every rebuild, so a key from
    /// another feature reads as empty or unchecked.
    /// </summary>
    private readonly Dictionary<string, System.Windows.FrameworkElement> _fields = new();
    public ChangePlan? Plan { get; private set; }
    public event Action<ChangePlan>? ApplyRequested;
    public NetworkConfigView() { InitializeComponent(); CreateForm(); }
    /// <summary>
    /// Throws KeyNotFoundException for a key the current feature did not create.
    /// </summary>
    internal System.Windows.FrameworkElement Field(string key) => _fields[key];
    internal void SelectFeature(int index) => FeatureBox.SelectedIndex = index;
    /// <summary>
    /// The plan is invalidated before the rebuild so a plan built against the previous config
    /// cannot be applied.
    /// </summary>
    public void LoadConfig(RouterConfig config) { _config = config; Invalidate(); CreateForm(); }
    /// <summary>
    /// Generate needs write access and a config, Apply needs write access and an applicable plan,
    /// and Export needs only an applicable plan.
    /// </summary>
    public void SetWritable(bool writable) { _writable = writable; GenerateButton.IsEnabled = writable && _config is not null; ApplyButton.IsEnabled = writable && Plan?.CanApply == true; ExportButton.IsEnabled = Plan?.CanApply == true; }
    public void Invalidate() {
        Plan = null;
        // If the named buttons are not assigned yet, only Plan is cleared.
        if (ApplyButton is null) return;
        ApplyButton.IsEnabled = false;
        ExportButton.IsEnabled = false;
        PlanPreview.Text = "暂无配置计划。填写参数后点击“生成配置计划”。";
    }
    private void Changed() { if (_loading) return; Invalidate(); ShowCurrent(); }
    /// <summary>
    /// FieldsPanel is null when the selection event fires before the panel exists; the
    /// constructor's CreateForm builds the form afterwards.
    /// </summary>
    private void Feature_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (FieldsPanel is null) return; Invalidate(); CreateForm(); }
    private System.Windows.Controls.TextBlock Label(string text) => new() { Text = text, Style = (System.Windows.Style)FindResource("Label") };
    private void Text(string key, string label, string value = "") {
        FieldsPanel.Children.Add(Label(label));
        var box = new System.Windows.Controls.TextBox { Text = value, MaxLength = 256 };
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        box.TextChanged += (_, _) => Changed();
        _fields[key] = box; FieldsPanel.Children.Add(box);
    }
    private void Choice(string key, string label, IEnumerable<string> values, int selected = 0) {
        FieldsPanel.Children.Add(Label(label));
        var box = new System.Windows.Controls.ComboBox { ItemsSource = values.ToArray(), SelectedIndex = selected };
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        // Choosing another port refills the other fields from that interface, but not while the
        // form is being built or filled.
        box.SelectionChanged += (_, _) => { if (!_loading && key == "port") FillPort(); Changed(); };
        _fields[key] = box; FieldsPanel.Children.Add(box);
    }
    private void Check(string key, string label) {
        var box = new System.Windows.Controls.CheckBox { Content = new System.Windows.Controls.TextBlock { Text = label }, Margin = new System.Windows.Thickness(0, 14, 0, 4) };
        box.Checked += (_, _) => Changed(); box.Unchecked += (_, _) => Changed();
        _fields[key] = box; FieldsPanel.Children.Add(box);
    }
    /// <summary>
    /// Text boxes give trimmed text and combo boxes the selected item's text; a missing key or no
    /// selection gives "".
    /// </summary>
    private string Value(string key) => !_fields.TryGetValue(key, out var field)
        ? ""
        : field is System.Windows.Controls.TextBox box ? box.Text.Trim() : (field as System.Windows.Controls.ComboBox)?.SelectedItem?.ToString() ?? "";
    private bool Checked(string key) => _fields.TryGetValue(key, out var f) && f is System.Windows.Controls.CheckBox { IsChecked: true };
    /// <summary>
    /// The selected index is cast straight to AdminState, so the option order in Admin must match
    /// the enum's order; index -1 becomes 0.
    /// </summary>
    private AdminState State => _fields.TryGetValue("state", out var f) && f is System.Windows.Controls.ComboBox b
        ? (AdminState)Math.Max(b.SelectedIndex, 0)
        : AdminState.Keep;
    /// <summary>
    /// The finally block resets _loading even if building the form throws, so later edits are not
    /// silently ignored.
    /// </summary>
    private void CreateForm() {
        _loading = true;
        try {
            _fields.Clear(); FieldsPanel.Children.Clear();
            // Keeps physical Ethernet interfaces with a space and two or three slash-separated
            // numbers: "GigabitEthernet 0/1" and "FastEthernet 0/0/1" match, but
            // "GigabitEthernet0/1" and "VLAN 10" do not.
            ConfigBlock[] ports = _config?.Interfaces.Where(b => System.Text.RegularExpressions.Regex.IsMatch(b.Name, "^(?:FastEthernet|GigabitEthernet) \\d+(?:/\\d+){1,2}$")).ToArray() ?? [];
            switch (FeatureBox.SelectedIndex) {
                case 0: Text("vlan", "VLAN ID（1-4094）"); Text("name", "VLAN 名称（留空保持）"); Text("address", "网关 IPv4（可选）"); Text("mask", "网关子网掩码（可选）"); Admin(); break;
                // OrderByDescending on a bool puts ports with a switchport line first. Uplink uses
                // OrderBy to list them last, and the stable sort keeps config order within each
                // group.
                case 1: Choice("port", "LAN 接口", ports.OrderByDescending(p => p.Lines.Any(l => l.Trim().StartsWith("switchport"))).Select(p => p.Name)); Text("vlan", "目标 Access VLAN"); Check("l2", "已确认该接口为二层交换口"); break;
                case 2: Choice("port", "上联接口", ports.OrderByDescending(p => p.Lines.Any(l => l.Trim().StartsWith("switchport"))).Select(p => p.Name)); Text("vlans", "允许 VLAN（如 102,103,105-106）"); Text("native", "PVID / Native VLAN"); Check("l2", "已确认该接口为二层交换口"); break;
                case 3: Choice("port", "三层上联接口", ports.OrderBy(p => p.Lines.Any(l => l.Trim().StartsWith("switchport"))).Select(p => p.Name)); Text("address", "上联 IPv4 地址"); Text("mask", "上联子网掩码"); Text("description", "端口描述（英文，留空保持）"); Admin(); Check("routed", "已确认该接口为三层路由口"); break;
                // Unlike the other port lists, this one also accepts "VLAN n" interfaces.
                case 4: Choice("port", "接口", _config?.Interfaces.Where(p => System.Text.RegularExpressions.Regex.IsMatch(p.Name, "^(?:(?:FastEthernet|GigabitEthernet) \\d+(?:/\\d+){1,2}|VLAN \\d+)$")).Select(p => p.Name) ?? Array.Empty<string>()); Text("description", "端口描述（英文，留空保持）"); Admin(); break;
                case 5: Text("hostname", "设备名称", _config?.Hostname ?? ""); Text("dns", "新增 DNS IPv4（逗号分隔，最多 3 个）"); Text("ntp", "新增 NTP 服务器 IPv4"); break;
                case 6: Choice("operation", "操作", ["添加路由", "删除精确匹配路由"]); Text("network", "目的网络（默认路由填 0.0.0.0）"); Text("mask", "子网掩码（默认路由填 0.0.0.0）"); Text("gateway", "下一跳 IPv4"); break;
                case 7: Choice("port", "接口", ports.Select(p => p.Name)); Choice("mode", "目标工作模式", ["三层路由口", "二层交换口"]); Check("reset", "确认清除该端口原 VLAN / IP 配置"); break;
            }
            // FillPort runs after the controls exist so the first listed port pre-fills the form,
            // and SetWritable resets the buttons for the cleared plan.
            FillPort(); ShowCurrent(); SetWritable(_writable);
        } finally { _loading = false; }
    }
    private void Admin() => Choice("state", "接口管理状态", ["保持现状", "启用接口", "关闭接口"]);
    /// <summary>
    /// Copies the selected interface's description, address, mask, access VLAN and native VLAN into
    /// whichever of those fields the form has; Set skips missing keys.
    /// </summary>
    private void FillPort() {
        if (_config is null || !_fields.ContainsKey("port")) return;
        var block = _config.Interfaces.FirstOrDefault(b => b.Name == Value("port"));
        if (block is null) return;
        // The previous value is restored rather than set to false, because CreateForm calls this
        // while _loading is already true.
        bool old = _loading; _loading = true;
        try {
            string[] lines = block.Lines.Select(l => l.Trim()).ToArray();
            // [12..] removes "description ", so "description WAN link" gives "WAN link".
            Set("description", lines.FirstOrDefault(l => l.StartsWith("description "))?[12..] ?? "");
            var ip = lines.FirstOrDefault(l => l.StartsWith("ip address "))?.Split(' ');
            Set("address", ip?.ElementAtOrDefault(2) ?? ""); Set("mask", ip?.ElementAtOrDefault(3) ?? "");
            // [23..] removes "switchport access vlan "; with no such line the field shows "1".
            Set("vlan", lines.FirstOrDefault(l => l.StartsWith("switchport access vlan "))?[23..] ?? "1");
            var nativePrefix = _config.Profile.NativePrefix;
            Set("native", lines.FirstOrDefault(l => l.StartsWith(nativePrefix))?[nativePrefix.Length..] ?? "1");
            Set("vlans", "");
            // Confirmations and the admin state are reset on every port change, so a confirmation
            // given for one port does not carry over to another.
            foreach (var id in new[] { "l2", "routed", "reset" }) if (_fields.TryGetValue(id, out var f) && f is System.Windows.Controls.CheckBox c) c.IsChecked = false;
            if (_fields.TryGetValue("state", out var state) && state is System.Windows.Controls.ComboBox combo) combo.SelectedIndex = 0;
        } finally { _loading = old; }
        void Set(string key, string text) { if (_fields.TryGetValue(key, out var f) && f is System.Windows.Controls.TextBox b) b.Text = text; }
    }
    private void ShowCurrent() {
        if (_config is null) { CurrentText.Text = "尚未读取设备配置"; return; }
        IEnumerable<ConfigBlock> blocks;
        // Port features show the selected interface. The VLAN feature shows the vlan and interface
        // VLAN blocks for the entered ID, or every vlan block if the ID is empty. Routes and basic
        // settings show their own blocks.
        if (_fields.ContainsKey("port")) blocks = _config.Interfaces.Where(b => b.Name == Value("port"));
        else if (FeatureBox.SelectedIndex == 0) { var id = Value("vlan"); blocks = _config.Blocks.Where(b => id.Length == 0 ? b.Header.StartsWith("vlan ") : b.Header == "vlan " + id || b.Header == "interface VLAN " + id); }
        else if (FeatureBox.SelectedIndex == 6) blocks = _config.Blocks.Where(b => b.Header.StartsWith("ip route "));
        else blocks = _config.Blocks.Where(b => b.Header.StartsWith("hostname ") || b.Header.StartsWith("ip name-server ") || b.Header.StartsWith("ntp server "));
        var text = string.Join("\n!\n", blocks.Select(b => b.Header + "\n" + string.Join("\n", b.Lines)));
        // Blocks are separated by "!" lines, and the text passes through RouterConfig.Redact
        // before it is displayed.
        CurrentText.Text = text.Length == 0 ? "当前无对应配置" : RouterConfig.Redact(text);
    }
    internal void Generate() {
        // Invalidating first means a refusal or a null result leaves no earlier plan behind.
        Invalidate();
        if (_config is null || !_writable) { PlanPreview.Text = "请连接设备并读取当前配置。"; return; }
        // The index-to-builder mapping must match the cases in CreateForm, or values would be read
        // from the wrong fields.
        Plan = FeatureBox.SelectedIndex switch {
            0 => NetworkPlans.VlanConfig(_config, Value("vlan"), Value("name"), Value("address"), Value("mask"), State),
            1 => NetworkPlans.Access(_config, Value("port"), Value("vlan"), Checked("l2")),
            2 => NetworkPlans.Trunk(_config, Value("port"), Value("vlans"), Value("native"), Checked("l2")),
            3 => NetworkPlans.Uplink(_config, Value("port"), Value("address"), Value("mask"), Value("description"), State, Checked("routed")),
            4 => NetworkPlans.PortSettings(_config, Value("port"), Value("description"), State),
            5 => NetworkPlans.Basic(_config, Value("hostname"), Value("dns"), Value("ntp")),
            6 => NetworkPlans.Route(_config, Value("network"), Value("mask"), Value("gateway"), Value("operation") == "删除精确匹配路由"),
            7 => NetworkPlans.PortMode(_config, Value("port"), Value("mode") == "三层路由口", Checked("reset")),
            _ => null
        };
        // A plan that cannot be applied is still previewed; SetWritable then keeps Apply and
        // Export disabled.
        PlanPreview.Text = Plan?.Preview ?? "请选择配置功能。";
        SetWritable(_writable);
    }

    private void Generate_Click(object sender, System.Windows.RoutedEventArgs e) => Generate();

    /// <summary>
    /// Conditions are checked again at click time, using the same rule SetWritable uses to enable
    /// Apply.
    /// </summary>
    private void Apply_Click(object sender, System.Windows.RoutedEventArgs e) { if (_writable && Plan?.CanApply == true) ApplyRequested?.Invoke(Plan); }

    private void Export_Click(object sender, System.Windows.RoutedEventArgs e) {
        if (Plan?.CanApply != true) return;
        // _config! holds because Generate only assigns Plan when a config is loaded. The file name
        // uses the hostname and the local timestamp.
        var dialog = new SaveFileDialog { Filter = "配置计划|*.txt", FileName = $"{_config!.Hostname}_{DateTime.Now:yyyyMMdd_HHmmss}_plan.txt" };
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) != true) return;
        // Written as UTF-8 without a BOM. Only IO and access errors are shown to the user; any
        // other exception propagates.
        try { File.WriteAllText(dialog.FileName, Plan.Preview, new UTF8Encoding(false)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { MessageBox.Show(System.Windows.Window.GetWindow(this), ex.Message, "导出未完成"); }
    }
}
