using System;
using System.Windows;

namespace FrontEnd.UI;

/// <summary>
/// Closes a window when its model sets DialogResult: as the dialog's result when shown modally.
/// </summary>
public static class DialogCloser
{
	public static readonly DependencyProperty DialogResultProperty = DependencyProperty.RegisterAttached(
		"DialogResult", typeof(bool?), typeof(DialogCloser), new PropertyMetadata(null, OnDialogResultChanged));

	public static bool? GetDialogResult(Window window) => (bool?)window.GetValue(DialogResultProperty);

	public static void SetDialogResult(Window window, bool? value) => window.SetValue(DialogResultProperty, value);

	private static void OnDialogResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not Window window || e.NewValue is not bool result)
		{
			return;
		}
		try
		{
			window.DialogResult = result;
		}
		catch (InvalidOperationException)
		{
			window.Close(); // shown modelessly
		}
	}
}
