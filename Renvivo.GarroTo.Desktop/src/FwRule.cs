/*
 * The firewall's answer for one port (FwVerdict) and one firewall rule as FirewallCheck reads it (FwRule).
 */
namespace Renvivo.GarroTo.Desktop;

/// <summary>What <see cref="FirewallCheck"/> decided about inbound TCP to this program.</summary>
public enum FwVerdict { Allowed, Blocked, NoRule, Unknown }

/// <summary>One firewall rule: the program it names (empty for any), direction, on/off, allow or block,
/// the <c>NET_FW_PROFILE2_*</c> bits, the <c>NET_FW_RULE_PROTOCOL</c> value and its LocalPorts text.</summary>
public sealed record FwRule(string Application, bool Inbound, bool Enabled, bool Allow, int Profiles,
    int Protocol, string LocalPorts);
