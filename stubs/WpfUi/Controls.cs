// Stand-in for the WPF-UI package's controls (not served here): just enough for MainView.xaml to build.
// On Windows the real WPF-UI package takes its place.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>The window MainView derives from: a plain WPF window here.</summary>
public class FluentWindow : Window
{
}

/// <summary>The window's title bar: a plain control here.</summary>
public class TitleBar : System.Windows.Controls.Control
{
}

/// <summary>The log list: the WPF ListView here.</summary>
public class ListView : System.Windows.Controls.ListView
{
}
