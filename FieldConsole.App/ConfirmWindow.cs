/*
 * Builds a fixed-size confirmation dialog in code whose accept button stays disabled until the
 * user types the host name exactly and ticks the risk checkbox; accepting sets DialogResult to
 * true, while the cancel button closes it without a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FieldConsole.App;

public sealed class ConfirmWindow : Window
{
    public ConfirmWindow(string title, string hostname, string message)
    {
        Title = title; Width = 540; Height = 440; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(244, 248, 247));
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/FieldConsole;component/Assets/FieldConsole.ico"));
        var panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(new TextBlock { Text = "设备操作确认", FontSize = 22, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 16) });
        panel.Children.Add(new TextBlock { Text = "请输入设备名以确认：" + hostname, Margin = new Thickness(0, 0, 0, 8) });
        var input = new TextBox { Name = "HostnameConfirmation" };
        panel.Children.Add(input);
        var check = new CheckBox { Name = "RiskConfirmation", Content = "我已核对目标设备和本次操作。", Margin = new Thickness(0, 16, 0, 20) };
        panel.Children.Add(check);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = new Button { Content = "取消", IsCancel = true };
        // Needs a Danger style in application resources, because FindResource throws when the key
        // is absent.
        var accept = new Button { Name = "ConfirmExecution", Content = "确认执行", IsEnabled = false, Style = (Style)Application.Current.FindResource("Danger") };
        // The comparison is exact and case-sensitive: for hostname "PLC-01", typing "plc-01" or
        // adding a trailing space leaves the button disabled.
        void Validate() => accept.IsEnabled = input.Text == hostname && check.IsChecked == true;
        // Validation reruns on every text change and on both check and uncheck, so unticking
        // disables the button again.
        input.TextChanged += (_, _) => Validate(); check.Checked += (_, _) => Validate(); check.Unchecked += (_, _) => Validate();
        accept.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(cancel); buttons.Children.Add(accept); panel.Children.Add(buttons);
        Content = panel;
    }
}
