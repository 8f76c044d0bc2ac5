/*
 * Shows the app version and a one-line licence state in the About window, and offers a command
 * that opens the licence window and then refreshes that state.
 */
using System;
using FrontEnd.Core;
using static FrontEnd.Core.Config;

namespace FrontEnd.Business;

/// <summary>
/// The About window: version, licence state and the licence window.
/// </summary>
public class About : ViewModel
{
	public About(Func<bool> showLicense)
	{
		this.ShowLicenseCommand = new Command(() =>
		{
			showLicense();
			// The licence window can change the stored licence settings, so the computed status is
			// announced again once it returns.
			OnPropertyChanged(nameof(LicenseStatus));
		});
	}

	public string Version => Globals.APPVER;

	public string LicenseStatus =>
		Settings.Deactivated ? "Deactivated" :
		Settings.IsLicensed ? $"Licensed to {Settings.LicenseCustomer} until {Settings.LicenseExpires:d}{(Settings.LicenseTrial ? " (trial)" : "")}" :
		Settings.LicenseError != null ? $"Not licensed (error {Settings.LicenseError})" : "Not licensed";

	public Command ShowLicenseCommand { get; }
}
