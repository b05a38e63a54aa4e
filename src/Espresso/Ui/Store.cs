using System.Globalization;
using Mint.Client;

namespace Espresso.Ui;

/// <summary>Bratavio's store: updates and the anonymous install count, through Mint.Client.</summary>
public static class Store
{
	public const string Version = "2026.12.10";
	public const string SiteUrl = "https://bratavioapps.com";
	public const string PrivacyUrl = "https://bratavioapps.com/privacy";
	public const string ProductUrl = "https://bratavioapps.com/espresso";

	/// <summary>The public half of the release signing key (ECDSA P-256, base64 SubjectPublicKeyInfo).</summary>
	const string ReleaseKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE6EvDrbFqIv/semjSHBnwRA+D4ZnLQ5IIso1J8jaC1R9u7EtMqp6E7vpSlT6AyLptqRhDoGNb/QTypl/5Fs1DDQ==";

	/// <summary>ESPRESSO_MINT_URL and ESPRESSO_RELEASE_KEY point a try at another Mint server, such as the stand-in in stubs/MintServer.</summary>
	public static readonly MintClient Client = new(new MintOptions
	{
		ServerUrl = Environment.GetEnvironmentVariable("ESPRESSO_MINT_URL") ?? "mint.bratavioapps.com",
		Product = "Espresso",
		AppVersion = Version,
		ReleasedOn = DateOnly.ParseExact(Version, "yyyy.MM.dd", CultureInfo.InvariantCulture),
		LicencePublicKey = "", // free: nothing checks a licence
		ReleasePublicKey = Environment.GetEnvironmentVariable("ESPRESSO_RELEASE_KEY") ?? ReleaseKey,
		IsFreeApp = true,
	});

	/// <summary>The update found by the last check, until it is installed.</summary>
	public static UpdateInfo? PendingUpdate { get; set; }
}
