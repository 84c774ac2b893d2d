/*
 * Opens real MainForm windows on settings files in fresh temporary folders, then checks what the
 * windows show and what they save. SettingsFile and ReadSettings use the same XML form as the
 * window; VolumeImageTests reuses both, along with WaitFor.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Xunit;

// The tests open windows, which Mono's Windows Forms takes one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    internal static string SettingsFile(Settings settings)
    {
        // A new folder per call keeps tests from sharing a settings file.
        string path = Path.Combine(Path.GetTempPath(), "copytrail-" + Guid.NewGuid().ToString("N"), "settings.xml");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (FileStream stream = File.Create(path)) new XmlSerializer(typeof(Settings)).Serialize(stream, settings);
        return path;
    }

    internal static Settings ReadSettings(string path)
    {
        using (FileStream stream = File.OpenRead(path)) return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
    }

    /// <summary>Lets the window handle its messages until the condition holds.</summary>
    internal static void WaitFor(Func<bool> condition)
    {
        // Polls every 10 ms for up to 30 seconds.
        for (DateTime end = DateTime.UtcNow.AddSeconds(30); !condition(); Thread.Sleep(10))
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            // DoEvents runs the messages that the run thread posts with BeginInvoke, which only
            // run on this thread.
            Application.DoEvents();
        }
    }

    [Fact]
    public void MainWindowShowsTheSavedSettingsAndDefaultsWithoutThem()
    {
        string path = SettingsFile(new Settings { ShowPercent = false, Sources = { @"D:\Docs" } });
        using (var form = new MainForm(path))
        {
            form.Show();
            Assert.False(form.banner.ShowPercent);
            Assert.Equal(new object[] { @"D:\Docs" }, form.sources.Items.Cast<object>());
        }
        // Deleting the file makes the second window start from defaults.
        File.Delete(path);
        using (var form = new MainForm(path))
        {
            form.Show();
            // ShowPercent is true when no settings file exists.
            Assert.True(form.banner.ShowPercent);
            Assert.Empty(form.sources.Items);
            // The constructor's Save has written the file again.
            Assert.True(File.Exists(path));
        }
    }

    [Fact]
    public void RunReportsAnUnavailableDiskAndKeepsItPending()
    {
        // The run is expected to find no volume with this id.
        string path = SettingsFile(new Settings
        {
            Sources = { @"D:\Docs" },
            Destinations = { new CopyDestination { Disk = @"E:\", Volume = "1234ABCD", Folder = "Sauvegardes" } }
        });
        using (var form = new MainForm(path))
        {
            form.Show();
            form.runButton.PerformClick();
            // The click disables the button at once, before the worker thread reports anything.
            Assert.False(form.runButton.Enabled);
            WaitFor(() => form.runButton.Enabled);
            Assert.Contains(form.report.Items.Cast<string>(), line => line.Contains("Disque de destination indisponible."));
        }
        CopyDestination saved = ReadSettings(path).Destinations.Single();
        // Read after the window is disposed: the failed plain copy stays owed, and no image is
        // marked.
        Assert.True(saved.Pending);
        Assert.False(saved.ImagePending);
    }
}
