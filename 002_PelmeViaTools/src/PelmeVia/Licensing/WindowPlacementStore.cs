using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelmeVia.Licensing
{
    /// <summary>
    /// Keeps a window's bounds and state per key in LocalApplicationData\PelmeVia, beside
    /// language.txt: restored when attached, saved whenever the window closes or hides.
    /// </summary>
    public static class WindowPlacementStore
    {
        public static void Attach(Form form, string key)
        {
            if (form == null || string.IsNullOrWhiteSpace(key)) return;
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "window." + key + ".txt");
            Restore(form, path);
            form.FormClosing += delegate { Save(form, path); };
        }

        private static void Restore(Form form, string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                // "x,y,width,height,state" in invariant digits.
                string[] parts = File.ReadAllText(path).Trim().Split(',');
                if (parts.Length != 5) return;
                int[] numbers = parts.Take(4).Select(part => int.Parse(part, CultureInfo.InvariantCulture)).ToArray();
                Rectangle bounds = new Rectangle(numbers[0], numbers[1], numbers[2], numbers[3]);
                // Bounds left on a screen that is gone would open the window out of sight, so
                // they keep the window's own start position instead.
                if (!Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds))) return;
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = bounds;
                if (parts[4] == "Maximized") form.WindowState = FormWindowState.Maximized;
            }
            catch { }
        }

        private static void Save(Form form, string path)
        {
            try
            {
                // A maximized or minimized window is saved with its normal bounds; only
                // Maximized is restored as a state.
                Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
                string state = form.WindowState == FormWindowState.Maximized ? "Maximized" : "Normal";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, string.Join(",", bounds.X, bounds.Y, bounds.Width, bounds.Height, state));
            }
            catch { }
        }
    }
}
