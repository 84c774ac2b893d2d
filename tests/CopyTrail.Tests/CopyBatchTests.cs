/*
 * Tests CopyBatch's rules for listing and ordering destinations and for keeping their states. Runs
 * CopyBatch.Run with stubbed lookups, to check the shared-physical-disk rule and that the loop
 * goes on after a failure. Also checks how the folder to update is chosen, the reminder's five-day
 * timing and the button glyph choice. Each test builds its own Settings or temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class CopyBatchTests
{
    static CopyDestination Destination(string disk, string volume, int position = 0)
    {
        // Builds a bare destination; Folder is left unset.
        return new CopyDestination { Disk = disk, Volume = volume, Position = position };
    }

    [Fact]
    public void ConfiguredOrdersBySlotAndDropsWhatCannotServe()
    {
        // The list mixes usable entries with a null, the C:\ drive, an odd volume id, a repeat of
        // E's volume in lower case, and slot 7.
        var settings = new Settings
        {
            Destinations =
            {
                Destination(@"E:\", "0000000A", 2), Destination(@"F:\", "0000000B", 2), Destination(@"G:\", "0000000C", 7),
                Destination(@"C:\", "0000000D", 1), Destination(@"H:\", "12345", 1), Destination(@"I:\", "0000000a", 4), null
            }
        };
        List<CopyDestination> configured = CopyBatch.Configured(settings);
        // Only F, E and G remain, in that order, and their positions are renumbered 1 to 3.
        Assert.Equal(new[] { @"F:\", @"E:\", @"G:\" }, configured.Select(item => item.Disk));
        Assert.Equal(new[] { 1, 2, 3 }, configured.Select(item => item.Position));
        // The renumbering shows on the entries inside settings.Destinations, not only in the
        // returned list.
        Assert.Equal(new[] { 1, 2, 3 }, new[] { settings.Destinations[1], settings.Destinations[0], settings.Destinations[2] }.Select(item => item.Position));

        // Settings may also name a single destination through the Disk, Volume and
        // DestinationFolder fields.
        var legacy = new Settings { Disk = @"E:\", Volume = "0000000A", DestinationFolder = "Sauvegardes" };
        CopyDestination only = CopyBatch.Configured(legacy).Single();
        Assert.Equal(new[] { @"E:\", "0000000A", "Sauvegardes" }, new[] { only.Disk, only.Volume, only.Folder });
        // A lower-case system drive letter is refused as well.
        legacy.Disk = @"c:\";
        Assert.Empty(CopyBatch.Configured(legacy));
    }

    [Fact]
    public void StatesFollowTheNewestOutcomeAndKeepOwedWork()
    {
        var settings = new Settings { Pending = true, Destinations = { Destination(@"E:\", "0000000A") } };
        // The first load copies the settings-wide Pending flag onto the destination.
        CopyBatch.LoadCopyStates(settings);
        CopyDestination target = settings.Destinations[0];
        Assert.True(target.Pending);
        target.Pending = false;
        settings.Pending = true;
        // A second load leaves the destination's own false value alone.
        CopyBatch.LoadCopyStates(settings);
        Assert.False(target.Pending);

        target.IncrementalImagePending = true;
        target.PendingImageSources = new[] { @"D:\Docs" };
        CopyBatch.MarkPending(settings.Destinations, 100, image: true);
        Assert.True(target.Pending && target.ImagePending && target.IncrementalImagePending);
        // The volume id is in lower case; the later calls show it still matches 0000000A.
        var outcome = new DestinationResult { Volume = "0000000a", RelativeFolder = null, StateUtcTicks = 200 };
        Assert.False(CopyBatch.ApplyState(settings.Destinations, outcome));

        outcome.IsVolumeImage = true;
        outcome.Error = "Image avec des erreurs.";
        // An image outcome that carries an error counts as applied but keeps every owed mark.
        Assert.True(CopyBatch.ApplyState(settings.Destinations, outcome));
        Assert.True(target.Pending && target.ImagePending && target.IncrementalImagePending);

        outcome.Error = null;
        outcome.StateUtcTicks = 150;
        // Ticks of 150 are older than the 200 already applied, so this outcome is ignored.
        Assert.False(CopyBatch.ApplyState(settings.Destinations, outcome));
        outcome.StateUtcTicks = 300;
        Assert.True(CopyBatch.ApplyState(settings.Destinations, outcome));
        // A newer, error-free image outcome clears all three marks and the stored sources.
        Assert.False(target.Pending || target.ImagePending || target.IncrementalImagePending);
        Assert.Null(target.PendingImageSources);

        CopyBatch.MarkPending(settings.Destinations, 400);
        // A failed plain copy keeps Pending; a plain MarkPending never sets ImagePending.
        Assert.True(CopyBatch.ApplyState(settings.Destinations, new DestinationResult { Volume = "0000000A", StateUtcTicks = 500, Error = "Disque de destination indisponible." }));
        Assert.True(target.Pending);
        Assert.False(target.ImagePending);
    }

    [Fact]
    public void RunRefusesASharedPhysicalDiskAndGoesOnAfterAFailure()
    {
        CopyDestination[] targets = { Destination(@"E:\", "0000000A"), Destination(@"F:\", "0000000B"), Destination(@"G:\", "0000000C") };
        // Physical disk numbers per volume: B shares disk 2 with A, and C has its own disk.
        var disks = new Dictionary<string, uint[]> { { "0000000A", new uint[] { 1, 2 } }, { "0000000B", new uint[] { 2 } }, { "0000000C", new uint[] { 3 } } };
        var made = new List<string>();
        var seen = new List<DestinationResult>();
        CopyBatch.Result result = CopyBatch.Run(targets, new[] { @"D:\Docs" }, false, new SnapshotRecord[0],
            (disk, volume) => Path.GetTempPath(),
            (destination, disk, index, count) => { made.Add(destination.Volume); return new Backup(); },
            (disk, volume, folder, sources) => disk,
            (destination, disk) => disks[destination.Volume],
            (run, outcome) => seen.Add(outcome));

        // B is refused before any Backup is made for it, and C is still attempted after that.
        Assert.Equal(new[] { "0000000A", "0000000C" }, made);
        Assert.Equal(result.Report.Destinations, seen);
        Assert.Equal("Ce volume partage un disque physique avec une destination précédente.", seen[1].Error);
        // Every destination still reports an error and a time stamp, and the report holds three
        // error notes.
        Assert.All(seen, outcome => Assert.True(outcome.Error != null && outcome.StateUtcTicks > 0));
        Assert.Equal(3, result.Report.Notes.Count(note => note.Error));
        Assert.Empty(result.Completed);
    }

    [Fact]
    public void UpdateFolderIsTheNewestBackupWhateverItsPrefix()
    {
        // A unique temporary root stands for the disk, so runs cannot see each other's folders.
        string disk = Path.Combine(Path.GetTempPath(), "copytrail-" + Guid.NewGuid().ToString("N"));
        var records = new List<SnapshotRecord>();
        // The two backup names differ in both prefix and time stamp.
        foreach (string name in new[] { "Sillage 2025-01-01_00-00-00-000", "CopyTrail 2026-01-01_00-00-00-000" })
        {
            Directory.CreateDirectory(Path.Combine(disk, name));
            records.Add(new SnapshotRecord { Path = Path.Combine(disk, name), Volume = "0000000A", Sources = new[] { @"D:\Docs" } });
        }
        string update = CopyTrailApp.Backup.FindUpdateFolder(disk, "0000000A", new[] { @"D:\Docs" }, records);
        // The folder is deleted before the assertion, so a failure leaves nothing behind.
        Directory.Delete(disk, true);
        // The newer folder wins even though its prefix differs.
        Assert.Equal("CopyTrail 2026-01-01_00-00-00-000", Path.GetFileName(update));
    }

    [Fact]
    public void ReminderIsDueFiveDaysAfterItIsSet()
    {
        var settings = new Settings();
        DateTime now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Without Initialize, the reminder is never due.
        Assert.False(BackupReminder.IsDue(settings, now.AddYears(100)));
        BackupReminder.Initialize(settings, now);
        // One tick before five days it is not due; at exactly five days it is.
        Assert.False(BackupReminder.IsDue(settings, now.AddDays(5).AddTicks(-1)));
        Assert.True(BackupReminder.IsDue(settings, now.AddDays(5)));
        BackupReminder.Initialize(settings, now.AddDays(9));
        // Advance at day 9 sets the next due time to day 14, so day 13 is still early.
        BackupReminder.Advance(settings, now.AddDays(9));
        Assert.False(BackupReminder.IsDue(settings, now.AddDays(13)));
        Assert.True(BackupReminder.IsDue(settings, now.AddDays(14)));
    }

    [Fact]
    public void GlyphForTakesTheFirstMatch()
    {
        Assert.Equal("folder", SillageButton.GlyphFor("Ajouter un dossier"));
        Assert.Equal("plus", SillageButton.GlyphFor("Ajouter une destination"));
        Assert.Equal("trash", SillageButton.GlyphFor("Retirer la source"));
        Assert.Equal("play", SillageButton.GlyphFor("Lancer la sauvegarde"));
        // Pause gets the check glyph, which shows that GlyphFor returns the first matching rule.
        Assert.Equal("check", SillageButton.GlyphFor("Pause"));
    }
}
