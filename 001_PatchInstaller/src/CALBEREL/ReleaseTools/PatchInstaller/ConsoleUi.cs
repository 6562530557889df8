using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller;

/// <summary>
/// The console UI for <c>Install-Patch</c>.
/// </summary>
/// <remarks>
/// The UI holds no knowledge of patch validation, IIS, or services: it is an
/// <see cref="IInstallerReporter"/> plus the interactive prompts the
/// installer needs. Everything is mirrored to the log file too.
/// </remarks>
public sealed class ConsoleUi
    : IInstallerReporter, IShutdownConfirmation, IInstallConfirmation
{
    // ---------------------------------------------------------------- palette

    private const string Indent = "      ";

    private const int BarWidth = 22;
    private const int FileListLimit = 60;

    private const string ProductTitle = "XPhone Connect Server · Patch Installation";

    private const string GlyphOk = "√";
    private const string GlyphFail = "X";
    private const string GlyphWarn = "!";
    private const string GlyphInfo = "·";
    private const string GlyphRun = "►";

    private static readonly char[] SpinnerFrames = @"|/-\".ToCharArray();

    private readonly string _logFilePath;
    private readonly object _sync = new();

    private int _totalPhases;
    private int _spinnerFrame;

    // The phase shown by the most recent BeginPhase, kept as data so the
    // coloured header can be (re)painted whenever we need it.
    private int _phaseIndex;
    private string _phaseTitle = "";

    /// <summary>
    /// A phase's coloured header has been announced but not yet completed;
    /// until then it is repainted in the "running" style.
    /// </summary>
    private bool _phasePending;

    /// <summary>
    /// At least one error line was shown while the phase ran — it then
    /// closes with a red X instead of a green √.
    /// </summary>
    private bool _phaseHadError;

    /// <summary>
    /// A transient <c>\r</c> status line is currently visible and not yet
    /// terminated — <see cref="EndStatusLine"/> ends it before permanent output.
    /// </summary>
    private bool _statusLineActive;

    public ConsoleUi(string logFilePath)
    {
        _logFilePath = logFilePath;
    }

    /// <summary>
    /// True when the UNDO backup is being applied: the confirmation wording
    /// follows from it.
    /// </summary>
    public bool IsUndoRun { get; set; }

    /// <inheritdoc />
    public void WriteHeader()
    {
        lock (_sync)
        {
            WriteBox(ConsoleColor.Cyan,
                (ProductTitle, ConsoleColor.White),
                ("Log   " + Path.GetFileName(_logFilePath), ConsoleColor.DarkGray));
        }
        // The log line is written outside the console lock. Log takes the lock itself.
        Log("INF", ProductTitle);
    }

    /// <inheritdoc />
    public void BeginRun(int totalPhases)
    {
        _totalPhases = totalPhases;
    }

    /// <inheritdoc />
    public void ReportPlan(InstallerPlan plan)
    {
        // Files are counted in distinct directories, ignoring case. A path with no directory part
        // counts as its own entry.
        int dirCount = plan.Files
            .Select(f => Path.GetDirectoryName(f.TargetPath) ?? f.TargetPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        lock (_sync)
        {
            EnsureRichHeader();
            WriteStep(GlyphInfo, ConsoleColor.DarkGray, "Target   " + plan.TargetBaseDir, ConsoleColor.Gray);
            WriteStep(GlyphInfo, ConsoleColor.DarkGray,
                $"{plan.FileCount} files · {dirCount} dirs · {plan.IisPools} IIS pools", ConsoleColor.Gray);

            PatchReadMe readMe = plan.ReadMe;
            if (readMe.Prerequisites.Count > 0)
            {
                WriteHeading("Prerequisites");
                foreach (string prerequisite in readMe.Prerequisites)
                {
                    WriteBullet(6, prerequisite, ConsoleColor.Yellow);
                }
            }

            if (readMe.Description is { } description)
            {
                WriteParagraph("Description", description);
            }

            WriteFileList(plan);
        }

        Log("INF", $"Plan: {plan.FileCount} files, {dirCount} dirs, {plan.IisPools} pools -> {plan.TargetBaseDir}");
        foreach (PatchFile file in plan.Files)
        {
            Log("INF", "  update: " + file.TargetPath);
        }
    }

    private void WriteFileList(InstallerPlan plan)
    {
        WriteHeading($"Files to update ({plan.FileCount})");

        var groups = plan.Files
            .GroupBy(f => f.Category, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

        foreach (IGrouping<string, PatchFile> group in groups)
        {
            WritePlain(6, $"{group.Key} ({group.Count()})", ConsoleColor.White);
            // Individual file names are printed only for plans of up to 60 files. Larger plans
            // show just per-category counts, and the full list goes to the log.
            if (plan.FileCount <= FileListLimit)
            {
                foreach (PatchFile file in group.OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase))
                {
                    WriteBullet(8, file.RelativePath, ConsoleColor.Gray);
                }
            }
        }

        if (plan.FileCount > FileListLimit)
        {
            WritePlain(6, "(full file list written to the log)", ConsoleColor.DarkGray);
        }
    }

    private void WriteParagraph(string heading, string text)
    {
        WriteHeading(heading);
        foreach (string line in WrapText(text, TextWidth(indent: 6)))
        {
            WritePlain(6, line, ConsoleColor.Gray);
        }
    }

    /// <inheritdoc />
    public void BeginPhase(int index, string title)
    {
        lock (_sync)
        {
            // The previous phase is closed before this phase's state overwrites the index and
            // title that its header needs.
            FinalizePhase();
            _phaseIndex = index;
            _phaseTitle = title;

            // The coloured header is painted on the phase's first event
            // (EnsureRichHeader), or as a completed header when the phase ends.
            _phasePending = true;
            _phaseHadError = false;
        }

        Log("INF", $"[{index}/{_totalPhases}] {title}");
    }

    /// <inheritdoc />
    public void Report(LogLevel level, string message)
    {
        lock (_sync)
        {
            if (level == LogLevel.Error)
            {
                _phaseHadError = true;
            }

            // Error tracking happens before the header is painted; a phase with an error closes
            // with its header repainted with the red X (FinalizePhase).
            EnsureRichHeader();
            WriteStep(GlyphFor(level), GlyphColourFor(level), message.TrimStart(), TextColourFor(level));
        }

        Log(PrefixFor(level), message);
    }

    /// <inheritdoc />
    public void ReportProgress(string detail, int completed, int total)
    {
        // Zero or negative total counts as finished (fraction 1) so the bar renders full instead
        // of dividing by zero, but it is never treated as "last", so no green √ line is produced
        // for it.
        double fraction = total <= 0 ? 1 : (double)completed / total;
        // Only the final update is marked done. With redirected output this is the only progress
        // line written, e.g. 3 of 5 prints nothing and 5 of 5 prints one permanent "5/5" step.
        bool last = total > 0 && completed >= total;

        lock (_sync)
        {
            EnsureRichHeader();

            // A redirected stream cannot overwrite a line with \r, so intermediate progress is
            // dropped there rather than flooding the output with one line per update.
            if (Console.IsOutputRedirected)
            {
                if (last)
                {
                    WriteStep(GlyphOk, ConsoleColor.Green, $"{completed}/{total}  {detail}", ConsoleColor.Gray);
                }
            }
            else
            {
                WriteTransient(last ? GlyphOk : NextSpinner(), last ? ConsoleColor.Green : ConsoleColor.DarkCyan,
                    $"{RenderBar(fraction)} {completed}/{total}  {detail}");
            }
        }

        Log("INF", $"{detail} ({completed}/{total})");
    }

    /// <inheritdoc />
    public void ReportStatus(string detail, double? fraction)
    {
        // The percentage truncates rather than rounds (0.999 shows 99%), while the bar rounds, so
        // the two can disagree by one step near the ends.
        string body = fraction is { } f ? $"{RenderBar(f)} {(int)(f * 100)}%  {detail}" : detail;
        lock (_sync)
        {
            EnsureRichHeader();

            // When redirected, every status update becomes its own permanent line, because there
            // is no transient line to rewrite.
            if (Console.IsOutputRedirected)
            {
                WriteStep(NextSpinner(), ConsoleColor.Cyan, body, ConsoleColor.Gray);
            }
            else
            {
                WriteTransient(NextSpinner(), ConsoleColor.Cyan, body);
            }
        }

        Log("INF", detail);
    }

    /// <inheritdoc />
    public void ReportVerificationResult(VerificationResult result)
    {
        lock (_sync)
        {
            EnsureRichHeader();
            EndStatusLine();

            if (result.AllCorrect)
            {
                WriteStep(GlyphOk, ConsoleColor.Green,
                    $"{result.Correct}/{result.Total} files correct  ({result.SuccessRatePercent}%)", ConsoleColor.Gray);
            }
            else
            {
                // Missing or mismatched files — reported here as a result, not
                // an error.
                WriteStep(GlyphFail, ConsoleColor.Red,
                    $"{result.Incorrect} of {result.Total} file(s) failed verification  ({result.SuccessRatePercent}%)",
                    ConsoleColor.Red);
            }
        }

        Log("INF", $"Verification: {result.Correct}/{result.Total} correct ({result.SuccessRatePercent}%).");
    }

    /// <inheritdoc />
    public void EndRun(InstallerSummary summary)
    {
        lock (_sync)
        {
            FinalizePhase();
            Console.WriteLine();

            string elapsed = FormatElapsed(summary.Elapsed);
            string stats = summary.Verification is { } v
                ? $"{v.Correct}/{v.Total} files · {v.SuccessRatePercent}% · {elapsed} · exit {(int)summary.ExitCode}"
                : $"{elapsed} · exit {(int)summary.ExitCode}";

            if (summary.Success)
            {
                WriteBox(ConsoleColor.Green,
                    ($"{GlyphOk} Success · patch installed and verified", ConsoleColor.Green),
                    (stats, ConsoleColor.DarkGray));
            }
            else
            {
                WriteBox(ConsoleColor.Red,
                    ($"{GlyphFail} Failed · {summary.ExitCode}", ConsoleColor.Red),
                    (stats, ConsoleColor.DarkGray));
            }
        }

        Log(summary.Success ? "SUC" : "ERR",
            $"Run finished: {summary.ExitCode} in {FormatElapsed(summary.Elapsed)}.");
    }

    // -------------------------------------------------------------- interaction

    /// <summary>
    /// Asks whether to install the patch, undo it from the UNDO backup, or cancel.
    /// </summary>
    public RunChoice PromptRunChoice()
    {
        lock (_sync)
        {
            EndStatusLine();
            WriteStep(GlyphWarn, ConsoleColor.Yellow, "An UNDO backup was found next to this installer.", ConsoleColor.Yellow);
            WriteStep(GlyphInfo, ConsoleColor.DarkGray, "[i] install (re-apply) the patch", ConsoleColor.Gray);
            WriteStep(GlyphInfo, ConsoleColor.DarkGray, "[u] undo the patch (restore the backup)", ConsoleColor.Gray);
            WriteStep(GlyphInfo, ConsoleColor.DarkGray, "[c] cancel", ConsoleColor.Gray);
            Paint(Indent + "  Choose [i/u/c]: ", ConsoleColor.Gray);
            Console.ResetColor();
        }
        Log("INF", "UNDO backup present; awaiting install/undo/cancel choice.");

        // Unrecognised answers re-prompt without printing the question again. Only closed input or
        // one of i, u or c ends the loop.
        while (true)
        {
            string? answer = Console.ReadLine()?.Trim();
            if (answer == null)
            {
                Log("WRN", "Standard input closed; cancelling.");
                return RunChoice.Cancel;
            }

            if (string.Equals(answer, "i", StringComparison.OrdinalIgnoreCase))
            {
                return RunChoice.Install;
            }

            if (string.Equals(answer, "u", StringComparison.OrdinalIgnoreCase))
            {
                return RunChoice.Undo;
            }

            if (string.Equals(answer, "c", StringComparison.OrdinalIgnoreCase))
            {
                return RunChoice.Cancel;
            }
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// A plain yes/no before the patch (or its undo) is applied.
    /// </remarks>
    public bool Confirm(InstallerPlan plan)
    {
        string verb = IsUndoRun ? "undo" : "install";
        lock (_sync)
        {
            EnsureRichHeader();
            EndStatusLine();
            Console.WriteLine();
            // This capitalises the verb, e.g. "undo" becomes "Undo". The verb is always a
            // non-empty literal, so indexing verb[0] is fine.
            Paint($"{Indent}  {char.ToUpper(verb[0])}{verb[1..]} this patch? [y/N]: ", ConsoleColor.Yellow);
            Console.ResetColor();
        }
        Log("WRN", "Awaiting confirmation to " + verb + " the patch.");

        string? answer = Console.ReadLine()?.Trim();
        // Anything other than y or yes declines, including an empty line and closed input, so the
        // default is No.
        bool confirmed = string.Equals(answer, "y", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase);
        Log("INF", confirmed ? "Operator confirmed the " + verb + "." : "Operator declined the " + verb + ".");
        return confirmed;
    }

    /// <inheritdoc />
    public bool Confirm(IReadOnlyList<string> affectedServices)
    {
        // A fresh 4-digit code is drawn for each prompt. Digits run from 1 to 9, so a code never
        // contains 0.
        string code = GenerateCode();

        lock (_sync)
        {
            EnsureRichHeader();
            EndStatusLine();
            Console.WriteLine();
            WriteStep(GlyphWarn, ConsoleColor.Yellow,
                "CONFIRM SHUTDOWN of all XPhone services:", ConsoleColor.Yellow);
            foreach (string service in affectedServices)
            {
                WriteStep(GlyphInfo, ConsoleColor.DarkGray, service, ConsoleColor.Gray);
            }
            Paint(Indent + "  Type ", ConsoleColor.Gray);
            Paint(code, ConsoleColor.White);
            Paint(" to confirm, or 'abort' to cancel: ", ConsoleColor.Gray);
            Console.ResetColor();
        }
        Log("WRN", "Awaiting shutdown confirmation (code " + code + ").");

        while (true)
        {
            string? answer = Console.ReadLine();
            // Input that is closed (null) is treated as a refusal, so a non-interactive run can
            // never stop services.
            if (answer == null)
            {
                Log("WRN", "Standard input closed; declining the shutdown.");
                return false;
            }

            if (string.Equals(answer.Trim(), "abort", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The code must match exactly after trimming. Any other input, including an empty
            // line, re-prompts instead of declining, so only "abort" or the end of input can
            // cancel.
            if (string.Equals(answer.Trim(), code, StringComparison.Ordinal))
            {
                return true;
            }
        }
    }

    // ------------------------------------------------------------- rendering

    /// <summary>
    /// Paints a phase's coloured header right before its first event.
    /// Callers hold <see cref="_sync"/>.
    /// </summary>
    private void EnsureRichHeader()
    {
        if (!_phasePending)
        {
            return;
        }

        WritePhaseHeader(GlyphRun, ConsoleColor.Cyan, ConsoleColor.White);
        _phasePending = false;
    }

    private void FinalizePhase()
    {
        // A _phaseIndex of zero means no phase is open. This assumes callers number phases from 1.
        // Resetting it below makes a second FinalizePhase (BeginPhase and then EndRun) a no-op.
        if (_phaseIndex == 0)
        {
            return; // nothing ran before the first BeginPhase
        }

        EndStatusLine();

        // The header is still pending only when the phase produced no events at all, so the header
        // is painted here once, already carrying its final mark. A phase that reported an error is
        // closed with its header repainted with the red X.
        if (_phasePending || _phaseHadError)
        {
            // The phase ended without reporting anything, or with an error — show its header
            // with its final mark rather than leaving it out.
            WritePhaseHeader(_phaseHadError ? GlyphFail : GlyphOk,
                _phaseHadError ? ConsoleColor.Red : ConsoleColor.Green,
                ConsoleColor.Gray);
        }

        _phasePending = false;
        _phaseIndex = 0;
    }

    private void WritePhaseHeader(string glyph, ConsoleColor glyphColour, ConsoleColor titleColour)
    {
        Console.Write("  ");
        Paint(glyph + " ", glyphColour);
        Paint($"[{_phaseIndex}/{_totalPhases}] ", ConsoleColor.DarkGray);
        Paint(_phaseTitle, titleColour);
        Console.ResetColor();
        Console.WriteLine();
    }

    /// <summary>A permanent step line: glyph plus text.</summary>
    private void WriteStep(string glyph, ConsoleColor glyphColour, string message, ConsoleColor textColour)
    {
        EndStatusLine();
        Console.Write(Indent);
        Paint(glyph + " ", glyphColour);
        Paint(message, textColour);
        Console.ResetColor();
        Console.WriteLine();
    }

    /// <summary>A bold section title one step below the phase bullets.</summary>
    private void WriteHeading(string title)
    {
        EndStatusLine();
        Console.WriteLine();
        Console.Write("    ");
        Paint(title, ConsoleColor.White);
        Console.ResetColor();
        Console.WriteLine();
    }

    /// <summary>A secondary bullet (prerequisites, file list).</summary>
    private void WriteBullet(int indent, string text, ConsoleColor colour)
    {
        EndStatusLine();
        Console.Write(new string(' ', indent));
        Paint("· ", ConsoleColor.DarkGray);
        Paint(text, colour);
        Console.ResetColor();
        Console.WriteLine();
    }

    /// <summary>An un-bulleted detail line (file-list group header).</summary>
    private void WritePlain(int indent, string text, ConsoleColor colour)
    {
        EndStatusLine();
        if (text.Length > 0)
        {
            Paint(new string(' ', indent) + text, colour);
        }
        Console.ResetColor();
        Console.WriteLine();
    }

    private static int TextWidth(int indent) =>
        Math.Max(20, Math.Min(SafeWidth(), 120) - indent);

    /// <summary>Word-wraps plain text, keeping blank lines as paragraph breaks.</summary>
    private static IEnumerable<string> WrapText(string text, int width)
    {
        foreach (string paragraph in text.Replace("\r", "").Split('\n'))
        {
            // Whitespace-only lines become empty strings, which keeps the paragraph breaks;
            // WritePlain prints these as a bare newline.
            if (paragraph.Trim().Length == 0)
            {
                yield return "";
                continue;
            }

            var line = new System.Text.StringBuilder();
            foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // A single word longer than the width is still placed on its own line rather than
                // split, so such a line can exceed the width.
                if (line.Length > 0 && line.Length + 1 + word.Length > width)
                {
                    yield return line.ToString();
                    line.Clear();
                }

                if (line.Length > 0)
                {
                    line.Append(' ');
                }
                line.Append(word);
            }

            if (line.Length > 0)
            {
                yield return line.ToString();
            }
        }
    }

    /// <summary>
    /// A transient, <c>\r</c>-re-rendered status line (spinner or progress
    /// bar). Never used while output is redirected — callers fall back to a
    /// permanent <see cref="WriteStep"/> line instead.
    /// </summary>
    private void WriteTransient(string glyph, ConsoleColor glyphColour, string body)
    {
        int width = SafeWidth();
        // Leaves room for the indent, the glyph and one space so the whole line fits within the
        // window width and does not wrap. A wrapped line would break the \r rewrite.
        int bodyMax = Math.Max(0, width - Indent.Length - glyph.Length - 1);
        body = Truncate(body, bodyMax);

        Console.Write('\r');
        Paint(Indent + glyph, glyphColour);
        Paint(" " + body, ConsoleColor.Gray);

        // The line is padded with spaces to the full width so a shorter update fully covers the
        // characters left by a longer previous one.
        int visible = Indent.Length + glyph.Length + 1 + body.Length;
        if (width > visible)
        {
            Console.Write(new string(' ', width - visible));
        }
        Console.ResetColor();
        // This flag must be set after each transient write, so that any later permanent output
        // first moves to a fresh line through EndStatusLine.
        _statusLineActive = true;
    }

    private static string Truncate(string text, int max) =>
        text.Length <= max ? text : max > 2 ? text[..(max - 2)] + ".." : text[..max];

    /// <summary>Terminates a visible transient status line before permanent output.</summary>
    private void EndStatusLine()
    {
        if (!_statusLineActive)
        {
            return;
        }

        Console.WriteLine();
        _statusLineActive = false;
    }

    /// <summary>A box in the given border colour, each line in its own colour.</summary>
    private void WriteBox(ConsoleColor border, params (string Text, ConsoleColor Colour)[] lines)
    {
        // The box is sized to its longest line; every line is padded to that width so the right
        // border lines up.
        int inner = lines.Max(l => l.Text.Length);
        WriteLine("  ┌─" + new string('─', inner) + "─┐", border);
        foreach ((string text, ConsoleColor colour) in lines)
        {
            Console.Write("  ");
            Paint("│ ", border);
            Paint(text.PadRight(inner), colour);
            Paint(" │", border);
            Console.ResetColor();
            Console.WriteLine();
        }
        WriteLine("  └─" + new string('─', inner) + "─┘", border);
    }

    private static void WriteLine(string message, ConsoleColor colour)
    {
        Paint(message, colour);
        Console.ResetColor();
        Console.WriteLine();
    }

    private static void Paint(string text, ConsoleColor colour)
    {
        Console.ForegroundColor = colour;
        Console.Write(text);
    }

    /// <summary>
    /// The frame counter only grows, and the modulo cycles through the four frames.
    /// </summary>
    private string NextSpinner() => SpinnerFrames[_spinnerFrame++ % SpinnerFrames.Length].ToString();

    private static string RenderBar(double fraction)
    {
        // With BarWidth 22, a fraction of 0.5 fills 11 cells. The clamp keeps fractions below 0 or
        // above 1 from producing a negative repeat count or a bar wider than 22.
        int filled = Math.Clamp((int)Math.Round(fraction * BarWidth), 0, BarWidth);
        return new string('█', filled) + new string('░', BarWidth - filled);
    }

    private static string FormatElapsed(TimeSpan elapsed) =>
        elapsed.TotalMinutes >= 1
            ? $"{(int)elapsed.TotalMinutes}m {elapsed.Seconds}s"
            : $"{elapsed.TotalSeconds:0.0}s";

    private static int SafeWidth()
    {
        try
        {
            // One column is held back so writing up to the last column does not make the cursor
            // wrap. Reading the width can throw when there is no console window, and 120 is the
            // fallback then.
            return Math.Max(Console.WindowWidth - 1, 1);
        }
        catch
        {
            return 120;
        }
    }

    // --------------------------------------------------------------- logging

    private void Log(string prefix, string message)
    {
        // The timestamp is local time with milliseconds, e.g. "2024-01-02 03:04:05.678 INF
        // message".
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {prefix} {message}{Environment.NewLine}";
        try
        {
            // This takes the same lock as the console writes. The lock is re-entrant, so calling
            // it while already holding it is fine, and concurrent appends cannot interleave.
            lock (_sync)
            {
                File.AppendAllText(_logFilePath, line);
            }
        }
        catch
        {
            // Logging is best effort: an unwritable log file must never break
            // an otherwise-successful deployment.
        }
    }

    // ----------------------------------------------------------- shared helpers

    private static string GlyphFor(LogLevel level) => level switch
    {
        LogLevel.Success => GlyphOk,
        LogLevel.Warning => GlyphWarn,
        LogLevel.Error => GlyphFail,
        _ => GlyphInfo,
    };

    private static ConsoleColor GlyphColourFor(LogLevel level) => level switch
    {
        LogLevel.Success => ConsoleColor.Green,
        LogLevel.Warning => ConsoleColor.Yellow,
        LogLevel.Error => ConsoleColor.Red,
        _ => ConsoleColor.DarkGray,
    };

    private static ConsoleColor TextColourFor(LogLevel level) => level switch
    {
        LogLevel.Warning => ConsoleColor.Yellow,
        LogLevel.Error => ConsoleColor.Red,
        _ => ConsoleColor.Gray,
    };

    private static string PrefixFor(LogLevel level) => level switch
    {
        LogLevel.Success => "SUC",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        _ => "INF",
    };

    private static string GenerateCode()
    {
        var random = new Random();
        return string.Concat(Enumerable.Range(0, 4).Select(_ => random.Next(1, 10).ToString()));
    }
}
