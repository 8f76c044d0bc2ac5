using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FrontEnd.Core;
using FrontEnd.Core.Http;
using Newtonsoft.Json.Linq;

namespace FrontEnd.Office;

/// <summary>
/// The user's Office mailbox and calendar; the server's address is in servers.json.
/// </summary>
public class Office
{
	private string? _accessToken;

	public Office(string username)
	{
		this.Username = username;
	}

	public event EventHandler? Changed;

	public string Username { get; }
	public OfficeSession? UserSession { get; private set; }

	public static Office Load() => new Office(Config.Settings.OfficeUsername ?? throw new Exception("No Office user signed in."));

	/// <summary>
	/// Signs the user in and reads the mailbox's address and aliases.
	/// </summary>
	public async Task Login(CancellationToken ct = default)
	{
		var token = await JsonHttp.CallAsync(JsonHttp.Client, HttpMethod.Post, $"{Globals.OFFICE_SERVER}/token", new { username = Username }, null, ct);
		_accessToken = (string?)token?["access_token"];
		this.UserSession = (await Call(HttpMethod.Get, "me", null, ct))!.ToObject<OfficeSession>();
		this.Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The items of a folder ("messages" or "events") of a mailbox, the user's own when null, with their named extended properties.
	/// </summary>
	public async Task<JArray> List(string? mailbox, string folder, CancellationToken ct = default) => (JArray)(await Call(HttpMethod.Get, $"{Path(mailbox)}/{folder}", null, ct))!;

	public async Task<JObject> Get(string? mailbox, string folder, string id, CancellationToken ct = default) => (JObject)(await Call(HttpMethod.Get, $"{Path(mailbox)}/{folder}/{Uri.EscapeDataString(id)}", null, ct))!;

	public async Task<JObject> Create(string? mailbox, string folder, JObject item, CancellationToken ct = default) => (JObject)(await Call(HttpMethod.Post, $"{Path(mailbox)}/{folder}", item, ct))!;

	/// <summary>
	/// Changes the given fields of an item; extended properties are merged by name.
	/// </summary>
	public async Task<JObject> Update(string? mailbox, string folder, string id, JObject changes, CancellationToken ct = default) => (JObject)(await Call(HttpMethod.Patch, $"{Path(mailbox)}/{folder}/{Uri.EscapeDataString(id)}", changes, ct))!;

	private static string Path(string? mailbox) => string.IsNullOrEmpty(mailbox) ? "me" : $"users/{Uri.EscapeDataString(mailbox)}";

	private async Task<JToken?> Call(HttpMethod method, string path, object? body, CancellationToken ct)
	{
		if (_accessToken == null)
		{
			await Login(ct);
		}
		return await JsonHttp.CallAsync(JsonHttp.Client, method, $"{Globals.OFFICE_SERVER}/{path}", body, _accessToken, ct);
	}
}

public class OfficeSession
{
	public string? UserEmail { get; set; }
	public string[]? Aliases { get; set; }
}
