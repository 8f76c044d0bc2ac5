/*
 * Loads the email rules that apply to the current CRM user into an observable list. New rules are
 * posted to the CRM, added to the list, and then the saved callback runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using FrontEnd.Business.Rule;

namespace FrontEnd.Business;

/// <summary>
/// The email rules of the user and the user's team, kept in the CRM's Rules module.
/// </summary>
public class Rules : ViewModel
{
	private readonly Crm.Crm _crm;
	private readonly Action? _saved;

	public Rules(Crm.Crm crm, Office.Office office, Action? saved)
	{
		_crm = crm;
		_saved = saved;
		this.Items = new ObservableCollection<RuleAction>(Load(crm));
	}

	public ObservableCollection<RuleAction> Items { get; }

	public static List<RuleAction> Load(Crm.Crm crm)
	{
		// Signs in lazily, because the query needs the session's team id.
		if (crm.UserSession == null)
		{
			crm.Login();
		}
		var rules = crm.CrmApi.Api("Rules", HttpMethod.Get, new Dictionary<string, string> { ["TeamId"] = crm.UserSession!.TeamId })!.ToObject<List<RuleAction>>()!;
		// Keeps the team-wide rules, which have no user, together with the rules of this user.
		return rules.Where(r => string.IsNullOrEmpty(r.UserId) || r.UserId == crm.UserSession.UserId).ToList();
	}

	public void CreateRule(RuleAction action)
	{
		// If the post throws, the rule is neither added to Items nor reported through the saved
		// callback.
		_crm.CrmApi.Api("Rules", HttpMethod.Post, null, action);
		this.Items.Add(action);
		_saved?.Invoke();
	}
}
