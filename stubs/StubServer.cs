// Stand-in for the outside servers the tray talks to, served on one port of 127.0.0.1:
//   /crm/...     the CRM (sign-in stand-in: refresh token -> access token; session; records of any module)
//   /office/...  the Office mailbox (sign-in stand-in; the user and aliases; messages and events with named extended properties)
//   /license/... the licence server: refuses every call with a code
//   /update...   the update server: the newest set-up file of a folder, as XML, and its download
// It keeps what it is sent, in memory, seeded from data.json.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FrontEnd.Stubs;

public sealed class StubServer : IDisposable
{
	public const int LicenseRefusedCode = 4;

	private readonly HttpListener _listener = new HttpListener();
	private readonly JObject _data;
	private readonly string _updatesFolder;
	private readonly string _root;

	private StubServer(int port, string dataFile, string updatesFolder)
	{
		_data = JObject.Parse(File.ReadAllText(dataFile));
		_updatesFolder = updatesFolder;
		_root = $"http://127.0.0.1:{port}";
		_listener.Prefixes.Add($"{_root}/");
	}

	public static StubServer Start(int port, string dataFile, string updatesFolder)
	{
		var server = new StubServer(port, dataFile, updatesFolder);
		server._listener.Start();
		_ = Task.Run(server.Serve);
		return server;
	}

	public static void Main(string[] args)
	{
		var port = int.Parse(args[0]);
		var folder = AppContext.BaseDirectory;
		using var server = Start(port, args.Length > 1 ? args[1] : Path.Combine(folder, "data.json"), args.Length > 2 ? args[2] : Path.Combine(folder, "updates"));
		Console.WriteLine($"Stand-ins on {server._root}; press Enter to stop.");
		Console.ReadLine();
	}

	public void Dispose() => _listener.Close();

	private async Task Serve()
	{
		while (_listener.IsListening)
		{
			HttpListenerContext context;
			try
			{
				context = await _listener.GetContextAsync();
			}
			catch
			{
				return;
			}
			_ = Task.Run(() => Answer(context));
		}
	}

