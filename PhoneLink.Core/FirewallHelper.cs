/*
 * Builds netsh advfirewall command lines for one rule name derived from appName, checks whether
 * that rule exists by running netsh directly, and adds the rules through a single elevated
 * PowerShell process. AddRuleElevatedAsync rejects quoted input, joins the add commands into one
 * encoded script, waits for the elevated process, then decides success by querying the rule again
 * through RuleExistsAsync rather than trusting the elevated exit code.
 */
using System.Diagnostics;

namespace PhoneLink.Core;

/// <summary>
/// Narrow inbound allow-rules for Private networks: the TCP port range plus mDNS UDP,
/// program-bound. One UAC prompt, non-stealth — AV suites may still intervene.
/// </summary>
public static class FirewallHelper
{
    /// <summary>Name of the firewall rule for <paramref name="appName"/>.</summary>
    public static string RuleName(string appName) => appName + " (PhoneLink)";

    /// <summary>
    /// The delete comes first so that re-running replaces the rule set instead of adding duplicates
    /// under the same name; with the defaults the TCP range is 47600 to 47600 + 10 - 1 = 47609, and
    /// UDP 5353 is the mDNS port.
    /// </summary>
    public static IReadOnlyList<string> BuildAddRuleCommands(string appName, string exePath,
        int basePort = 47600, int portCount = 10)
    {
        var rule = RuleName(appName);
        return
        [
            $"advfirewall firewall delete rule name=\"{rule}\"",
            $"advfirewall firewall add rule name=\"{rule}\" dir=in action=allow program=\"{exePath}\" protocol=TCP localport={basePort}-{basePort + portCount - 1} profile=private enable=yes",
            $"advfirewall firewall add rule name=\"{rule}\" dir=in action=allow program=\"{exePath}\" protocol=UDP localport=5353 profile=private enable=yes",
        ];
    }

    /// <summary>
    /// Both add commands use the same rule name, so this one delete by name covers the TCP and UDP
    /// rules together.
    /// </summary>
    public static IReadOnlyList<string> BuildRemoveRuleCommands(string appName) =>
    [
        $"advfirewall firewall delete rule name=\"{RuleName(appName)}\"",
    ];

    public static async Task<bool> RuleExistsAsync(string appName, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{RuleName(appName)}\"")
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        try
        {
            using var p = Process.Start(psi)!;
            var output = await p.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            // Success needs exit code 0 and the text "Yes" anywhere in the output, ignoring case;
            // a failed start, a read error or cancellation all end in the catch and report false.
            return p.ExitCode == 0 && output.Contains("Yes", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds the rule set for <paramref name="appName"/>.
    /// A single elevation prompt via PowerShell -EncodedCommand is reused for multiple netsh calls.
    /// non-stealth; AV suites may still intervene.
    /// </summary>
    public static async Task<bool> AddRuleElevatedAsync(string appName, string exePath, CancellationToken ct = default)
    {
        // A double quote in either value would close the quoted name= or program= argument early,
        // so such input returns false before anything runs.
        if ((appName ?? "").Contains('"') || (exePath ?? "").Contains('"')) return false;

        var innerCommands = BuildAddRuleCommands(appName!, exePath!);
        // Each netsh command becomes its own script line, invoked with the PowerShell call
        // operator.
        var command = string.Join("\n", innerCommands.Select(c => "& netsh " + EscapeForPowerShell(c)));

        // -EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        var bytes = System.Text.Encoding.Unicode.GetBytes(command);
        var base64 = Convert.ToBase64String(bytes);

        // The runas verb only works with UseShellExecute set to true, which rules out redirecting
        // output, so the result is checked afterwards with a separate query.
        var psi = new ProcessStartInfo("powershell.exe", $"-NoProfile -WindowStyle Hidden -EncodedCommand {base64}")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            using var p = Process.Start(psi);
            if (p is null) return false;
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            return await RuleExistsAsync(appName!, ct).ConfigureAwait(false);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Win32Exception is what Process.Start throws when the elevation prompt is declined or
            // the process cannot be started.
            return false;
        }
    }

    /// <summary>
    /// Inside PowerShell's double-quoted arguments a backtick escapes and $ expands variables;
    /// backticks are doubled first so the escapes added for $ are not doubled again.
    /// </summary>
    static string EscapeForPowerShell(string s) => s.Replace("`", "``").Replace("$", "`$");
}
