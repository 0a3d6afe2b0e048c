/*
 * Declares the outcomes of adding a Defender exclusion, and a store that reads existing path and
 * process exclusions and adds new ones.
 */
namespace Melromex.Shared;

public enum DefenderExclusionResult
{
    AlreadyExcluded,
    Added,
    NeedsElevation,
    DefenderAbsent,
    Failed
}
public interface IDefenderExclusionStore
{
    IReadOnlyCollection<string> ReadPaths();
    IReadOnlyCollection<string> ReadProcesses();
    string Add(string folder, string exePath);
}
