using Newtonsoft.Json;

namespace FrontEnd.Core;

/// <summary>
/// The answers of the local command API, as JSON text.
/// </summary>
public static class ImplicitCommand
{
	/// <summary>
	/// A pending answer: the key to ask again with, or null while the command is still running.
	/// </summary>
	public static string CreateAsyncResult(object? key) => JsonConvert.SerializeObject(new { pending = true, key });

	public static string CreateCommandResponse(object? result, string? error = null)
	{
		if (result is IErrorResult errorResult)
		{
			return JsonConvert.SerializeObject(new { result = (object?)null, error = errorResult.Error });
		}
		return JsonConvert.SerializeObject(new { result, error });
	}
}

public interface IErrorResult
{
	object? Error { get; }
}

public record ErrorResult<T>(T Error) : IErrorResult
{
	object? IErrorResult.Error => Error;
}

/// <summary>
/// A CRM record: its module, id and name.
/// </summary>
public record RecordRef(string Module, string Id, string? Name);

public enum ProductType
{
	Desktop,
	Office365
}
