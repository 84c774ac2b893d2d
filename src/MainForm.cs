using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

/// <summary>
/// The main window: the banner over the settings, which are read at start and saved after each
/// change.
/// </summary>
internal sealed class MainForm : Form
{
    internal readonly Settings settings;
    internal readonly Motion banner;
    readonly string settingsPath;
    readonly Icon icon = Icon.ExtractAssociatedIcon(typeof(Program).Assembly.Location);

    public MainForm() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CopyTrail", "settings.xml")) { }

    internal MainForm(string settingsPath)
    {
        this.settingsPath = settingsPath;
        settings = ReadSettings(settingsPath);
        CopyBatch.LoadCopyStates(settings);
        BackupReminder.Initialize(settings, DateTime.UtcNow);
        Save();

        Text = "CopyTrail";
        Icon = icon;
        BackColor = Color.FromArgb(30, 17, 40);
        ForeColor = Color.FromArgb(251, 224, 251);
        ClientSize = new Size(900, 640);
        RoundedUi.Window(this);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = Color.FromArgb(48, 28, 62) };
        RoundedUi.Surface(body, 8);
        banner = new Motion { Dock = DockStyle.Top, Height = 150, ShowPercent = settings.ShowPercent, Emblem = icon.ToBitmap() };
        banner.AddAboutLink(() => MessageBox.Show(this, "CopyTrail\nVersion " + typeof(Program).Assembly.GetName().Version, "À propos"));
        Controls.Add(body);
        Controls.Add(banner);
    }

    /// <summary>A missing or unreadable file gives the default settings.</summary>
    static Settings ReadSettings(string path)
    {
        try
        {
            using (FileStream stream = File.OpenRead(path))
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (InvalidOperationException) { }
        return new Settings();
    }

    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
        using (FileStream stream = File.Create(settingsPath))
            new XmlSerializer(typeof(Settings)).Serialize(stream, settings);
    }
}
