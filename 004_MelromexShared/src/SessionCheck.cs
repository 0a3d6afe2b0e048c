/*
 * Three outcomes of checking a session: confirmed, ended, or unreachable.
 */
namespace Melromex.Shared;

public enum SessionCheck
{
    Confirmed,
    Ended,
    Unreachable
}
