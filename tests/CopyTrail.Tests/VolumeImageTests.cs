/*
 * Tests the image path end to end through the window, then the job-folder file formats one by one:
 * progress lines, merged results, per-destination outcomes, cleanup, volume path checks,
 * incremental names and quoting in the mount script. JobFolder makes a private temporary folder
 * that stands for a job, so the format tests never start a helper.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

public class VolumeImageTests
{
    static string[] JobFolders()
    {
        // Lists the job folders in the temporary directory; tests compare this list before and
        // after a run.
        return Directory.GetDirectories(Path.GetTempPath(), "CopyTrail-Job-*");
    }

    [Fact]
    public void ImageRunStartsTheHelperAndShowsWhatItLeft()
    {
        string path = StartTests.SettingsFile(new Settings
        {
            UseVolumeImage = true,
            IncrementalVolumeImage = true,
            Sources = { @"D:\Docs" },
            Destinations = { new CopyDestination { Disk = @"E:\", Volume = "1234ABCD" } }
        });
        string[] before = JobFolders();
        using (var form = new MainForm(path))
        {
            form.Show();
            // With UseVolumeImage set, the click starts an image job rather than a file copy.
            form.runButton.PerformClick();
            Assert.True(form.stopButton.Visible);
            // Exactly one new job folder appears.
            Assert.Single(JobFolders().Except(before));
            StartTests.WaitFor(() => form.runButton.Enabled);
            Assert.False(form.stopButton.Visible);
            // The helper ended before finishing all destinations, so the result holds the
            // interruption note.
            Assert.Contains(form.report.Items.Cast<string>(), line => line == "Erreur · Le travail VHDX a été interrompu avant de terminer toutes les destinations.");
        }
        // The job folder is gone after the run.
        Assert.Empty(JobFolders().Except(before));
        CopyDestination saved = StartTests.ReadSettings(path).Destinations.Single();
        // The owed image state and its sources stay saved for ResumeImage.
        Assert.True(saved.Pending && saved.ImagePending && saved.IncrementalImagePending);
        Assert.Equal(new[] { @"D:\Docs" }, saved.PendingImageSources);
    }

    static string JobFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "copytrail-job-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    static void WriteReport(string path, Report report)
    {
        using (FileStream stream = File.Create(path)) new XmlSerializer(typeof(Report)).Serialize(stream, report);
    }

    [Fact]
    public void ReadProgressTakesOnlyAWholeLine()
    {
        string folder = JobFolder();
        string progress = Path.Combine(folder, "progress.txt");
        // The fields are index, percent, paused flag and phase, separated by bars and ended by a
        // newline.
        File.WriteAllText(progress, "1|42|1|Copie des fichiers\n");
        Assert.True(VolumeImage.ReadProgress(folder, out int index, out int percent, out bool paused, out string phase));
        Assert.Equal(Tuple.Create(1, 42, true, "Copie des fichiers"), Tuple.Create(index, percent, paused, phase));
        // Rejected lines: a missing newline, a percent of 100, and an extra field.
        foreach (string text in new[] { "1|42|0|Copie", "1|100|0|Copie\n", "1|42|0|Copie|x\n" })
        {
            File.WriteAllText(progress, text);
            Assert.False(VolumeImage.ReadProgress(folder, out index, out percent, out paused, out phase));
        }
        File.Delete(progress);
        Assert.False(VolumeImage.ReadProgress(folder, out index, out percent, out paused, out phase));
    }

    [Fact]
    public void ReadResultMergesDestinationsWhenTheJobEndedEarly()
    {
        string folder = JobFolder();
        // Outcome files exist for destinations 0 and 2 but not 1, out of the three expected.
        var first = new Report { Copied = 2, Destination = "E.vhdx", SourcePaths = new[] { @"D:\Docs" } };
        first.Destinations.Add(new DestinationResult { Volume = "0000000A", StateUtcTicks = 5, IsVolumeImage = true });
        var second = new Report { Copied = 3, Unchanged = 1 };
        second.Skip(@"D:\Docs\a.txt", "Fichier introuvable avant la copie.", true);
        WriteReport(Path.Combine(folder, "destination-0.xml"), first);
        WriteReport(Path.Combine(folder, "destination-2.xml"), second);
        Report merged = VolumeImage.ReadResult(folder, 3);
        // The merged counts are the ones the test expects from the two reports.
        Assert.Equal(new[] { 5, 1, 2 }, new[] { merged.Copied, merged.Unchanged, merged.Skipped });
        // Destination and SourcePaths come from the first report.
        Assert.Equal("E.vhdx", merged.Destination);
        Assert.Equal(new[] { @"D:\Docs" }, merged.SourcePaths);
        Assert.Equal(5, merged.Destinations.Single().StateUtcTicks);
        // The interruption note comes after the notes the reports carry.
        Assert.Equal(new[] { "Fichier introuvable avant la copie.", "Le travail VHDX a été interrompu avant de terminer toutes les destinations." },
            merged.Notes.Select(note => note.Reason));
        Assert.Equal(5, VolumeImage.ReadDestination(folder, 0).StateUtcTicks);
        // A missing destination file reads as null.
        Assert.Null(VolumeImage.ReadDestination(folder, 1));

        var whole = new Report { Copied = 9 };
        var time = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.FromHours(2));
        whole.Notes.Add(new ReportLine { Reason = "ok", Time = time });
        // Once result.xml exists, it is read as it is instead of being merged.
        WriteReport(Path.Combine(folder, "result.xml"), whole);
        Report read = VolumeImage.ReadResult(folder, 3);
        Assert.Equal(9, read.Copied);
        Assert.Equal(time, read.Notes.Single().Time);
        // The note's time keeps its offset through serialization.
        Assert.Equal(TimeSpan.FromHours(2), read.Notes.Single().Time.Offset);
    }

    [Fact]
    public void RemoveJobDeletesOnlyTheJobsFiles()
    {
        string folder = JobFolder();
        foreach (string name in new[] { "request.xml", "result.xml", "progress.txt", "progress.tmp", "pause", "stop", "destination-12.xml", "notes.txt", "destination-x.xml" })
            File.WriteAllText(Path.Combine(folder, name), "");
        VolumeImage.RemoveJob(folder);
        // Only the two names outside the job's set survive; destination-x has no number.
        Assert.Equal(new[] { "destination-x.xml", "notes.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name));
        foreach (string path in Directory.GetFiles(folder)) File.Delete(path);
        File.WriteAllText(Path.Combine(folder, "stop"), "");
        VolumeImage.RemoveJob(folder);
        // Once no file is left, the folder itself is removed.
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void VolumeGuidPathsIncrementalNamesAndQuotedImagePaths()
    {
        // A volume path needs braces and a trailing backslash, and null is refused.
        Assert.True(VolumeImage.IsVolumeGuidPath(@"\\?\Volume{0b2c4e6f-1a3b-4c5d-8e9f-0a1b2c3d4e5f}\"));
        Assert.False(VolumeImage.IsVolumeGuidPath(@"\\?\Volume{0b2c4e6f-1a3b-4c5d-8e9f-0a1b2c3d4e5f}"));
        Assert.False(VolumeImage.IsVolumeGuidPath(@"\\?\Volume0b2c4e6f-1a3b-4c5d-8e9f-0a1b2c3d4e5f00\"));
        Assert.False(VolumeImage.IsVolumeGuidPath(@"\\?\Volume{00000000-0000-0000-0000-000000000000}\"));
        Assert.False(VolumeImage.IsVolumeGuidPath(null));
        // The profile id of D:\DOCS2 is "+truDfFO9AWjjKhz6aMjwEsRBo9vWsx/pcHN0Y+QNxA=".
        Assert.Equal("CopyTrail-Incrementiel--truDfFO9AWjjKhz6aMjwEsRBo9vWsx_pcHN0Y-QNxA", VolumeImage.IncrementalName(new[] { @"d:\Docs2" }));
        // Inside the script's single-quoted literal, both the typographic and the straight
        // apostrophe are doubled.
        Assert.StartsWith("$p='E:\\l\u2019\u2019été''s.vhdx';", VolumeImage.MountScript("E:\\l\u2019été's.vhdx"));
    }
}
