using System.Net.Http;
using System.Threading.Tasks;
using FrontEnd.Core.Http;

namespace FrontEnd.Business;

public static class Flow
{
	/// <summary>
	/// Runs a command of the product's server and returns its JSON answer.
	/// </summary>
	public static async Task<object?> JsCommandIO(HttpClient httpClient, string url) => await JsonHttp.CallAsync(httpClient, HttpMethod.Get, url);
}
