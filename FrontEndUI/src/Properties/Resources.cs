using System.Drawing;
using System.IO;

namespace FrontEnd.UI.Properties;

/// <summary>
/// The tray's images, embedded in this library: blank placeholder art.
/// </summary>
public static class Resources
{
	public static Icon FrontEnd => new Icon(Load("FrontEnd.ico"));
	public static Bitmap Warning => new Bitmap(Load("Warning.png"));
	public static Bitmap Pause => new Bitmap(Load("Pause.png"));
	public static Bitmap Time => new Bitmap(Load("Time.png"));

	/// <summary>
	/// A strip of 16x16 frames.
	/// </summary>
	public static Bitmap TrayIconAnimation => new Bitmap(Load("TrayIconAnimation.png"));

	private static Stream Load(string name) => typeof(Resources).Assembly.GetManifestResourceStream($"FrontEnd.UI.Images.{name}")!;
}
