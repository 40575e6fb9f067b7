/*
 * Persists WinForms layout state between runs: splitter positions and the sort column and
 * direction of data grids. Attach methods hook control events that restore a saved value once the
 * control is ready and record later user changes. All values sit in one case-insensitive
 * dictionary, loaded lazily from a per-user text file under a shared lock. Each change rewrites
 * the whole file. Nothing is attached when the app domain name contains "test".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PelmeVia.Tools
{
    internal static class UiStateStore
    {
        /// <summary>
        /// Guards both the dictionary and the file write, so concurrent updates cannot interleave.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Stays null until first access; EnsureLoaded fills it.
        /// </summary>
        private static Dictionary<string, string> values;
        /// <summary>
        /// Set when reading the existing file threw; Save checks it before writing.
        /// </summary>
        private static bool loadFailed;

        public static void AttachSplitter(SplitContainer split, string key)
        {
            if (split == null || string.IsNullOrWhiteSpace(key) || IsTestProcess()) return;
            int savedDistance = GetInt("split." + key, -1);
            bool ready = false;
            EventHandler restore = null;
            // Runs on every SizeChanged until the layout is usable. Example: a vertical split 800
            // wide with both min sizes 25 and SplitterWidth 4 gives maximum 771, so a saved 300 is
            // applied.
            restore = delegate
            {
                int available = split.Orientation == Orientation.Vertical ? split.ClientSize.Width : split.ClientSize.Height;
                int minimum = split.Panel1MinSize;
                int maximum = available - split.Panel2MinSize - split.SplitterWidth;
                int requiredAvailable = split.Orientation == Orientation.Vertical ? 700 : 300;
                // Early layout passes report small sizes that would reject a valid saved distance,
                // so the handler stays attached and waits for a later resize.
                if (split.Parent == null || available < requiredAvailable || maximum < minimum) return;
                // Gates saving, so SplitterMoved events raised during initial layout cannot
                // overwrite the stored value before it is restored.
                ready = true;
                if (savedDistance >= minimum && savedDistance <= maximum)
                {
                    try { split.SplitterDistance = savedDistance; }
                    catch (ArgumentOutOfRangeException) { }
                }
                // Detached even when nothing usable was saved (-1 or out of range), so later
                // resizes never re-apply an old position.
                split.SizeChanged -= restore;
            };
            split.SizeChanged += restore;
            split.SplitterMoved += delegate { if (ready) SetValue("split." + key, split.SplitterDistance.ToString(CultureInfo.InvariantCulture)); };
            // Covers a control that already has its final size when attached.
            restore(split, EventArgs.Empty);
        }

        public static void AttachGrid(DataGridView grid, string key)
        {
            if (grid == null || string.IsNullOrWhiteSpace(key) || IsTestProcess()) return;
            var state = new GridState { Key = key };
            // RestoreGrid finds the key through Tag, so this replaces any Tag the grid had.
            grid.Tag = state;
            grid.DataBindingComplete += delegate(object sender, DataGridViewBindingCompleteEventArgs e)
            {
                if (grid.IsHandleCreated)
                {
                    // Deferred until binding finishes. The exception is ignored if the handle is
                    // gone.
                    try { grid.BeginInvoke((MethodInvoker)delegate { RestoreGrid(grid); }); }
                    catch (InvalidOperationException) { }
                }
            };
            grid.Sorted += delegate
            {
                // Skipped while RestoreGrid is sorting, so a restore is not written back. Both
                // keys go through one SetValues call, so the file is written once.
                if (state.Applying || grid.SortedColumn == null || grid.SortOrder == SortOrder.None) return;
                SetValues(new Dictionary<string, string>
                {
                    { "grid." + key + ".column", GridColumnKey(grid.SortedColumn) },
                    { "grid." + key + ".direction", grid.SortOrder == SortOrder.Descending ? "Descending" : "Ascending" }
                });
            };
        }

        /// <summary>
        /// Needs AttachGrid to have set Tag first. Does nothing if no sort was saved, or the column
        /// is missing, hidden, not sortable or already sorted that way.
        /// </summary>
        public static void RestoreGrid(DataGridView grid)
        {
            var state = grid == null ? null : grid.Tag as GridState;
            if (state == null || state.Applying || grid.DataSource == null || grid.Columns.Count == 0) return;
            string savedColumn = GetValue("grid." + state.Key + ".column");
            string savedDirection = GetValue("grid." + state.Key + ".direction");
            if (string.IsNullOrWhiteSpace(savedColumn)) return;
            DataGridViewColumn column = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(
                item => string.Equals(GridColumnKey(item), savedColumn, StringComparison.OrdinalIgnoreCase));
            if (column == null || !column.Visible || column.SortMode == DataGridViewColumnSortMode.NotSortable) return;
            // Any stored text other than "Descending" is treated as Ascending.
            ListSortDirection direction = string.Equals(savedDirection, "Descending", StringComparison.OrdinalIgnoreCase)
                ? ListSortDirection.Descending : ListSortDirection.Ascending;
            bool matchesCurrent = grid.SortedColumn == column
                && (direction == ListSortDirection.Descending && grid.SortOrder == SortOrder.Descending
                    || direction == ListSortDirection.Ascending && grid.SortOrder == SortOrder.Ascending);
            if (matchesCurrent) return;
            // Keeps the grid's Sorted handler from saving during this sort.
            state.Applying = true;
            try { grid.Sort(column, direction); }
            catch { }
            finally { state.Applying = false; }
        }

        private sealed class GridState
        {
            public string Key;
            public bool Applying;
        }

        /// <summary>
        /// Prefers the bound property name and falls back to Name for unbound columns, so saved
        /// keys match across rebinding.
        /// </summary>
        private static string GridColumnKey(DataGridViewColumn column)
        {
            return string.IsNullOrWhiteSpace(column.DataPropertyName) ? column.Name : column.DataPropertyName;
        }

        /// <summary>
        /// A missing or non-numeric value yields the default. AttachSplitter passes -1, which fails
        /// the minimum check and so leaves the distance unchanged.
        /// </summary>
        private static int GetInt(string key, int defaultValue)
        {
            int value;
            return int.TryParse(GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        private static string GetValue(string key)
        {
            string value; lock (Sync) { EnsureLoaded(); return values.TryGetValue(key, out value) ? value : null; }
        }

        private static void SetValue(string key, string value)
        {
            SetValues(new Dictionary<string, string> { { key, value } });
        }

        private static void SetValues(IDictionary<string, string> updates)
        {
            lock (Sync)
            {
                EnsureLoaded();
                // A null value is stored as an empty string.
                foreach (var update in updates) values[update.Key] = update.Value ?? string.Empty;
                Save();
            }
        }

        private static void EnsureLoaded()
        {
            if (values != null) return;
            // Assigned before reading, so a failed load is never retried. Save then leaves the file
            // alone, so the settings it holds are not replaced by this session's few.
            values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = StatePath();
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Each line is key, tab, then the Base64 of the UTF-8 value. Lines with no tab
                    // or an empty key are skipped.
                    int separator = line.IndexOf('\t');
                    if (separator <= 0) continue;
                    string key = line.Substring(0, separator);
                    string encoded = line.Substring(separator + 1);
                    // A line whose Base64 is invalid is dropped alone, without failing the whole
                    // load.
                    try { values[key] = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)); }
                    catch { }
                }
            }
            catch { loadFailed = true; }
        }

        private static void Save()
        {
            // Errors are swallowed, so a failed write never interrupts the UI.
            if (loadFailed) return;
            try
            {
                string path = StatePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var lines = new List<string>();
                // Sorting the keys keeps the file's line order stable between saves.
                foreach (var item in values.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
                    lines.Add(item.Key + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(item.Value ?? string.Empty)));
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllLines(path, lines.ToArray(), new UTF8Encoding(false));
            }
            catch { }
        }

        private static string StatePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "SolneVel", "ui-state.txt");
        }

        private static bool IsTestProcess()
        {
            // Any app domain name containing "test" in any case turns persistence off.
            return AppDomain.CurrentDomain.FriendlyName.IndexOf("test", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
