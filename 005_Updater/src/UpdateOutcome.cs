/*
 * Result of UpdaterCore.Apply, which Program turns into exit code 0 or 4.
 */
namespace Updater;

public enum UpdateOutcome
{
    Applied = 0,
    /// <summary>
    /// Set when the copy threw anything but an AggregateException, and the app was still
    /// relaunched.
    /// </summary>
    RolledBack = 1,
}