	private void Answer(HttpListenerContext context)
	{
		var request = context.Request;
		var path = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
		var body = request.HasEntityBody ? JToken.Parse(new StreamReader(request.InputStream).ReadToEnd()) : null;
		var bearer = request.Headers["Authorization"]?.Replace("Bearer ", "");
		int status = 200;
		object? answer;
		try
		{
			lock (_data)
			{
				(status, answer) = path[0] switch
				{
					"crm" => Crm(request.HttpMethod, path[1..], request.QueryString, body, bearer),
					"office" => Office(request.HttpMethod, path[1..], body, bearer),
					"license" => (403, new JObject { ["code"] = LicenseRefusedCode, ["error"] = "The licence is not recognised." }),
					"update" => Update(path[1..]),
					_ => (404, Error("Not found")),
				};
			}
		}
		catch (Exception e)
		{
			(status, answer) = (500, Error(e.Message));
		}
		var bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer as string ?? JsonConvert.SerializeObject(answer));
		context.Response.StatusCode = status;
		context.Response.ContentType = answer is byte[] ? "application/octet-stream" : answer is string ? "text/xml" : "application/json";
		context.Response.OutputStream.Write(bytes);
		context.Response.Close();
	}

	private static readonly JsonMergeSettings Replace = new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace };

	private static JObject Error(string message) => new JObject { ["error"] = message };

	// CRM

	private (int, object?) Crm(string method, string[] path, System.Collections.Specialized.NameValueCollection query, JToken? body, string? bearer)
	{
		var crm = (JObject)_data["crm"]!;
		var tokens = (JObject)(crm["accessTokens"] ??= new JObject());
		if (path[0] == "token")
		{
			var userId = crm["refreshTokens"]?[(string?)body?["refresh_token"] ?? ""];
			if (userId == null)
			{
				return (401, Error("Invalid refresh token"));
			}
			var accessToken = Guid.NewGuid().ToString("N");
			tokens[accessToken] = userId;
			return (200, new JObject { ["access_token"] = accessToken });
		}
		var user = bearer == null ? null : (string?)tokens[bearer];
		if (user == null)
		{
			return (401, Error("Not signed in"));
		}
		if (path[1] == "session")
		{
			return (200, crm["users"]!.First(u => (string?)u["userId"] == user));
		}
		var records = (JArray)(crm["modules"]![path[1]] ??= new JArray());
		var record = path.Length > 2 ? records.FirstOrDefault(r => (string?)r["id"] == path[2]) as JObject : null;
		if (path.Length > 2 && record == null)
		{
			return (404, Error($"No {path[1]} record {path[2]}"));
		}
		switch (method)
		{
			case "GET":
				return (200, (JToken?)record ?? new JArray(records.Where(r => query.AllKeys.All(k => (string?)r[k!] == query[k]))));
			case "POST":
				var created = (JObject)body!.DeepClone();
				created["id"] = Guid.NewGuid().ToString("N");
				records.Add(created);
				return (201, created);
			case "PUT":
			case "PATCH":
				record!.Merge(body, Replace);
				return (200, record);
			case "DELETE":
				records.Remove(record!);
				return (200, record);
		}
		return (405, Error("Method not allowed"));
	}

	// Office mailbox

	private (int, object?) Office(string method, string[] path, JToken? body, string? bearer)
	{
		var office = (JObject)_data["office"]!;
		var tokens = (JObject)(office["accessTokens"] ??= new JObject());
		if (path[0] == "token")
		{
			var username = (string?)body?["username"];
			var user = office["users"]!.FirstOrDefault(u => string.Equals((string?)u["userEmail"], username, StringComparison.OrdinalIgnoreCase) || u["aliases"]!.Any(a => string.Equals((string?)a, username, StringComparison.OrdinalIgnoreCase)));
			if (user == null)
			{
				return (401, Error($"No mailbox for {username}"));
			}
			var accessToken = Guid.NewGuid().ToString("N");
			tokens[accessToken] = user["userEmail"];
			return (200, new JObject { ["access_token"] = accessToken });
		}
		var me = bearer == null ? null : (string?)tokens[bearer];
		if (me == null)
		{
			return (401, Error("Not signed in"));
		}
		if (path[0] == "me" && path.Length == 1)
		{
			return (200, office["users"]!.First(u => (string?)u["userEmail"] == me));
		}
		var (mailbox, rest) = path[0] == "me" ? (me, path[1..]) : (path[1], path[2..]);
		if (office["mailboxes"]?[mailbox]?[rest[0]] is not JArray items)
		{
			return (404, Error($"No folder {rest[0]} in {mailbox}"));
		}
		var item = rest.Length > 1 ? items.FirstOrDefault(i => (string?)i["id"] == rest[1]) as JObject : null;
		if (rest.Length > 1 && item == null)
		{
			return (404, Error($"No item {rest[1]}"));
		}
		switch (method)
		{
			case "GET":
				return (200, (JToken?)item ?? items);
			case "POST":
				var created = (JObject)body!.DeepClone();
				created["id"] = Guid.NewGuid().ToString("N");
				items.Add(created);
				return (201, created);
			case "PATCH":
				item!.Merge(body, Replace);
				return (200, item);
		}
		return (405, Error("Method not allowed"));
	}

	// update server

	private (int, object?) Update(string[] path)
	{
		var files = Directory.Exists(_updatesFolder) ? Directory.GetFiles(_updatesFolder) : [];
		if (path.Length > 1 && path[0] == "download")
		{
			var file = files.FirstOrDefault(f => Path.GetFileName(f) == path[1]);
			return file == null ? (404, Error("No such file")) : (200, File.ReadAllBytes(file));
		}
		var newest = files
			.Select(f => (File: Path.GetFileName(f), Match: Regex.Match(Path.GetFileNameWithoutExtension(f), @"\d+(\.\d+)+$")))
			.Where(f => f.Match.Success)
			.OrderByDescending(f => Version.Parse(f.Match.Value))
			.FirstOrDefault();
		if (newest.File == null)
		{
			return (200, "");
		}
		return (200, $"<update><new_version>{newest.Match.Value}</new_version><download_url>{_root}/update/download/{Uri.EscapeDataString(newest.File)}</download_url></update>");
	}
}
