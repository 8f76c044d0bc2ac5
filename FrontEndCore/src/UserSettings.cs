/*
 * Keeps one user's named values as a single JSON object, held in memory and written back to the
 * file after every change. Typed properties and the named-value methods all go through Get and
 * Set, which take the JSON key from the caller's member name. All reads and writes lock on that
 * one object, and a missing key or a JSON null reads as the caller's default.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FrontEnd.Core;

/// <summary>
/// Named values of one user, kept like a registry key in a JSON file: every change is written at once.
/// </summary>
public class UserSettings
{
	private readonly string _path;
	/// <summary>
	/// Holds the whole file's contents, and also serves as the lock for every read and write.
	/// </summary>
	private readonly JObject _values;

	public UserSettings(string path)
	{
		_path = path;
		// A missing file starts the user with no values; a file whose top level is not a JSON
		// object makes JObject.Parse throw here.
		_values = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
	}

	// licence

	public string? LicenseKey { get => Get<string>(); set => Set(value); }
	/// <summary>
	/// Each property is saved under its own member name through CallerMemberName, so renaming a
	/// property makes it miss values already saved under the old name.
	/// </summary>
	public string? LicenseRegionId { get => Get<string>(); set => Set(value); }
	public string? LicenseCustomerId { get => Get<string>(); set => Set(value); }
	public string? LicenseUserId { get => Get<string>(); set => Set(value); }
	public string? LicenseUserInfo { get => Get<string>(); set => Set(value); }
	public int? LicenseError { get => Get<int?>(); set => Set(value); }
	/// <summary>
	/// A non-nullable type reads as its default when the key is absent, so a new user has 0 failed
	/// checks.
	/// </summary>
	public int LicenseCheckFailCount { get => Get<int>(); set => Set(value); }
	public string? LicenseCustomer { get => Get<string>(); set => Set(value); }
	public bool LicenseTrial { get => Get<bool>(); set => Set(value); }
	public DateTime? LicenseExpires { get => Get<DateTime?>(); set => Set(value); }
	public ProductType[]? LicenseProductTypes { get => Get<ProductType[]>(); set => Set(value); }
	public bool Deactivated { get => Get<bool>(); set => Set(value); }

	// upgrade

	public string? ProductUpdateUrl { get => Get<string>(); set => Set(value); }
	public string? PendingUpgradeVersion { get => Get<string>(); set => Set(value); }
	public string? PendingUpgradeDownloadUrl { get => Get<string>(); set => Set(value); }
	public string? RunningVersion { get => Get<string>(); set => Set(value); }
	public bool UpgradesDontNotifyUsers { get => Get<bool>(); set => Set(value); }

	// set-up

	public bool EulaAgreed { get => Get<bool>(); set => Set(value); }
	public string? OfficeUsername { get => Get<string>(); set => Set(value); }
	public string? CrmUrlFromOffice { get => Get<string>(); set => Set(value); }
	public string? CrmRefreshFromOffice { get => Get<string>(); set => Set(value); }
	public string? MailDomains { get => Get<string>(); set => Set(value); }
	public string? AdminConfigPrev { get => Get<string>(); set => Set(value); }
	public JToken? Config365 { get => Get<JToken>(); set => Set(value); }
	public long? Config365Timestamp { get => Get<long?>(); set => Set(value); }
	public bool EmailRulesDenyUsers { get => Get<bool>(); set => Set(value); }
	public string? AIEndpoint { get => Get<string>(); set => Set(value); }
	public string? AIModel { get => Get<string>(); set => Set(value); }
	public string? AIKey { get => Get<string>(); set => Set(value); }
	public DateTime? AddinUserLastActive { get => Get<DateTime?>(); set => Set(value); }

	// sync

	public bool SyncAuto { get => Get(true); set => Set(value); }
	/// <summary>
	/// Reads as 30 until a value is set, and also when the file holds null for this key.
	/// </summary>
	public int SyncIntervalMins { get => Get(30); set => Set(value); }
	public int SyncIntervalEmailsMins { get => Get(5); set => Set(value); }
	public bool IsSynced { get => Get<bool>(); set => Set(value); }

	// derived

	/// <summary>
	/// Only a licence that the licence server accepted sets an expiry date, so a key alone is not enough.
	/// </summary>
	public bool IsLicensed => !string.IsNullOrEmpty(LicenseKey) && LicenseError == null && LicenseExpires > DateTime.Now && !Deactivated;

	/// <summary>
	/// Holds only once the EULA has been agreed and an Office user name is stored.
	/// </summary>
	public bool IsConfigured => EulaAgreed && !string.IsNullOrEmpty(OfficeUsername);

	/// <summary>
	/// Either value being null or empty counts as an error.
	/// </summary>
	public bool HasConfigErrors => string.IsNullOrEmpty(CrmUrlFromOffice) || string.IsNullOrEmpty(CrmRefreshFromOffice);

	// named values

	public long? GetLongValue(string name) => Get<long?>(null, name);

	/// <summary>
	/// Named values share keys with the properties, so a name such as "SyncIntervalMins" would
	/// overwrite that setting.
	/// </summary>
	public void SetLongValue(string name, long value) => Set(value, name);

	public bool GetBoolValue(string name, bool defaultValue) => Get(defaultValue, name);

	/// <summary>
	/// The file is rewritten only when a key was actually removed; a missing key returns quietly
	/// unless throwOnMissingValue is set.
	/// </summary>
	public void DeleteValue(string name, bool throwOnMissingValue = false)
	{
		lock (_values)
		{
			if (!_values.Remove(name))
			{
				if (throwOnMissingValue)
				{
					throw new ArgumentException($"No value named '{name}'", nameof(name));
				}
				return;
			}
			Save();
		}
	}

	private T? Get<T>(T? defaultValue = default, [CallerMemberName] string name = "")
	{
		lock (_values)
		{
			var token = _values[name];
			// An absent key and an explicit JSON null both give defaultValue.
			return token == null || token.Type == JTokenType.Null ? defaultValue : token.ToObject<T>();
		}
	}

	private void Set(object? value, [CallerMemberName] string name = "")
	{
		lock (_values)
		{
			// Null is stored as a JSON null rather than by removing the key, and Get reads it back
			// as the default.
			_values[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
			Save();
		}
	}

	private void Save()
	{
		// The folder may not exist before the first write; the path is assumed to have a directory
		// part.
		Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
		// Runs inside the caller's lock and rewrites the whole file, so concurrent changes never
		// interleave their writes.
		File.WriteAllText(_path, _values.ToString(Formatting.Indented));
	}
}
