/*
 * Where the trial stands: never started, running, or over.
 */
namespace DorriLio.Licensing;

public enum TrialState
{
    NotStarted,
    Active,
    Ended,
}
