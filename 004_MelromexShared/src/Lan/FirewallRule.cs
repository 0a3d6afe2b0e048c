using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Melromex.Shared.Lan;

/// <summary>
/// Adds the inbound firewall rule that lets the OS accept our direct LAN connections.
/// </summary>
/// <remarks>
/// <para>A firewall rule binds to an executable path, so the rule is created against
/// the path passed in by the caller, which should be the binary that is actually
/// executing.</para>
/// <para>Rules use the com interface.</para>
/// </remarks>
[SupportedOSPlatform("windows")]
public static class FirewallRule
{
    public const string RuleName = "Melromex LAN Direct";

    /// <summary>
    /// These are the COM enum values as plain ints because the policy is reached without its type
    /// library; Profiles is a bitmask, so 0x2 alone limits the rule to the Private profile.
    /// </summary>
    private const int ProfilePrivate = 0x2;       // NET_FW_PROFILE2_PRIVATE
    private const int ProtocolTcp = 6;            // NET_FW_IP_PROTOCOL_TCP
    private const int DirectionIn = 1;            // NET_FW_RULE_DIR_IN
    private const int ActionAllow = 1;            // NET_FW_ACTION_ALLOW

    /// <summary>E_ACCESSDENIED - the COM form of refusal to write the rule.</summary>
    const uint AccessDenied = 0x80070005;

    /// <summary>
    /// The firewall policy object. Reached by prog id rather than by referencing the
    /// NetFwTypeLib COM interop assembly; the calls are made through dynamic dispatch.
    /// </summary>
    static dynamic? Policy()
    {
        // Every caller treats null as its own fallback, so other platforms get a quiet answer
        // instead of an exception.
        if (!OperatingSystem.IsWindows())
            return null;
        var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
        return t is null ? null : Activator.CreateInstance(t);
    }

    /// <summary>True when the current network profile is Private.</summary>
    public static bool PrivateProfileActive()
    {
        try
        {
            var p = Policy();
            // CurrentProfileTypes can hold several profile bits at once, so only the Private bit
            // is tested; no policy object also reports true.
            return p is null || ((int)p.CurrentProfileTypes & ProfilePrivate) != 0;
        }
        catch
        {
            return true; // unreadable policy: say nothing rather than scold
        }
    }

    /// <summary>Whether <see cref="RuleName"/> already exists.</summary>
    public static bool Exists()
    {
        try
        {
            var p = Policy();
            if (p is null)
                return false;
            // The cast lets foreach walk the COM rule collection through IEnumerable.
            foreach (dynamic rule in (System.Collections.IEnumerable)p.Rules)
            {
                if (string.Equals((string)rule.Name, RuleName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Ensures the rule exists, pointing at <paramref name="exePath"/>.
    /// Idempotent. Returning NeedsElevation is normal and expected here rather than
    /// an actual error, because a non-elevated process cannot write the rule.
    /// </summary>
    public static FirewallResult Ensure(string exePath, int port)
    {
        try
        {
            // Presence is checked by name. Exists swallows errors as false, so an unreadable
            // rule list falls through to an attempt to add; a rule left for another path or port
            // is pointed at this one.
            if (Exists())
            {
                dynamic present = Policy()!.Rules.Item(RuleName);
                if (string.Equals((string)present.ApplicationName, exePath, StringComparison.OrdinalIgnoreCase)
                    && (string)present.LocalPorts == port.ToString())
                    return FirewallResult.AlreadyPresent;
                present.ApplicationName = exePath;
                present.LocalPorts = port.ToString();
                return FirewallResult.Added;
            }

            var p = Policy();
            if (p is null)
                return FirewallResult.Failed;
            var t = Type.GetTypeFromProgID("HNetCfg.FWRule");
            if (t is null)
                return FirewallResult.Failed;
            dynamic rule = Activator.CreateInstance(t)!;
            rule.Name = RuleName;
            rule.Description = "Melromex: incoming direct connections on the local network.";
            rule.ApplicationName = exePath;
            rule.Protocol = ProtocolTcp;
            // LocalPorts is a string in the COM API, so 47811 becomes "47811".
            rule.LocalPorts = port.ToString();
            rule.Direction = DirectionIn;
            rule.Action = ActionAllow;
            rule.Profiles = ProfilePrivate;
            rule.Enabled = true;

            // Nothing is stored until this Add, so a refusal to write the rule surfaces here.
            p.Rules.Add(rule);
            return FirewallResult.Added;
        }
        catch (UnauthorizedAccessException)
        {
            return FirewallResult.NeedsElevation;
        }
        catch (COMException e) when (e.HResult == unchecked((int)AccessDenied))
        {
            // The unchecked cast turns 0x80070005 into the negative int that HResult holds.
            return FirewallResult.NeedsElevation;
        }
        catch
        {
            // Every other failure becomes Failed, so Ensure never throws.
            return FirewallResult.Failed;
        }
    }

    /// <summary>
    /// Removes the rule if present, and reports whether it is gone afterwards.
    /// </summary>
    public static bool Remove()
    {
        try
        {
            var p = Policy();
            if (p is null)
                return false;
            p.Rules.Remove(RuleName);
            // The list is read again instead of trusting Remove, so true means no rule of that
            // name was found afterwards.
            return !Exists();
        }
        catch
        {
            return false;
        }
    }
}
