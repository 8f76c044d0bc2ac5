/*
 * A plain window whose OnClose handler closes it without setting a result.
 */
using System.Windows;

namespace FrontEnd.UI;

public partial class OptionsWnd : Window
{
	public OptionsWnd()
	{
		InitializeComponent();
	}

	private void OnClose(object sender, RoutedEventArgs e) => Close();
}
