using System;
using System.Windows;
using System.Windows.Threading;

namespace FrontEnd.UI;

/// <summary>
/// A notice near the tray that closes itself after the given seconds.
/// </summary>
public partial class TrayNotificationWnd : Window
{
	private string? _image;

	public TrayNotificationWnd(int seconds)
	{
		InitializeComponent();
		var area = SystemParameters.WorkArea;
		Loaded += (s, e) => { Left = area.Right - ActualWidth - 8; Top = area.Bottom - ActualHeight - 8; };
		var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
		timer.Tick += (s, e) => { timer.Stop(); Close(); };
		timer.Start();
	}

	public string Message { get => message.Text; set => message.Text = value; }

	/// <summary>
	/// "Info", or a warning otherwise.
	/// </summary>
	public string? Image { get => _image; set { _image = value; symbol.Text = value == "Info" ? "\u2139" : "\u26A0"; } }
}
