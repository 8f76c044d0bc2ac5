/*
 * Streams a set-up file from the given address into the temporary folder and updates Progress in
 * percent as the bytes arrive. The caller's cancellation source stops both the request and the
 * copy.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FrontEnd.Core;
using FrontEnd.Core.Http;

namespace FrontEnd.Business;

/// <summary>
/// The upgrade window: downloads the set-up file of a newer version.
/// </summary>
public class Upgrade : ViewModel
{
	private readonly string _url;
	private readonly CancellationTokenSource _cancel;
	private int _progress;

	public Upgrade(string version, string url, CancellationTokenSource cancel)
	{
		this.Version = version;
		_url = url;
		_cancel = cancel;
		this.CancelCommand = new Command(() => _cancel.Cancel());
	}

	public string Version { get; }
	public int Progress { get => _progress; private set => Set(ref _progress, value); }
	public Command CancelCommand { get; }

	/// <summary>
	/// Downloads the set-up file into the temporary folder and returns its path.
	/// </summary>
	public async Task<string> Start()
	{
		// Takes the last segment of the address's path, so a path ending in /dl/setup.exe saves as
		// setup.exe; characters not allowed in file names become '_'.
		var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(_url).LocalPath).ToSafeFileName());
		// Returns once the headers arrive, so the body is read as a stream rather than held in
		// memory.
		using var response = await JsonHttp.Client.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, _cancel.Token);
		response.EnsureSuccessStatusCode();
		var total = response.Content.Headers.ContentLength ?? 0;
		await using var source = await response.Content.ReadAsStreamAsync(_cancel.Token);
		await using var target = File.Create(path);
		var buffer = new byte[81920];
		long done = 0;
		int read;
		while ((read = await source.ReadAsync(buffer, _cancel.Token)) > 0)
		{
			await target.WriteAsync(buffer.AsMemory(0, read), _cancel.Token);
			done += read;
			// For example, 81920 of 2,000,000 bytes gives 4. Without a Content-Length the value
			// stays 0 until the end.
			this.Progress = total > 0 ? (int)(done * 100 / total) : 0;
		}
		// Set after the loop, because integer division can stop below 100.
		this.Progress = 100;
		return path;
	}
}
