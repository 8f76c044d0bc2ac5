/*
 * Runs the Office sign-in window. It signs in with the name the user typed and saves the signed-in
 * mailbox address as Settings.OfficeUsername. On failure the window stays open and shows the error
 * message.
 */
using System;
using System.Threading.Tasks;
using Serilog;
using static FrontEnd.Core.Config;

namespace FrontEnd.Business;

/// <summary>
/// Office sign-in: sets Settings.OfficeUsername to the signed-in mailbox.
/// </summary>
public class OfficeLogin : ViewModel
{
	private string? _username;
	private string? _message;

	public OfficeLogin()
	{
		this.LoginCommand = new Command(Login);
	}

	public string? Username { get => _username; set => Set(ref _username, value); }
	public string? Message { get => _message; private set => Set(ref _message, value); }
	public Command LoginCommand { get; }

	private async Task Login()
	{
		try
		{
			// An empty name is passed when the user typed nothing.
			var office = new Office.Office(Username ?? "");
			await office.Login();
			// DialogResult closes the window, so it is set only after the address has been saved.
			Settings.OfficeUsername = office.UserSession!.UserEmail;
			this.DialogResult = true;
		}
		catch (Exception e)
		{
			Log.Error(e, $"{nameof(OfficeLogin)}:{nameof(Login)}");
			this.Message = $"Sign-in failed: {e.Message}";
		}
	}
}
