/*
 * Turns the command-line arguments into a launcher mode that is either local candidate or stable.
 * Each mode gets its own mutex and activation event names. As a result, a candidate instance and a
 * stable instance never share a single-instance lock or an activation signal. A candidate run also
 * adds a visible title suffix and reports that installed state must not be changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObdaZo.Launcher;

/// <summary>Распознанный режим запуска лаунчера.</summary>
public sealed class LauncherRuntimeMode
{
    public const string LocalCandidateArgument = "--local-candidate";
    private const string StableMutexName = "ObdaZo.PlayerLauncher.SingleInstance";
    /// <summary>
    /// The Local\ prefix puts the event in the current Windows session's namespace.
    /// </summary>
    private const string StableActivationEventName = @"Local\ObdaZo.PlayerLauncher.Activate";
    private const string CandidateMutexName =
        "ObdaZo.PlayerLauncher.LocalCandidate.SingleInstance";
    private const string CandidateActivationEventName =
        @"Local\ObdaZo.PlayerLauncher.LocalCandidate.Activate";

    private LauncherRuntimeMode(bool isLocalCandidate)
    {
        IsLocalCandidate = isLocalCandidate;
    }

    public bool IsLocalCandidate { get; }
    public bool AllowsInstalledStateMutation => !IsLocalCandidate;
    public string MutexName => IsLocalCandidate
        ? CandidateMutexName
        : StableMutexName;
    public string ActivationEventName => IsLocalCandidate
        ? CandidateActivationEventName
        : StableActivationEventName;
    public string WindowTitleSuffix => IsLocalCandidate
        ? " — LOCAL CANDIDATE"
        : string.Empty;

    /// <summary>
    /// Any argument in any position equal to the flag, ignoring case, selects candidate mode; an
    /// empty list yields stable mode.
    /// </summary>
    public static LauncherRuntimeMode FromArguments(
        IEnumerable<string> arguments)
    {
        return new LauncherRuntimeMode(
            arguments.Any(argument => string.Equals(
                argument,
                LocalCandidateArgument,
                StringComparison.OrdinalIgnoreCase)));
    }
}
