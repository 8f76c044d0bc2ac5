using System;
using System.IO;
using System.Linq;

namespace FrontEnd.Core;

/// <summary>
/// The per-user settings and folders; the tray's own Config derives from it.
/// </summary>
public class Config
{
	public static readonly string DataFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Implicit", "Implicit for Outlook");

	public static string LogsFolderPath => Path.Combine(DataFolderPath, "logs");

	public static UserSettings Settings { get; } = new UserSettings(Path.Combine(DataFolderPath, "settings.json"));

	public static bool HasLicenseFeature_365 => Settings.LicenseProductTypes?.Contains(ProductType.Office365) == true;
}
