using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace FrontEnd.Core;

/// <summary>
/// The version the code checks against, and the server addresses from servers.json, shipped beside the program.
/// </summary>
public static class Globals
{
	public const string APPVER = "4.0.14";

	private static readonly JObject Servers = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "servers.json")));

	public static readonly string API_SERVER = (string)Servers["ApiServer"]!;

	public static readonly string OFFICE_SERVER = (string)Servers["OfficeServer"]!;
}
