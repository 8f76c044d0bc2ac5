/*
 * A window whose content comes entirely from its XAML.
 */
using System.Windows;

namespace FrontEnd.UI;

public partial class LicenseWnd : Window
{
	public LicenseWnd()
	{
		InitializeComponent();
	}
}
