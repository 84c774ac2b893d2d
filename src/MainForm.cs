/*
 * Runs the backup window. The constructor reads the settings from an XML file and shows them in
 * two lists and a row of check boxes, and every edit is saved back at once. A plain run copies
 * files on a background thread through CopyBatch.Run, and every callback that touches the window
 * or the settings is sent back to the window's thread. An image run writes a job folder, starts an
 * elevated copy of the program on it, and polls that folder with a timer. Both kinds of run end in
 * EndRun, which saves, clears the running flag and fills the report.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

/// <summary>
/// The main window: the banner over the sources, the destinations, the options, the run and its
/// report. The settings are read at start and saved after each change.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// The one settings object every handler changes; each change is followed by Save, so the file
    /// on disk keeps up with it.
    /// </summary>
    internal readonly Settings settings;
    internal readonly Motion banner;
    internal readonly ListBox sources = List(), destinations = List(), report = List();
    internal readonly SillageButton runButton, pauseButton, stopButton;
    readonly string settingsPath;
    readonly Icon icon = Icon.ExtractAssociatedIcon(typeof(Program).Assembly.Location);
    /// <summary>
    /// The window icon saved as bytes once, then given to every Backup as its FolderIcon.
    /// </summary>
    readonly byte[] folderIcon;
    /// <summary>
    /// Checks once a minute whether the backup reminder is due.
    /// </summary>
    readonly System.Windows.Forms.Timer reminder = new System.Windows.Forms.Timer { Interval = 60000 };
    /// <summary>
    /// Polls the image job's folder four times a second while an image run is active.
    /// </summary>
    readonly System.Windows.Forms.Timer imageTimer = new System.Windows.Forms.Timer { Interval = 250 };
    /// <summary>
    /// True from SetRunning(true) until EndRun; while it is set, the reminder shows nothing.
    /// </summary>
    bool running;
    /// <summary>
    /// Set by StartImage and read by the pause, stop and timer handlers; these fields only mean
    /// something during an image run.
    /// </summary>
    string imageFolder;
    CopyDestination[] imageTargets;
    Process imageHelper;
    /// <summary>
    /// Number of destinations whose outcome file has already been applied; StartImage resets it to
    /// 0 and ApplyImageStates moves it forward.
    /// </summary>
    int imageApplied;

    /// <summary>
    /// By default the settings live in CopyTrail\settings.xml under the user's roaming application
    /// data folder.
    /// </summary>
    public MainForm() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CopyTrail", "settings.xml")) { }

    internal MainForm(string settingsPath)
    {
        this.settingsPath = settingsPath;
        settings = ReadSettings(settingsPath);
        // Copy states and the reminder's start are applied before the first Save, so the file
        // written here already holds them. Saving even default settings means the file exists
        // after the first start.
        CopyBatch.LoadCopyStates(settings);
        BackupReminder.Initialize(settings, DateTime.UtcNow);
        Save();
        // The icon is saved to a memory stream only to get its bytes for folderIcon.
        using (var stream = new MemoryStream()) { icon.Save(stream); folderIcon = stream.ToArray(); }

        Text = "CopyTrail";
        Icon = icon;
        BackColor = Color.FromArgb(30, 17, 40);
        ForeColor = Color.FromArgb(251, 224, 251);
        ClientSize = new Size(900, 680);
        RoundedUi.Window(this);

        runButton = Button("Lancer la sauvegarde", StartBackup, true);
        pauseButton = Button("Pause", PauseImage);
        // The helper process watches its job folder, and an empty file named stop there asks it to
        // stop. The button is shown only during an image run, when imageFolder is set.
        stopButton = Button("Arrêter", delegate { File.Create(Path.Combine(imageFolder, "stop")).Dispose(); });
        pauseButton.Visible = stopButton.Visible = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.Controls.Add(new Label { Text = "Sources", AutoSize = true }, 0, 0);
        layout.Controls.Add(new Label { Text = "Destinations", AutoSize = true }, 1, 0);
        layout.Controls.Add(sources, 0, 1);
        layout.Controls.Add(destinations, 1, 1);
        layout.Controls.Add(Row(Button("Ajouter un dossier", AddSource), Button("Retirer la source", RemoveSource)), 0, 2);
        layout.Controls.Add(Row(Button("Ajouter une destination", AddDestination), Button("Retirer la destination", RemoveDestination)), 1, 2);
        Control options = Row(
            Option("Mettre à jour la dernière sauvegarde", settings.Incremental, value => settings.Incremental = value),
            Option("Utiliser le cache d’écriture", settings.UseWriteCache, value => settings.UseWriteCache = value),
            Option("Afficher le pourcentage", settings.ShowPercent, value => settings.ShowPercent = banner.ShowPercent = value),
            Option("Créer une image VHDX", settings.UseVolumeImage, value => settings.UseVolumeImage = value),
            Option("Mettre à jour l’image VHDX existante", settings.IncrementalVolumeImage, value => settings.IncrementalVolumeImage = value),
            Option("Reprendre l’image inachevée au démarrage", settings.AutoResumeVolumeImage, value => settings.AutoResumeVolumeImage = value));
        layout.Controls.Add(options, 0, 3);
        layout.SetColumnSpan(options, 2);
        Control actions = Row(runButton, pauseButton, stopButton);
        layout.Controls.Add(actions, 0, 4);
        layout.SetColumnSpan(actions, 2);
        layout.Controls.Add(report, 0, 5);
        layout.SetColumnSpan(report, 2);
        // Row 1 (the two lists) takes 40% and row 5 (the report) takes 60% of the height left
        // after the auto-sized rows.
        for (int row = 0; row < 6; row++)
            layout.RowStyles.Add(row == 1 ? new RowStyle(SizeType.Percent, 40) : row == 5 ? new RowStyle(SizeType.Percent, 60) : new RowStyle());

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = Color.FromArgb(48, 28, 62) };
        RoundedUi.Surface(body, 8);
        body.Controls.Add(layout);
        banner = new Motion { Dock = DockStyle.Top, Height = 150, ShowPercent = settings.ShowPercent, Emblem = icon.ToBitmap() };
        banner.AddAboutLink(() => MessageBox.Show(this, "CopyTrail\nVersion " + typeof(Program).Assembly.GetName().Version, "À propos"));
        Controls.Add(body);
        // The banner is added after the body, so it is docked first: it takes the top strip and
        // the body fills what remains.
        Controls.Add(banner);
        ShowLists();

        reminder.Tick += delegate
        {
            // Ticks do nothing during a run or before the reminder is due.
            if (running || !BackupReminder.IsDue(settings, DateTime.UtcNow)) return;
            // The timer is stopped while the box is open, because the box's own message loop would
            // keep delivering ticks and could stack more boxes.
            reminder.Stop();
            MessageBox.Show(this, "Votre dernière sauvegarde date de plusieurs jours. Pensez à en lancer une.", "CopyTrail");
            // Advance moves the next due time forward (the tests show five days), and Save keeps
            // that time across restarts.
            BackupReminder.Advance(settings, DateTime.UtcNow);
            Save();
            reminder.Start();
        };
        reminder.Start();
        imageTimer.Tick += delegate { FollowImage(); };
        // The resume waits for Shown, so any elevation prompt or warning it raises belongs to a
        // visible window.
        Shown += delegate { if (settings.AutoResumeVolumeImage) ResumeImage(); };
    }

    static ListBox List()
    {
        return new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HorizontalScrollbar = true,
            BackColor = Color.FromArgb(38, 22, 50), ForeColor = Color.FromArgb(251, 224, 251) };
    }

    static SillageButton Button(string label, EventHandler click, bool primary = false)
    {
        // GlyphFor picks the icon from the label text; the tests show that the first matching rule
        // wins.
        var button = new SillageButton(label, SillageButton.GlyphFor(label), primary);
        button.Click += click;
        return button;
    }

    static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        row.Controls.AddRange(controls);
        return row;
    }

    CheckBox Option(string text, bool value, Action<bool> set)
    {
        var box = new CheckBox { Text = text, Checked = value, AutoSize = true };
        // Each toggle writes through its setter and saves immediately; the percent option also
        // updates the banner.
        box.CheckedChanged += delegate { set(box.Checked); Save(); };
        return box;
    }

    /// <summary>A missing or unreadable file gives the default settings.</summary>
    static Settings ReadSettings(string path)
    {
        try
        {
            // InvalidOperationException is what XmlSerializer throws on malformed XML. A missing
            // file raises an IOException subtype.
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
        // The folder is created first. File.Create truncates an existing file, so a shorter
        // document leaves no old bytes behind.
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
        using (FileStream stream = File.Create(settingsPath))
            new XmlSerializer(typeof(Settings)).Serialize(stream, settings);
    }

    void ShowLists()
    {
        sources.Items.Clear();
        sources.Items.AddRange(settings.Sources.ToArray());
        destinations.Items.Clear();
        // The list shows Configured's view, so entries it drops (system drive, repeated volume,
        // unusable id) never appear here.
        destinations.Items.AddRange(CopyBatch.Configured(settings).ToArray());
    }

    void Warn(string message)
    {
        MessageBox.Show(this, message, "CopyTrail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    string ChooseFolder()
    {
        using (var dialog = new FolderBrowserDialog())
            return dialog.ShowDialog(this) == DialogResult.OK && dialog.SelectedPath != "" ? dialog.SelectedPath : null;
    }

    void AddSource(object sender, EventArgs e)
    {
        string folder = ChooseFolder();
        if (folder == null) return;
        // ValidateSource may rewrite the path. Its IO and access errors become a warning, and the
        // settings stay unchanged.
        try { folder = LocalStorage.ValidateSource(folder); }
        catch (IOException fault) { Warn(fault.Message); return; }
        catch (UnauthorizedAccessException fault) { Warn(fault.Message); return; }
        // Repeated folders are compared ignoring case; Save still runs either way.
        if (!settings.Sources.Contains(folder, StringComparer.OrdinalIgnoreCase)) settings.Sources.Add(folder);
        Save();
        ShowLists();
    }

    void RemoveSource(object sender, EventArgs e)
    {
        if (sources.SelectedItem == null) return;
        settings.Sources.Remove((string)sources.SelectedItem);
        Save();
        ShowLists();
    }

    /// <summary>
    /// The chosen folder's root is the disk, identified by its volume id; the system drive and a
    /// disk already listed are refused, as Configured would drop them.
    /// </summary>
    void AddDestination(object sender, EventArgs e)
    {
        var configured = CopyBatch.Configured(settings);
        // The limit is checked before the dialog opens, so a full list never prompts for a folder.
        if (configured.Count >= CopyBatch.DestinationCount) { Warn("CopyTrail copie vers " + CopyBatch.DestinationCount + " destinations au plus."); return; }
        string folder = ChooseFolder();
        if (folder == null) return;
        try
        {
            // For example, E:\Backups\Docs gives the disk E:\, and Substring leaves Folder as
            // Backups\Docs, relative to that root.
            string disk = Path.GetPathRoot(folder);
            if (LocalStorage.IsSystemLetter(disk)) throw new IOException("Choisissez un disque autre que celui de Windows.");
            var destination = new CopyDestination { Disk = disk, Volume = LocalStorage.VolumeId(disk), Folder = folder.Substring(disk.Length) };
            // Volume ids are compared ignoring case, as ApplyState also matches them.
            if (configured.Any(item => string.Equals(item.Volume, destination.Volume, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Ce disque est déjà une destination.");
            // Any exception from LocalStorage.Destination ends in the same warning, and nothing is
            // added.
            LocalStorage.Destination(destination.Disk, destination.Folder);
            destination.Label = new DriveInfo(disk).VolumeLabel;
            // The lowest free slot is used: with positions 1 and 3 taken and three slots, the new
            // destination gets 2.
            destination.Position = Enumerable.Range(1, CopyBatch.DestinationCount).First(slot => configured.All(item => item.Position != slot));
            settings.Destinations.Add(destination);
        }
        catch (IOException fault) { Warn(fault.Message); return; }
        catch (UnauthorizedAccessException fault) { Warn(fault.Message); return; }
        Save();
        ShowLists();
    }

    void RemoveDestination(object sender, EventArgs e)
    {
        if (destinations.SelectedItem == null) return;
        settings.Destinations.Remove((CopyDestination)destinations.SelectedItem);
        Save();
        ShowLists();
    }

    void SetRunning(bool value)
    {
        running = value;
        runButton.Enabled = !value;
        banner.Running = value;
        // The banner restarts from zero at each run; EndRun sets it to 100.
        if (value) banner.Target = 0;
    }

    void StartBackup(object sender, EventArgs e)
    {
        CopyDestination[] targets = CopyBatch.Configured(settings).ToArray();
        if (settings.Sources.Count == 0) { Warn("Ajoutez au moins un dossier source."); return; }
        if (targets.Length == 0) { Warn("Ajoutez au moins une destination."); return; }
        // Sources and completed snapshots are copied to arrays, so the worker never sees edits
        // made in the window during the run.
        string[] chosen = settings.Sources.ToArray();
        if (settings.UseVolumeImage)
        {
            StartImage(new VolumeImageJob { Sources = chosen, Targets = targets, Incremental = settings.IncrementalVolumeImage });
            return;
        }
        bool incremental = settings.Incremental;
        SnapshotRecord[] completed = settings.Completed.ToArray();
        // Destinations are marked pending and saved before the thread starts, so a run that never
        // finishes leaves them owed.
        CopyBatch.MarkPending(targets, DateTime.UtcNow.Ticks);
        Save();
        SetRunning(true);
        // A background thread does not keep the process alive after the window closes.
        new Thread(() =>
        {
            CopyBatch.Result result = CopyBatch.Run(targets, chosen, incremental, completed,
                LocalStorage.FindDestinationVolume, MakeBackup,
                onDestination: (run, outcome) => Invoke((Action)(() => { CopyBatch.ApplyState(settings.Destinations, outcome); Save(); })));
            // BeginInvoke lets the thread end without waiting for the report to be drawn.
            BeginInvoke((Action)(() => FinishBackup(result)));
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Called on the run's thread: each callback that touches the window or the settings goes
    /// through the window's thread.
    /// </summary>
    Backup MakeBackup(CopyDestination destination, string disk, int index, int count)
    {
        return new Backup
        {
            Progress = (label, percent) => BeginInvoke((Action)(() =>
            {
                // Overall progress spreads each destination over 100 points: the second of three
                // destinations (index 1) at 50% gives (100 + 50) / 3 = 50.
                banner.Target = (index * 100 + percent) / count;
                banner.Subtitle = label;
            })),
            Space = (folder, bytes) =>
            {
                string root = Path.GetPathRoot(folder);
                // Free space is checked again after each Retry. The loop ends when the space is
                // enough, or returns false when the user picks Cancel.
                while (Backup.FreeSpace(root) < bytes)
                    if ((DialogResult)Invoke((Func<DialogResult>)(() => MessageBox.Show(this,
                            "Libérez de l’espace sur " + root + " pour poursuivre la sauvegarde.", "Espace insuffisant",
                            MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning))) == DialogResult.Cancel)
                        return false;
                return true;
            },
            Snapshot = folder => Invoke((Action)(() => { settings.Snapshots.Add(folder); Save(); })),
            UseWriteCache = settings.UseWriteCache,
            FolderIcon = folderIcon
        };
    }

    void FinishBackup(CopyBatch.Result result)
    {
        // Completed snapshots are added before EndRun's Save, so they are stored together with the
        // rest.
        settings.Completed.AddRange(result.Completed);
        EndRun(result.Report);
    }

    /// <summary>A run without error puts the reminder off; the banner ends full.</summary>
    void EndRun(Report result)
    {
        // Only a run whose notes hold no error pushes the reminder back.
        if (!result.Notes.Any(note => note.Error)) BackupReminder.Advance(settings, DateTime.UtcNow);
        Save();
        SetRunning(false);
        banner.Target = 100;
        ShowReport(result);
    }

    /// <summary>
    /// The job runs in the program's own executable, started elevated with the job folder's path as
    /// its payload; a timer follows it through the folder's files.
    /// </summary>
    void StartImage(VolumeImageJob job)
    {
        // With image: true the destinations are also marked as owing an image, as the tests show.
        CopyBatch.MarkPending(job.Targets, DateTime.UtcNow.Ticks, image: true);
        if (job.Incremental)
            foreach (CopyDestination target in job.Targets)
            {
                // Each target keeps the sources, so ResumeImage can repeat the incremental update
                // after a restart.
                target.IncrementalImagePending = true;
                target.PendingImageSources = job.Sources;
            }
        // The state is saved before the helper starts, so it survives even if the helper never
        // reports back.
        Save();
        string folder = VolumeImage.WriteJob(job);
        try
        {
            // The folder path is passed as Base64 of its UTF-8 bytes, which keeps spaces and
            // quotes out of command-line parsing. Shell execute with the runas verb asks for
            // elevation.
            imageHelper = Process.Start(new ProcessStartInfo(typeof(Program).Assembly.Location,
                "--image " + Convert.ToBase64String(Encoding.UTF8.GetBytes(folder))) { UseShellExecute = true, Verb = "runas" });
        }
        catch (Win32Exception fault)
        {
            // Refusing the elevation prompt, or a failed start, raises Win32Exception. The job
            // folder is then removed, and the pending marks saved above remain.
            VolumeImage.RemoveJob(folder);
            Warn("La création d’image n’a pas démarré : " + fault.Message);
            return;
        }
        imageFolder = folder;
        imageTargets = job.Targets;
        imageApplied = 0;
        SetRunning(true);
        pauseButton.Text = "Pause";
        pauseButton.Visible = stopButton.Visible = true;
        imageTimer.Start();
    }

    /// <summary>
    /// Destinations whose incremental image is owed and still on their disk resume as one job that
    /// only updates existing images.
    /// </summary>
    void ResumeImage()
    {
        // A destination is owed only if its pending sources are known, its volume is found on a
        // mounted root, and an incremental image for those sources already exists there.
        CopyDestination[] owed = CopyBatch.Configured(settings).Where(target => target.IncrementalImagePending &&
            target.PendingImageSources != null && LocalStorage.FindDestinationVolume(target.Disk, target.Volume) is string disk &&
            VolumeImage.HasIncrementalImage(disk, target.Folder, target.PendingImageSources)).ToArray();
        if (owed.Length > 0)
            StartImage(new VolumeImageJob { Sources = owed[0].PendingImageSources, Targets = owed, Incremental = true, ExistingOnly = true });
    }

    void PauseImage(object sender, EventArgs e)
    {
        string pause = Path.Combine(imageFolder, "pause");
        // An existing pause file is deleted to resume; otherwise an empty one is created to pause.
        // The label is then read back from the file's presence.
        if (File.Exists(pause)) File.Delete(pause);
        else File.Create(pause).Dispose();
        pauseButton.Text = File.Exists(pause) ? "Reprendre" : "Pause";
    }

    void FollowImage()
    {
        // HasExited is read before the progress, so any progress written just before the exit is
        // still shown on this tick before the run is finished.
        bool ended = imageHelper.HasExited;
        if (VolumeImage.ReadProgress(imageFolder, out int index, out int percent, out bool paused, out string phase))
        {
            // A negative percent means the phase has no percentage, so the bar keeps its place and
            // the number is hidden. For example, index 2 at 40% over three targets gives (200 +
            // 40) / 3 = 80.
            if (percent >= 0) banner.Target = (index * 100 + percent) / imageTargets.Length;
            banner.ShowPercent = settings.ShowPercent && percent >= 0;
            banner.Subtitle = paused ? phase + " · en pause" : phase;
            // Outcomes of the destinations before the current index are applied while the job is
            // still running.
            ApplyImageStates(index);
        }
        if (!ended) return;
        imageTimer.Stop();
        imageHelper.Dispose();
        // Once the helper has exited, every destination's outcome file is applied, including the
        // last ones.
        ApplyImageStates(imageTargets.Length);
        Report result = VolumeImage.ReadResult(imageFolder, imageTargets.Length);
        // The job folder is removed only after its result has been read.
        VolumeImage.RemoveJob(imageFolder);
        pauseButton.Visible = stopButton.Visible = false;
        banner.ShowPercent = settings.ShowPercent;
        EndRun(result);
    }

    /// <summary>Gives the state of each destination before the given index to the settings.</summary>
    void ApplyImageStates(int upTo)
    {
        // Because imageApplied persists across ticks, each destination's file is applied once.
        for (; imageApplied < upTo; imageApplied++)
        {
            DestinationResult outcome = VolumeImage.ReadDestination(imageFolder, imageApplied);
            // Settings are saved only when ApplyState reports a change.
            if (outcome != null && CopyBatch.ApplyState(settings.Destinations, outcome)) Save();
        }
    }

    void ShowReport(Report shown)
    {
        report.Items.Clear();
        // The first line sums up the counts; one line per note follows, with errors marked and the
        // path added when there is one.
        report.Items.Add("Copiés : " + shown.Copied + " · inchangés : " + shown.Unchanged + " · ignorés : " + shown.Skipped +
            " · lus dans un cliché : " + shown.CopiedFromSnapshot);
        foreach (ReportLine note in shown.Notes)
            report.Items.Add((note.Error ? "Erreur · " : "") + note.Reason + (string.IsNullOrEmpty(note.Path) ? "" : " · " + note.Path));
    }
}
