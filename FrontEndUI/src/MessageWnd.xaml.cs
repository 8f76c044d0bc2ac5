/*
 * Shows text and optional details, with a fallback title when none is given.
 */
using System.Windows;

namespace FrontEnd.UI;

/// <summary>
/// A message with OK, or Yes and No.
/// </summary>
public partial class MessageWnd : Window
{
	public enum IconType
	{
		Information
	}

	public MessageWnd(string text, string? title, string? details, bool yesNo, IconType icon, int width)
	{
		InitializeComponent();
		this.text.Text = text;
		this.details.Text = details ?? "";
		Title = title ?? "Implicit for Outlook";
		Width = width;
		symbol.Text = icon == IconType.Information ? "\u2139" : "";
		// Without yesNo, the Yes button reads OK and No is hidden; either way, Yes sets
		// DialogResult to true, so the window must be shown with ShowDialog.
		if (!yesNo)
		{
			yes.Content = "OK";
			no.Visibility = Visibility.Collapsed;
		}
	}

	private void OnYes(object sender, RoutedEventArgs e) => DialogResult = true;
}
