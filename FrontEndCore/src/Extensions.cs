/*
 * Gathers small helpers: JSON parsing from strings and streams, file-name cleaning, and writing a
 * text reply to an HTTP listener response.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FrontEnd.Core;

public static class Extensions
{
	public static dynamic DeserializeJson(this string json) => JObject.Parse(json);

	public static async Task<T?> DeserializeAsync<T>(this Stream stream)
	{
		// leaveOpen keeps the caller's stream open after the reader is disposed.
		using var reader = new StreamReader(stream, leaveOpen: true);
		return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync());
	}

	/// <summary>
	/// Each invalid character is replaced one for one, so "a:b" becomes "a_b" and the length stays
	/// the same.
	/// </summary>
	public static string ToSafeFileName(this string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

	public static void WriteString(this HttpListenerResponse response, string contentType, string text)
	{
		var bytes = Encoding.UTF8.GetBytes(text);
		response.ContentType = contentType;
		response.ContentLength64 = bytes.Length;
		response.OutputStream.Write(bytes);
		// Closing ends the response once the UTF-8 bytes are written, so this must be the last
		// write.
		response.Close();
	}
}
