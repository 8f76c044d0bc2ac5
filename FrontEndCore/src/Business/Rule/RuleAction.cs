using System;
using System.Collections.Generic;
using System.Linq;

namespace FrontEnd.Business.Rule;

public enum RuleActionType
{
	LogEmail
}

/// <summary>
/// An email rule: mails from FromEmails (incoming) or to ToEmails (outgoing) are filed into Records.
/// </summary>
public class RuleAction
{
	public string? Name { get; set; }
	public RuleActionType Type { get; set; }
	public bool ArchiveToRecords { get; set; }
	public List<RecordInfo> Records { get; set; } = new();
	public string? TeamId { get; set; }
	public string? UserId { get; set; }
	public string? FromEmails { get; set; }
	public string? ToEmails { get; set; }
	public bool Incoming { get; set; }
	public bool Outgoing { get; set; }
	public bool Active { get; set; }

	public class RecordInfo
	{
		public string? Module { get; set; }
		public string? ModuleName { get; set; }
		public string? Id { get; set; }
		public string? Name { get; set; }
	}

	/// <summary>
	/// True when an incoming mail's sender is in FromEmails, or an outgoing mail's recipient is in ToEmails.
	/// </summary>
	public bool Matches(bool outgoing, string? from, IEnumerable<string> to)
	{
		if (!Active || Type != RuleActionType.LogEmail)
		{
			return false;
		}
		return outgoing
			? Outgoing && to.Any(address => Contains(ToEmails, address))
			: Incoming && Contains(FromEmails, from);
	}

	private static bool Contains(string? emails, string? address) =>
		!string.IsNullOrEmpty(address) && (emails ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(address, StringComparer.OrdinalIgnoreCase);
}
