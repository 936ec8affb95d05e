namespace Pelnotro.Native;

/// <summary>
/// What this person's account includes, as reported by the sync service: how many devices can sync at
/// once (0 = local only, -1 = no limit), the monthly PELNOTRO Model quota (null = no limit) and a yes/no list
/// of features. The amounts are informational and come from the sync service.
/// </summary>
/// <remarks>
/// Only the features listed below are read in the app; any other key the server sends is ignored, so new
/// plans can be sold before the app that draws them exists.
/// </remarks>
public sealed record PlanEntitlements(int MaxDevices, int? ModelMonthlyQuota, IReadOnlyDictionary<string, bool> Features)
{
	/// <summary>The plan is free or its entitlements are unknown (for example while signed out).</summary>
	public static PlanEntitlements Unlimited { get; } = new(-1, null, new Dictionary<string, bool>());

	/// <summary>
	/// A feature the server did not send counts as off, the same as an explicit false.
	/// </summary>
	public bool Has(string feature) => Features.TryGetValue(feature, out var on) && on;

	/// <summary>Automatic loops are the revision passes a flow makes when its review stage fails.</summary>
	public bool AutomaticLoops => Has("automaticLoops");
}
