/*
 * OnAgree sets DialogResult to true, which closes the window only when it was shown modally.
 */
using System.Windows;

namespace FrontEnd.UI;

public partial class EulaWnd : Window
{
	public EulaWnd()
	{
		InitializeComponent();
	}

	private void OnAgree(object sender, RoutedEventArgs e) => DialogResult = true;
}
