/*
 * Sends JSON over HTTP. SendAsync serialises the body, adds an optional bearer token and parses
 * the reply text whatever the status. CallAsync builds on it and turns any status of 400 or above
 * into an HttpRequestException.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FrontEnd.Core.Http;

/// <summary>
/// JSON over HTTP, shared by the CRM, Office and licence clients.
/// </summary>
public static class JsonHttp
{
	/// <summary>
	/// One client shared by every caller, so connections are reused.
	/// </summary>
	public static readonly HttpClient Client = new HttpClient();

	public static async Task<(HttpStatusCode Status, JToken? Json)> SendAsync(HttpClient client, HttpMethod method, string url, object? body = null, string? bearer = null, CancellationToken ct = default)
	{
		using var request = new HttpRequestMessage(method, url);
		if (body != null)
		{
			// No body is sent when body is null.
			request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
		}
		if (bearer != null)
		{
			request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
		}
		using var response = await client.SendAsync(request, ct);
		var text = await response.Content.ReadAsStringAsync(ct);
		// An empty or whitespace reply gives null; text that is not JSON makes JToken.Parse throw.
		return (response.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text));
	}

	/// <summary>
	/// Sends and returns the answer; an error status throws with the server's message.
	/// </summary>
	public static async Task<JToken?> CallAsync(HttpClient client, HttpMethod method, string url, object? body = null, string? bearer = null, CancellationToken ct = default)
	{
		var (status, json) = await SendAsync(client, method, url, body, bearer, ct);
		if ((int)status >= 400)
		{
			// The message is the status followed by the "error" field, or the whole JSON when
			// there is none, for example "404: not found". The status is also kept on the
			// exception.
			throw new HttpRequestException($"{(int)status}: {(json as JObject)?["error"] ?? json}", null, status);
		}
		return json;
	}
}
