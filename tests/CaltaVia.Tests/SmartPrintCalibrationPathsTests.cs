/*
 * Tests SmartPrintCalibrationPaths against its real Root folder. Cleanup deletes only stale run
 * files whose name is a lowercase run id like RunId plus a known suffix, and only when they sit
 * directly in Root. Helper paths must resolve to a file inside Root. Stage and result files
 * written by WriteJsonAtomic read back, leave no .tmp files, and disappear after CleanupTransient.
 */
using Xunit;

namespace CaltaVia.Tests;

public class SmartPrintCalibrationPathsTests
{
    private const string RunId = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void CleanupRemovesOnlyOldRunFilesUnderItsRoot()
    {
        Directory.CreateDirectory(SmartPrintCalibrationPaths.Root);
        var now = DateTime.UtcNow;
        // The 25-hour-old files are stale and the 1-hour-old file is fresh. A count of 1 shows
        // that the age limit lies between these two.
        var old = now.AddHours(-25);
        string Make(string name, DateTime written)
        {
            var path = Path.Combine(SmartPrintCalibrationPaths.Root, name);
            File.WriteAllText(path, "{}");
            File.SetLastWriteTimeUtc(path, written);
            return path;
        }

        var oldRun = Make(RunId + ".result.json", old);
        var freshRun = Make("fedcba9876543210fedcba9876543210.result.json", now.AddHours(-1));
        var foreignName = Make("notes.result.json", old);
        var upperCaseId = Make("0123456789ABCDEF0123456789ABCDEF.stage.json", old);
        var unknownSuffix = Make(RunId + ".pdf", old);
        // A sibling folder whose name starts with Root's name checks that containment is not a
        // plain string-prefix test.
        var siblingFolder = SmartPrintCalibrationPaths.Root + "-other";
        Directory.CreateDirectory(siblingFolder);
        var outside = Path.Combine(siblingFolder, RunId + ".result.json");
        File.WriteAllText(outside, "{}");
        File.SetLastWriteTimeUtc(outside, old);

        // Cleanup takes now as a parameter, so file ages are judged against the same clock the
        // test used to stamp them.
        Assert.Equal(1, SmartPrintCalibrationPaths.CleanupOldArtifactsForTests(now));
        Assert.False(File.Exists(oldRun));
        Assert.All(new[] { freshRun, foreignName, upperCaseId, unknownSuffix, outside }, path => Assert.True(File.Exists(path)));
    }

    [Fact]
    public void HelperPathMustLieInsideTheRoot()
    {
        var root = SmartPrintCalibrationPaths.Root;
        Assert.True(SmartPrintCalibrationPaths.IsHelperPath(Path.Combine(root, RunId + ".request.json")));
        Assert.False(SmartPrintCalibrationPaths.IsHelperPath(Path.Combine(root + "-other", RunId + ".request.json")));
        // The .. segment leads out of Root, so this path is refused even though it starts with
        // Root.
        Assert.False(SmartPrintCalibrationPaths.IsHelperPath(Path.Combine(root, "..", RunId + ".request.json")));
        // Root itself, given with a trailing separator, is not a helper path; only files inside it
        // are.
        Assert.False(SmartPrintCalibrationPaths.IsHelperPath(root + Path.DirectorySeparatorChar));
    }

    [Fact]
    public void StageAndResultReadBackWhatWasWrittenAtomically()
    {
        var run = SmartPrintCalibrationPaths.CreateRunPaths();
        SmartPrintCalibrationPaths.WriteJsonAtomic(run.StagePath, new { stage = "submitting" });
        Assert.Equal("submitting", SmartPrintCalibrationPaths.ReadStage(run.StagePath));
        SmartPrintCalibrationPaths.WriteJsonAtomic(run.StagePath, new { stage = "printing-now" });
        // A stage value outside the accepted set reads back as an empty string.
        Assert.Equal("", SmartPrintCalibrationPaths.ReadStage(run.StagePath));

        SmartPrintCalibrationPaths.WriteJsonAtomic(run.ResultPath, new SmartPrintCalibrationHelperResult("submitted", "42", "ok", ""));
        Assert.Equal(new SmartPrintCalibrationHelperResult("submitted", "42", "ok", ""), SmartPrintCalibrationPaths.ReadResult(run.ResultPath));
        // The atomic writes leave no temporary files behind in Root.
        Assert.Empty(Directory.EnumerateFiles(SmartPrintCalibrationPaths.Root, "*.tmp"));

        SmartPrintCalibrationPaths.CleanupTransient(run);
        Assert.False(File.Exists(run.ResultPath));
        // ReadResult returns null once the result file is gone.
        Assert.Null(SmartPrintCalibrationPaths.ReadResult(run.ResultPath));
    }
}
