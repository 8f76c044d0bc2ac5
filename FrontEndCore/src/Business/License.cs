/*
 * Runs the licence window: it turns the entered key into region and customer ids and stores them
 * with the user's identity in Settings. It then registers the user with the licence server and
 * checks the licence, in that order. Activation copies the server's answer into Settings, runs the
 * activated callback and closes the window. A refusal records its code for the About status.
 * Deactivation informs the server if it can, marks the product deactivated and restarts the app.
 */
using System;
using System.Threading.Tasks;
using FrontEnd.Core;
using Serilog;
using static FrontEnd.Core.Config;

namespace FrontEnd.Business;

/// <summary>
/// The licence window: the key the user enters (REGION-CUSTOMER), its activation, and deactivation.
/// </summary>
public class License : ViewModel
{
	private readonly Crm.Crm? _crm;
	private readonly Office.Office? _office;
	private readonly Action? _activated;
	private readonly Action _restartApp;
	/// <summary>
	/// Starts from the stored key, so the window shows the last key that was entered.
	/// </summary>
	private string? _licenseKey = Settings.LicenseKey;
	private string? _message;

	public License(Crm.Crm? crm, Office.Office? office, Action? activated, Action restartApp)
	{
		_crm = crm;
		_office = office;
		_activated = activated;
		_restartApp = restartApp;
		this.ActivateCommand = new Command(Activate);
		this.DeactivateProductCommand = new Command(Deactivate);
	}

	public string? LicenseKey { get => _licenseKey; set => Set(ref _licenseKey, value); }
	public string? Message { get => _message; private set => Set(ref _message, value); }
	public Command ActivateCommand { get; }
	public Command DeactivateProductCommand { get; }

	private async Task Activate()
	{
		// Splits at the first dash only, so "EU-ACME-01" gives region "EU" and customer "ACME-01";
		// a key without a dash gives one part and is rejected.
		var parts = (LicenseKey ?? "").Trim().Split('-', 2);
		if (parts.Length != 2)
		{
			this.Message = "Enter the licence key as REGION-CUSTOMER.";
			return;
		}
		// The key and ids are written to Settings before the server calls, so they stay stored
		// even when the check fails.
		Settings.LicenseKey = LicenseKey!.Trim();
		Settings.LicenseRegionId = parts[0];
		Settings.LicenseCustomerId = parts[1];
		// Prefers the signed-in Office mailbox, then the name saved by the Office sign-in window.
		Settings.LicenseUserId = _office?.UserSession?.UserEmail ?? Settings.OfficeUsername;
		Settings.LicenseUserInfo = $"{Environment.UserName}@{Environment.MachineName}";
		try
		{
			// The user is registered first; only if that call succeeds is the licence checked, and
			// either call can throw a refusal.
			await Licensing.RegisterUserIO(Settings.LicenseRegionId, Settings.LicenseCustomerId, Settings.LicenseUserId!, Settings.LicenseUserInfo, Globals.APPVER, null, null);
			var licence = await Licensing.CheckLicenseKeyIO(Settings.LicenseRegionId, Settings.LicenseCustomerId, Settings.LicenseUserId!, Settings.LicenseUserInfo, Globals.APPVER);
			Settings.LicenseError = null;
			Settings.LicenseCustomer = licence.Customer;
			Settings.LicenseTrial = licence.IsTrial;
			Settings.LicenseExpires = licence.LicenseInfo.Expires;
			Settings.LicenseProductTypes = licence.LicenseInfo.LicenseProductTypes;
			Settings.ProductUpdateUrl = licence.ProductUpdateUrl;
			Settings.Deactivated = false;
			this.Message = $"Licensed to {licence.Customer}.";
			// Runs only after every licence setting has been updated and Deactivated cleared.
			_activated?.Invoke();
			this.DialogResult = true;
		}
		catch (Licensing.InvalidLicenseException e)
		{
			Log.Error(e, $"{nameof(License)}:{nameof(Activate)}");
			// Keeps the refusal code so that the About window can show "Not licensed (error N)".
			Settings.LicenseError = e.Code;
			this.Message = $"The licence was refused ({e.Code}): {e.Message}";
		}
		catch (Exception e)
		{
			Log.Error(e, $"{nameof(License)}:{nameof(Activate)}");
			// Network or server faults leave LicenseError as it was.
			this.Message = $"The licence could not be checked: {e.Message}";
		}
	}

	/// <summary>
	/// Deactivates at the licence server, then here, and restarts the app.
	/// </summary>
	private async Task Deactivate()
	{
		try
		{
			// Missing ids are sent as empty strings; a failed call is only logged, so deactivation
			// still goes ahead locally.
			await Licensing.DeactivateUserIO(Settings.LicenseRegionId ?? "", Settings.LicenseCustomerId ?? "", Settings.LicenseUserId ?? "", Settings.LicenseUserInfo ?? "");
		}
		catch (Exception e)
		{
			Log.Error(e, $"{nameof(License)}:{nameof(Deactivate)}");
		}
		Settings.Deactivated = true;
		_restartApp();
	}
}
