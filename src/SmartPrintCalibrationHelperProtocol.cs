/*
 * Manages the per-run JSON files exchanged with a calibration helper in a folder under local
 * application data. CreateRunPaths creates the folder, deletes artifacts older than a day, and
 * names four files from one random id. WriteJsonAtomic writes through a temp file, while ReadStage
 * and ReadResult turn any read or parse failure into an empty string or null. CleanupTransient
 * deletes a run's request, result and stage files and their temps, but keeps the trace file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CaltaVia;

internal sealed record SmartPrintCalibrationRunPaths(string RequestPath, string ResultPath, string StagePath, string TracePath);

internal static class SmartPrintCalibrationPaths
{
    internal static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaltaVia", "SmartPrint", "calibration-helper");

    internal static SmartPrintCalibrationRunPaths CreateRunPaths()
    {
        Directory.CreateDirectory(Root);
        CleanupOldArtifacts();
        // Sixteen random bytes give 32 lowercase hex characters, which is exactly the prefix
        // IsSafeArtifactName demands before the first dot.
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        return new SmartPrintCalibrationRunPaths(
            Path.Combine(Root, id + ".request.json"),
            Path.Combine(Root, id + ".result.json"),
            Path.Combine(Root, id + ".stage.json"),
            Path.Combine(Root, id + ".trace.jsonl"));
    }

    internal static bool IsHelperPath(string path)
    {
        try
        {
            // Trimming and then appending one separator stops a sibling folder such as
            // "calibration-helper2" from passing the prefix test. The EndsWith check rejects the
            // root itself and directory-style paths.
            var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !full.EndsWith(Path.DirectorySeparatorChar);
        }
        catch { return false; }
    }

    internal static void WriteJsonAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value), new UTF8Encoding(false));
        // The target only appears after the whole text has been written to the temp file, and
        // overwriting lets a later stage replace an earlier one.
        File.Move(temp, path, true);
    }

    internal static string ReadStage(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            var stage = document.RootElement.GetProperty("stage").GetString() ?? "";
            // A stage name that is not allowed is reported as empty, the same as a missing or
            // malformed file.
            return SmartPrintCalibrationStages.IsAllowed(stage) ? stage : "";
        }
        catch { return ""; }
    }

    internal static SmartPrintCalibrationHelperResult? ReadResult(string path)
    {
        try { return JsonSerializer.Deserialize<SmartPrintCalibrationHelperResult>(File.ReadAllText(path, Encoding.UTF8), JsonOptions); }
        catch { return null; }
    }

    internal static void CleanupTransient(SmartPrintCalibrationRunPaths run)
    {
        foreach (var path in new[] { run.RequestPath, run.ResultPath, run.StagePath, run.RequestPath + ".tmp", run.ResultPath + ".tmp", run.StagePath + ".tmp" })
        {
            try { File.Delete(path); }
            catch { }
        }
        // WriteJsonAtomic names its temp files "<target>.<process id>.<guid>.tmp", so a write that
        // failed before its move leaves one that only a pattern finds.
        foreach (var target in new[] { run.RequestPath, run.ResultPath, run.StagePath })
        {
            try
            {
                foreach (var temp in Directory.EnumerateFiles(Path.GetDirectoryName(target)!, Path.GetFileName(target) + ".*.tmp"))
                {
                    try { File.Delete(temp); }
                    catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Returns how many files were deleted, with the clock supplied by the caller.
    /// </summary>
    internal static int CleanupOldArtifactsForTests(DateTime utcNow) => CleanupOldArtifacts(utcNow);

    private static int CleanupOldArtifacts(DateTime? utcNow = null)
    {
        var removed = 0;
        try
        {
            // The comparison below keeps a file whose write time equals the cutoff. With utcNow at
            // 12:00, a file written at 12:00 the day before is kept, while one written at 11:59 is
            // deleted.
            var cutoff = (utcNow ?? DateTime.UtcNow).AddHours(-24);
            var allowedSuffixes = new[] { ".request.json", ".result.json", ".stage.json", ".trace.jsonl", ".tmp" };
            foreach (var path in Directory.EnumerateFiles(Root, "*", SearchOption.TopDirectoryOnly))
            {
                var full = Path.GetFullPath(path);
                // Reparse points and names outside the id pattern are skipped, so only files
                // shaped like this helper's artifacts are removed.
                if (!IsHelperPath(full) || ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                    || !IsSafeArtifactName(Path.GetFileName(full), allowedSuffixes) || File.GetLastWriteTimeUtc(full) >= cutoff)
                    continue;
                try { File.Delete(full); removed++; }
                catch { }
            }
        }
        catch { }
        return removed;
    }

    private static bool IsSafeArtifactName(string fileName, IReadOnlyList<string> allowedSuffixes)
    {
        var separator = fileName.IndexOf('.', StringComparison.Ordinal);
        // The first dot must sit at index 32 and be preceded only by lowercase hex, so "abc.tmp"
        // fails. Suffixes, by contrast, are matched case-insensitively.
        if (separator != 32 || !fileName[..separator].All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f'))
            return false;
        return allowedSuffixes.Any(suffix => fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Allows the result file's property names to differ in case from the record's.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}
