/*
 * Runs winget through cmd.exe to list installed software, install one package, or upgrade one or
 * all packages, streaming each output line through InteractiveProcessRunner. Each captured line
 * first has terminal escape codes and trailing carriage returns stripped. ListAsync collects the
 * lines and hands them to ParseListOutput, which reads the rows below the dashed separator as
 * SoftwareItem records, then returns either those items or an error text. The install and upgrade
 * methods return no result; they report progress lines and a closing outcome to a caller-supplied
 * callback as WingetEvent records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ValneRix.Agent
{
    // --- Esdeveniments que reporta la instal·lació/actualització ---
    internal abstract record WingetEvent;
    /// <summary>
    /// Line is the stripped output text; Pct is set only when the line holds a percentage from 0 to
    /// 100.
    /// </summary>
    internal sealed record WingetProgress(string Line, int? Pct) : WingetEvent;
    /// <summary>
    /// Closing event of an install or upgrade; Error is null when Success is true, otherwise a
    /// short reason such as an exit code or exception message.
    /// </summary>
    internal sealed record WingetDone(bool Success, string? Error) : WingetEvent;

    internal static class WingetRunner
    {
        /// <summary>
        /// Removes CSI sequences (ESC [ parameters and a final letter) and OSC sequences ended by
        /// BEL, so colour and cursor codes reach neither parsing nor events.
        /// </summary>
        private static readonly Regex AnsiRegex = new(@"\x1b(?:\[[0-9;]*[A-Za-z]|\][^\x07]*\x07)", RegexOptions.Compiled);
        /// <summary>
        /// Captures a number of one to three digits followed by optional spaces and a percent sign,
        /// e.g. "45 %" gives 45.
        /// </summary>
        private static readonly Regex PctRegex = new(@"\b(\d{1,3})\s*%", RegexOptions.Compiled);

        /// <summary>
        /// These characters could end the double-quoted --id argument early or be interpreted by
        /// cmd.exe, so an id containing any of them is rejected before a command is built.
        /// </summary>
        private static readonly char[] UnsafePackageIdChars = "\"&|<>^%!()\r\n".ToCharArray();

        /// <summary>
        /// Full path to cmd.exe in the Windows system folder, so the shell is not looked up through
        /// PATH.
        /// </summary>
        private static string CmdExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");

        // -----------------------------------------------------------------
        // Llistar aplicacions
        // -----------------------------------------------------------------
        public static async Task<(List<SoftwareItem> Items, string? Error)> ListAsync(CancellationToken ct = default)
        {
            // Collects the stripped, non-empty output lines that ParseListOutput will read.
            var lines = new List<string>();

            try
            {
                // The 2>nul redirect discards stderr, so only standard output reaches the line
                // callback.
                var runResult = await InteractiveProcessRunner.RunWithOutputAsync(
                    CmdExe,
                    "/c winget list --accept-source-agreements --disable-interactivity 2>nul",
                    line =>
                    {
                        var s = Strip(line);
                        if (string.IsNullOrEmpty(s)) return;
                        // Ignora línies que només tenen spinners/progrés (cadenes curtes de -/|/\)
                        if (s.Length <= 2 && s.Trim("-|/\\ ".ToCharArray()).Length == 0) return;
                        lines.Add(s);
                    },
                    ct);

                // A failing exit code is tolerated when some output was captured; those lines are
                // still parsed below.
                if (!runResult.Success && lines.Count == 0)
                    return (new(), $"winget list exit {runResult.ExitCode}");

                // Reached when the process succeeded but printed no usable line.
                if (lines.Count == 0)
                    return (new(), $"winget exit {runResult.ExitCode} sense output");
            }
            catch (OperationCanceledException) { return (new(), "cancel·lat"); }
            catch (Exception ex) { return (new(), ex.Message); }

            // Parsing runs outside the try block; output with no separator row or no usable rows
            // gives an empty list and the error below.
            var items = ParseListOutput(lines);
            if (items.Count == 0)
                return (new(), "No s'ha pogut interpretar el resultat de winget");

            return (items, null);
        }

        // -----------------------------------------------------------------
        // Actualitzar aplicació / tot
        // -----------------------------------------------------------------
        public static Task UpgradeAsync(string packageId, Action<WingetEvent> onEvent, CancellationToken ct = default)
        {
            // A rejected id is reported through onEvent as a failed WingetDone and no process is
            // started, so the caller still receives a closing event.
            if (!IsSafePackageId(packageId))
            {
                onEvent(new WingetDone(false, "id de paquet no vàlid"));
                return Task.CompletedTask;
            }
            return RunCommandAsync($"/c winget upgrade --id \"{packageId}\" --silent --disable-interactivity --accept-source-agreements --accept-package-agreements", onEvent, ct);
        }

        public static Task UpgradeAllAsync(Action<WingetEvent> onEvent, CancellationToken ct = default)
            => RunCommandAsync("/c winget upgrade --all --silent --disable-interactivity --accept-source-agreements --accept-package-agreements", onEvent, ct);

        // -----------------------------------------------------------------
        // Instal·lar aplicació
        // -----------------------------------------------------------------
        public static Task InstallAsync(string packageId, Action<WingetEvent> onEvent, CancellationToken ct = default)
        {
            if (!IsSafePackageId(packageId))
            {
                onEvent(new WingetDone(false, "id de paquet no vàlid"));
                return Task.CompletedTask;
            }
            return RunCommandAsync($"/c winget install --id \"{packageId}\" --silent --disable-interactivity --accept-source-agreements --accept-package-agreements", onEvent, ct);
        }

        /// <summary>
        /// True when the id contains none of UnsafePackageIdChars, e.g. "Git.Git" passes while
        /// "a&amp;b" fails.
        /// </summary>
        private static bool IsSafePackageId(string packageId) =>
            packageId == null || packageId.IndexOfAny(UnsafePackageIdChars) < 0;

        /// <summary>
        /// Executa winget i transmet el progrés via onEvent.
        /// </summary>
        private static async Task RunCommandAsync(string arguments, Action<WingetEvent> onEvent, CancellationToken ct)
        {
            // Set inside the output callback when winget prints a phrase meaning the package is
            // installed or already current, which then counts as success even if the exit code
            // reports failure.
            bool successSeen = false;
            ProcessRunResult runResult;

            try
            {
                runResult = await InteractiveProcessRunner.RunWithOutputAsync(
                    CmdExe,
                    arguments,
                    line =>
                    {
                        var s = Strip(line);
                        if (string.IsNullOrWhiteSpace(s)) return;

                        int? pct = null;
                        var m = PctRegex.Match(s);
                        // Only the first percentage in a line is used, and values above 100 are
                        // dropped, e.g. a line with "250%" still yields a progress event but with
                        // Pct null.
                        if (m.Success && int.TryParse(m.Groups[1].Value, out var p) && p <= 100)
                            pct = p;

                        // Confirmació d'èxit parcial de winget
                        if (s.Contains("Successfully installed", StringComparison.OrdinalIgnoreCase) ||
                            s.Contains("No applicable upgrade found", StringComparison.OrdinalIgnoreCase) ||
                            s.Contains("is already installed", StringComparison.OrdinalIgnoreCase))
                            successSeen = true;

                        // Every non-blank line is forwarded, whether or not it carries a
                        // percentage.
                        onEvent(new WingetProgress(s, pct));
                    },
                    ct);
            }
            catch (OperationCanceledException) { onEvent(new WingetDone(false, "cancel·lat")); return; }
            catch (Exception ex) { onEvent(new WingetDone(false, ex.Message)); return; }

            // Cancellation and exceptions send their WingetDone from the catch blocks and return;
            // otherwise success is the exit result or any success phrase, and the error text
            // carries the exit code only on failure.
            onEvent(new WingetDone(runResult.Success || successSeen,
                (runResult.Success || successSeen) ? null : $"exit {runResult.ExitCode}"));
        }

        // -----------------------------------------------------------------
        // Parser column-based del text de `winget list`
        // -----------------------------------------------------------------
        private static readonly Regex VersionLikeRegex = new(@"^\d+(\.\d+)*$|^[\d.]+\.\.\.$|^[\d.]+$", RegexOptions.Compiled);
        /// <summary>
        /// Table columns are separated by two or more spaces while names may contain single spaces,
        /// so splitting on runs of two keeps a multi-word name in one token.
        /// </summary>
        private static readonly Regex MultiSpaceRegex = new(@"\s{2,}", RegexOptions.Compiled);

        /// <summary>
        /// Tokens of each data row are read from the right: optional source, optional available
        /// version, installed version, id, and whatever remains joined as the name.
        /// </summary>
        private static List<SoftwareItem> ParseListOutput(List<string> rawLines)
        {
            var items = new List<SoftwareItem>();

            // Troba la línia de separació ---- que divideix la capçalera de les dades
            int sepIdx = -1;
            for (int i = 0; i < rawLines.Count; i++)
            {
                var line = rawLines[i];
                // A separator row must be longer than 20 characters and contain only dashes and
                // spaces, with at least 20 dashes; nonDashNonSpace only serves as a flag set to -1
                // on any other character.
                if (line.Length > 20)
                {
                    int dashCount = 0, nonDashNonSpace = 0;
                    foreach (var ch in line)
                    {
                        if (ch == '-') dashCount++;
                        else if (ch != ' ') { nonDashNonSpace = -1; break; }
                    }
                    if (nonDashNonSpace >= 0 && dashCount >= 20) { sepIdx = i; break; }
                }
            }

            // Si no hi ha separador, no podem parsejar de forma fiable
            if (sepIdx < 0)
                return items;

            // Only rows after the separator are data; the header above it is never tokenised.
            for (int i = sepIdx + 1; i < rawLines.Count; i++)
            {
                var line = rawLines[i].TrimEnd();
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A row that starts with a digit and mentions "package" is treated as a summary
                // footer and ends the table.
                if (line.Length > 0 && char.IsDigit(line[0]) &&
                    line.Contains("package", StringComparison.OrdinalIgnoreCase)) break;

                var tokens = MultiSpaceRegex.Split(line)
                    .Select(p => p.Trim())
                    .Where(p => p.Length > 0)
                    .ToArray();

                // Fewer than three tokens cannot supply name, id and installed version.
                if (tokens.Length < 3) continue;

                // Origen: winget o msstore al final de la línia
                var source = "unknown";
                // end indexes the rightmost token not yet consumed and moves left as the source
                // and available version are taken.
                int end = tokens.Length - 1;
                if (tokens[tokens.Length - 1].Equals("winget", StringComparison.OrdinalIgnoreCase))
                {
                    source = "winget"; end--;
                }
                else if (tokens[tokens.Length - 1].Equals("msstore", StringComparison.OrdinalIgnoreCase))
                {
                    source = "msstore"; end--;
                }

                // Versió disponible (abans de l'origen)
                string? availableVer = null;
                // end >= 3 keeps three tokens for name, id and installed version, so a row holding
                // only those never loses its installed version here. Example: [Google Chrome,
                // Google.Chrome, 120.0.1, 121.0, winget] gives source winget, end 3, available
                // 121.0, then end 2.
                if (end >= 3 && VersionLikeRegex.IsMatch(tokens[end]))
                {
                    availableVer = tokens[end];
                    end--;
                }

                // Versió instal·lada i Id: últim token abans de la versió disponible és la versió actual
                // Tot el que hi ha abans és el Nom + Id (possiblement sense espai)
                if (end < 2) continue; // mínim: nom + id + installed_version

                // Continuing the example, installed is 120.0.1, id is Google.Chrome and name is
                // Google Chrome, the only token before the id; several leading tokens would be
                // joined with single spaces.
                var installedVer = tokens[end];
                var id = tokens[end - 1];
                // El nom és tot el que hi ha abans de l'Id (els tokens anteriors units)
                var name = string.Join(" ", tokens.Take(end - 1));

                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(installedVer)) continue;

                items.Add(new SoftwareItem(id, string.IsNullOrEmpty(name) ? id : name, installedVer, availableVer, source));
            }

            return items;
        }

        /// <summary>
        /// Applied to every captured line before any filtering or matching.
        /// </summary>
        private static string Strip(string s) =>
            AnsiRegex.Replace(s, "").TrimEnd('\r');
    }
}
