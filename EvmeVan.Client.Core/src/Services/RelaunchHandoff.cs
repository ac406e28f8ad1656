using System.Diagnostics;

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Hands off control between an exiting client process and its relaunched
/// successor. The successor is told which process id to wait for and
/// whether to skip its startup update check.
/// </summary>
public static class RelaunchHandoff
{
    public const string WaitPidPrefix = "--wait-pid=";
    public const string SkipUpdateCheckArg = "--skip-update-check";

    /// <summary>Argument string for a first install / manual update: wait for the
    /// current process to exit, then run the normal startup update check.</summary>
    public static string ForUpdate()
        => $"{WaitPidPrefix}{Environment.ProcessId}";

    /// <summary>Argument string for a rollback: same wait, but skip the startup
    /// update check so the relaunched client doesn't immediately advance again.</summary>
    public static string ForRollback()
        => $"{WaitPidPrefix}{Environment.ProcessId} {SkipUpdateCheckArg}";

    public sealed record Parsed(
        string[] RemainingArgs,
        int? WaitPid,
        bool SkipUpdateCheck);

    /// <summary>
    /// Both handoff flags are matched case-insensitively and removed, so RemainingArgs holds only
    /// the application's own arguments.
    /// </summary>
    public static Parsed Parse(string[] args)
    {
        int? waitPid = null;
        bool skipUpdateCheck = false;
        var remaining = new List<string>(args.Length);

        foreach (var arg in args)
        {
            // A malformed pid value is dropped silently, leaving WaitPid null, and the argument is
            // not passed on.
            if (arg.StartsWith(WaitPidPrefix, StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(arg[WaitPidPrefix.Length..], out var pid))
                    waitPid = pid;
            }
            else if (string.Equals(arg, SkipUpdateCheckArg, StringComparison.OrdinalIgnoreCase))
            {
                skipUpdateCheck = true;
            }
            else
            {
                remaining.Add(arg);
            }
        }

        return new Parsed(remaining.ToArray(), waitPid, skipUpdateCheck);
    }

    /// <summary>Blocks until the given process exits or the timeout elapses,
    /// whichever comes first. A predecessor that already exited just means
    /// there is nothing to wait for.</summary>
    public static void WaitForPredecessor(int pid, TimeSpan timeout)
    {
        try
        {
            using var predecessor = Process.GetProcessById(pid);
            Console.WriteLine($"Waiting for predecessor (pid {pid}) to exit...");

            // The timeout is cast to int milliseconds, so anything past about 24.8 days overflows.
            if (!predecessor.WaitForExit((int)timeout.TotalMilliseconds))
                Console.WriteLine($"Predecessor still running after {timeout.TotalSeconds:0} s — continuing anyway.");
        }
        catch (ArgumentException)
        {
            // already exited — nothing to wait for
        }
    }
}
