using System;
using System.IO;
using System.Xml.Serialization;
using Xunit;

// The tests open windows, which Mono's Windows Forms takes one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    [Fact]
    public void MainWindowShowsTheSavedSettingsAndDefaultsWithoutThem()
    {
        string folder = Path.Combine(Path.GetTempPath(), "copytrail-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(folder, "settings.xml");
        Directory.CreateDirectory(folder);
        using (FileStream stream = File.Create(path))
            new XmlSerializer(typeof(Settings)).Serialize(stream, new Settings { ShowPercent = false, Sources = { @"D:\Docs" } });
        using (var form = new MainForm(path))
        {
            form.Show();
            Assert.False(form.banner.ShowPercent);
            Assert.Equal(new[] { @"D:\Docs" }, form.settings.Sources);
        }
        File.Delete(path);
        using (var form = new MainForm(path))
        {
            form.Show();
            Assert.True(form.banner.ShowPercent);
            Assert.Empty(form.settings.Sources);
            Assert.True(File.Exists(path));
        }
        Directory.Delete(folder, true);
    }
}
