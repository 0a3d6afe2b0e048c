/*
 * Lists the possible outcomes of adding a firewall rule, including needing elevation.
 */
namespace Melromex.Shared.Lan;

public enum FirewallResult { Added, AlreadyPresent, NeedsElevation, Failed }
