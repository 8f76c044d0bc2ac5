/*
 * Sends each licence request to the licence server as a JSON POST to /license/{func}. All requests
 * go through Post, which splits failures into two kinds. A 4xx answer that carries a "code"
 * becomes an InvalidLicenseException. Any other error status, or an answer that is not a JSON
 * object, becomes a plain Exception. Only CheckLicenseKeyIO reads the answer's fields; the other
 * calls just await success.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using FrontEnd.Core;
using FrontEnd.Core.Http;
using Newtonsoft.Json.Linq;

namespace FrontEnd.Business;

/// <summary>
/// Calls of the licence server (Globals.API_SERVER).
/// </summary>
public static class Licensing
{
	/// <summary>
	/// The licence server refused the licence; Code is its reason.
	/// </summary>
	public class InvalidLicenseException(int code, string message) : Exception(message)
	{
		public int Code { get; } = code;
	}

	/// <summary>
	/// Reads each field as nullable, so an absent field gives null. The one exception is isTrial,
	/// which falls back to false. LicenseInfo pairs licenseExpires with the productTypes array.
	/// </summary>
	public static async Task<(DateTime? Expires, string? Customer, int? ProductPriceTableId, bool IsTrial, string? ProductUpdateUrl, string? UpgradeVersion, string? UpgradeDownloadUrl, (DateTime? Expires, ProductType[]? LicenseProductTypes) LicenseInfo)> CheckLicenseKeyIO(string regionId, string customerId, string userId, string userInfo, string version, int? product = null)
	{
		// The anonymous object is serialised with its member names as the JSON keys, so a null
		// product is still sent, as null.
		var json = await Post("check", new { regionId, customerId, userId, userInfo, version, product });
		return ((DateTime?)json["expires"],
			(string?)json["customer"],
			(int?)json["productPriceTableId"],
			(bool?)json["isTrial"] ?? false,
			(string?)json["productUpdateUrl"],
			(string?)json["upgradeVersion"],
			(string?)json["upgradeDownloadUrl"],
			((DateTime?)json["licenseExpires"], json["productTypes"]?.ToObject<ProductType[]>()));
	}

	public static Task RegisterUserIO(string regionId, string customerId, string userId, string userInfo, string version, bool? loginOnlyMode, int? product) =>
		Post("register", new { regionId, customerId, userId, userInfo, version, loginOnlyMode, product });

	public static Task UpgradeUserIO(string regionId, string customerId, string userId, string userInfo, string version, string? previousVersion) =>
		Post("upgrade", new { regionId, customerId, userId, userInfo, version, previousVersion });

	public static Task DeactivateUserIO(string regionId, string customerId, string userId, string userInfo) =>
		Post("deactivate", new { regionId, customerId, userId, userInfo });

	private static async Task<JObject> Post(string func, object body)
	{
		var (status, json) = await JsonHttp.SendAsync(JsonHttp.Client, HttpMethod.Post, $"{Globals.API_SERVER}/license/{func}", body);
		// For example, 403 with {"code":12,"error":"expired"} throws InvalidLicenseException(12,
		// "expired"). A 4xx answer without a code falls through to the generic error below.
		if (json?["code"] is JValue code && (int)status >= 400 && (int)status < 500)
		{
			throw new InvalidLicenseException((int)code, (string?)json["error"] ?? "The licence was refused.");
		}
		// This also rejects a successful status whose body is empty or is a JSON array.
		if ((int)status >= 400 || json is not JObject answer)
		{
			throw new Exception($"Licence server: {(int)status}");
		}
		return answer;
	}
}
