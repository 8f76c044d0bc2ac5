using System;
using static FrontEnd.Core.Config;

namespace FrontEnd.Business;

/// <summary>
/// The first set-up: BeforeStart runs its steps (EULA, Office sign-in), then the licence is offered.
/// </summary>
public class Welcome : ViewModel
{
	private string? _message;

	public Welcome(Func<bool> showLicense)
	{
		this.StartCommand = new Command(() =>
		{
			this.BeforeStart?.Invoke();
			if (!Settings.IsConfigured)
			{
				this.Message = "The set-up is not complete: accept the licence agreement and sign in to Office.";
				return;
			}
			if (!Settings.IsLicensed)
			{
				showLicense();
			}
			this.DialogResult = true;
		});
	}

	public event Action? BeforeStart;

	public string? Message { get => _message; private set => Set(ref _message, value); }
	public Command StartCommand { get; }
}
