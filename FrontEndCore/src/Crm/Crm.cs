using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using FrontEnd.Core;
using FrontEnd.Core.Http;
using Newtonsoft.Json.Linq;
using Serilog;

namespace FrontEnd.Crm;

/// <summary>
/// The CRM client: its address and refresh token are those the Outlook add-in last sent (setconfig).
/// </summary>
public class Crm
{
	private string? _accessToken;

	private Crm()
	{
		this.CrmApi = new CrmApi(this);
	}

	public string? Url => Config.Settings.CrmUrlFromOffice?.TrimEnd('/');
	public CrmApi CrmApi { get; }
	public CrmSession? UserSession { get; private set; }

	public static Crm Load() => new Crm();

	/// <summary>
	/// Refresh token to access token, then the user's session.
	/// </summary>
	public void Login()
	{
		var token = JsonHttp.CallAsync(JsonHttp.Client, HttpMethod.Post, $"{Url}/token", new { grant_type = "refresh_token", refresh_token = Config.Settings.CrmRefreshFromOffice }).GetAwaiter().GetResult();
		_accessToken = (string?)token?["access_token"];
		this.UserSession = this.CrmApi.Api("session", HttpMethod.Get)!.ToObject<CrmSession>();
	}

	internal string AccessToken
	{
		get
		{
			if (_accessToken == null)
			{
				Login();
			}
			return _accessToken!;
		}
	}
}

public class CrmSession
{
	public string UserId { get; set; } = "";
	public string TeamId { get; set; } = "";
}

public class CrmApi
{
	private readonly Crm _crm;

	internal CrmApi(Crm crm)
	{
		_crm = crm;
	}

	/// <summary>
	/// Calls a CRM function and returns the server's JSON.
	/// </summary>
	public JToken? Api(string func, HttpMethod method, Dictionary<string, string>? query = null, object? postData = null)
	{
		var url = $"{_crm.Url}/api/{func}";
		if (query?.Count > 0)
		{
			url += "?" + string.Join("&", query.Select(q => $"{HttpUtility.UrlEncode(q.Key)}={HttpUtility.UrlEncode(q.Value)}"));
		}
		return JsonHttp.CallAsync(JsonHttp.Client, method, url, postData, _crm.AccessToken).GetAwaiter().GetResult();
	}

	public void KeepAlive()
	{
		try
		{
			Api("session", HttpMethod.Get);
		}
		catch (Exception e)
		{
			Log.Error(e, $"{nameof(CrmApi)}:{nameof(KeepAlive)}");
		}
	}
}
