namespace TextObserver.Core;

/// <summary>
/// Central registry of features flagged as "in test" — shown in the app and the
/// manual but explicitly marked so users know they are not fully stable yet.
/// </summary>
public static class FeatureStatus
{
	/// <summary>Keys of the features currently in test.</summary>
	public static readonly IReadOnlyList<string> InTest =
	[
		FeatureInTestKeys.ExtendedReferences,
		FeatureInTestKeys.Drop,
	];

	/// <summary>
	/// Null yields false; keys match without regard to case.
	/// </summary>
	public static bool IsInTest(string? key) =>
		key is not null && InTest.Contains(key, StringComparer.OrdinalIgnoreCase);

	/// <summary>Short badge for the user manual (site + PDF).</summary>
	public static string Badge(bool french) => "⚠️ In test";

	/// <summary>Long caveat notice for the user manual. English and French.</summary>
	public static string Notice(bool french) => french
		? "⚠️ **Fonctionnalité en test :** elle reste fonctionnelle, mais peut encore évoluer ; "
		  + "signalez les anomalies ou suggestions."
		: "⚠️ **Feature in test:** it works, but may still change; please report issues or suggestions.";
}
