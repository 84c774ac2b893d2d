/*
 * Gives forms and controls rounded corners. Window asks the desktop window manager for rounded
 * corners once the form's native handle exists. Surface clips a control to a rounded Region built
 * from SillageButton.Outline. That region is rebuilt whenever the handle is created or the size
 * changes, and each replaced region is disposed. Dpi scales the corner radius from 96-DPI units.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class RoundedUi
{
    // Mono's Windows Forms has no Control.DeviceDpi: there every control draws at the screen's DPI.
    private static readonly PropertyInfo DeviceDpi = typeof(Control).GetProperty("DeviceDpi");
    [DllImport("dwmapi.dll", PreserveSig = true)] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    internal static void Window(Form form)
    {
        form.HandleCreated += delegate {
            int preference = 2; // Prefer Windows 11 rounded corners; square fallback on 10.
            DwmSetWindowAttribute(form.Handle, 33, ref preference, sizeof(int));
        };
    }
    internal static void Surface(Control control, int radius)
    {
        Action resize = delegate {
            Rectangle bounds = control.ClientRectangle;
            // Scales the radius from 96 DPI and caps it at the shorter side. For example, radius 8
            // at 144 DPI gives 8*2*144/96 = 24, and on a 100x20 client area the diameter becomes
            // min(24, 20) = 20.
            float diameter = Math.Min(radius * 2 * Dpi(control) / 96f, Math.Min(bounds.Width, bounds.Height));
            Region next = null;
            // Below 2 pixels no region is built, so next stays null and the control is left
            // unclipped.
            if (diameter >= 2)
                using (GraphicsPath path = SillageButton.Outline(bounds, diameter)) next = new Region(path);
            // The new region is assigned before the old one is disposed, so the control never
            // holds a disposed region.
            Region old = control.Region; control.Region = next; if (old != null) old.Dispose();
        };
        control.HandleCreated += delegate { resize(); };
        control.SizeChanged += delegate { resize(); };
        control.Disposed += delegate { Region region = control.Region; if (region != null) region.Dispose(); };
        // Runs once now for controls that already have a size; the two events cover later changes.
        resize();
    }
    private static float Dpi(Control control)
    {
        // DeviceDpi is an int property, so the boxed value is unboxed as int before widening to
        // float.
        if (DeviceDpi != null) return (int)DeviceDpi.GetValue(control);
        using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero)) return screen.DpiX;
    }
}
