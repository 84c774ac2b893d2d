using System;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// "--image payload" runs a volume image job in this helper process and returns its exit code;
    /// any other start opens the main window.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--image") return VolumeImage.Execute(args[1]);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
        return 0;
    }
}
