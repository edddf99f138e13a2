/*
 * Settings holding a base address, with a section name constant and a loopback default.
 */
namespace TextObserver.Core;

public sealed class BridgeOptions
{
	public const string SectionName = "Bridge";
	public string BaseUrl { get; set; } = "http://127.0.0.1:5000";
}
