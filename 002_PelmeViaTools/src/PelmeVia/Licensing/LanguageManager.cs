/*
 * Translates Windows Forms user interfaces between Russian, English and Spanish using an in-memory
 * catalog keyed by the Russian text. Initialize hooks Application.Idle so that each form found
 * open is translated once and, if it is large enough, gets a language drop-down. SetLanguage
 * stores the chosen code, re-translates every open form and raises LanguageChanged. Apply walks a
 * control tree, including menus, grid and list view headers and combo box items, and remembers for
 * each object its source text and the text last written to it. Later switches therefore translate
 * from the source, not from an earlier translation. T and Translate serve code that builds strings
 * at run time and accept a source in any of the three languages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PelmeVia.Licensing
{
    /// <summary>
    /// All state is static and shared by the whole process, and the fields are read and written
    /// without locking. Apply, SetLanguage, AddSelector and the idle handler touch controls, which
    /// Windows Forms allows only on the thread that created them, so these paths belong on the UI
    /// thread. T and CurrentCode touch no controls, but they read the same unsynchronised fields.
    /// </summary>
    public static class LanguageManager
    {
        /// <summary>
        /// Holds one catalog entry's English and Spanish texts. The Russian text is not stored here
        /// because it is the dictionary key, and T returns that key itself when the current code is
        /// ru.
        /// </summary>
        private sealed class Translation
        {
            public readonly string English;
            public readonly string Spanish;

            public Translation(string english, string spanish)
            {
                English = english;
                Spanish = spanish;
            }
        }

        /// <summary>
        /// Models one entry of the language drop-down: Code is the value passed to SetLanguage, and
        /// the display text is private and exposed only through ToString. An instance also sits in
        /// the drop-down's Tag, which is how Apply tells a selector apart from an ordinary combo
        /// box.
        /// </summary>
        private sealed class LanguageItem
        {
            public readonly string Code;
            private readonly string text;

            public LanguageItem(string code, string value)
            {
                Code = code;
                text = value;
            }

            /// <summary>
            /// When no DisplayMember is set, ComboBox shows an object item by calling its ToString,
            /// so this value is what the user sees. Because the item is not a string, the
            /// combo-item translation in Apply never rewrites it.
            /// </summary>
            public override string ToString()
            {
                return text;
            }
        }

        /// <summary>
        /// Holds the memory behind the translate-again scheme for one control, menu item or column.
        /// Comparing the object's live text with Applied tells whether the program has replaced the
        /// text since the last pass, without keeping any other flag.
        /// </summary>
        private sealed class TextState
        {
            /// <summary>
            /// Holds the text that is fed to Translate on each pass. It is taken from the object
            /// the first time it is seen and again whenever the live text no longer equals Applied.
            /// </summary>
            public string Original;
            /// <summary>
            /// Holds exactly what was last written to the object. It is not set again when the
            /// program later writes new text, and that mismatch is the signal used to adopt the new
            /// text as Original.
            /// </summary>
            public string Applied;
        }

        /// <summary>
        /// Built once by the static initializer and not modified afterwards. Lookups use the
        /// ordinal comparer, so a source text must match a key character for character, including
        /// case, colons, ellipsis characters, line breaks and trailing spaces. No substring or
        /// trimmed matching is done anywhere in the class.
        /// </summary>
        private static readonly Dictionary<string, Translation> Catalog = BuildCatalog();
        /// <summary>
        /// Keyed by the control instance, not by name, so two controls with the same name keep
        /// separate state. The three tables below do the same for menu items, grid columns and
        /// list view column headers. The tables hold their keys weakly, so closed windows are not
        /// kept alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, TextState> OriginalControls = new ConditionalWeakTable<Control, TextState>();
        private static readonly ConditionalWeakTable<ToolStripItem, TextState> OriginalMenuItems = new ConditionalWeakTable<ToolStripItem, TextState>();
        private static readonly ConditionalWeakTable<DataGridViewColumn, TextState> OriginalColumns = new ConditionalWeakTable<DataGridViewColumn, TextState>();
        private static readonly ConditionalWeakTable<ColumnHeader, TextState> OriginalListColumns = new ConditionalWeakTable<ColumnHeader, TextState>();
        /// <summary>
        /// Marks the forms the idle handler has already processed; only the presence of a key
        /// matters, and the stored object is never read. SetLanguage and direct Apply calls do not
        /// mark a form, so a form they touch first is still picked up, and gets its selector, on
        /// the next idle pass.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, object> PreparedForms = new ConditionalWeakTable<Form, object>();

        /// <summary>
        /// Set once by Initialize and never cleared. Besides preventing a second Idle subscription,
        /// it makes EnsureLoaded stop reading the saved language, so after Initialize the in-memory
        /// code is the only source.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Set by UseRussianOnly and never cleared in this class. EnsureLoaded, SetLanguage and the
        /// idle handler each check it separately.
        /// </summary>
        private static bool russianOnly;
        /// <summary>
        /// Only ever holds ru, en or es: each assignment either uses one of these literals or first
        /// checks the value against them. The starting value ru stays in force when neither a valid
        /// saved file nor a matching UI culture replaces it.
        /// </summary>
        private static string current = "ru";

        /// <summary>
        /// Raised by SetLanguage with a null sender, because the class is static, and with empty
        /// arguments. It fires only after all open forms have been re-translated, and it fires even
        /// when the new code equals the old one.
        /// </summary>
        public static event EventHandler LanguageChanged;
        /// <summary>
        /// Goes through EnsureLoaded, so before Initialize each read may consult the saved file or
        /// the UI culture again, and in Russian-only mode it yields ru.
        /// </summary>
        public static string CurrentCode { get { EnsureLoaded(); return current; } }

        /// <summary>
        /// Locks the class to Russian: current becomes ru, EnsureLoaded keeps resetting it to ru,
        /// SetLanguage turns any request into ru, and the idle handler stops adding drop-downs.
        /// Forms already showing another language are not re-translated by this call, and
        /// drop-downs already added stay in place; text changes only at the next Apply.
        /// </summary>
        public static void UseRussianOnly()
        {
            russianOnly = true;
            current = "ru";
        }

        /// <summary>
        /// Repeated calls are harmless: after the first one they only re-run EnsureLoaded, which
        /// then returns at once, and return before subscribing again.
        /// </summary>
        public static void Initialize()
        {
            // This must run before initialized is set. EnsureLoaded reads the saved language only
            // while initialized is false, so swapping the two steps could leave the default ru in
            // force.
            EnsureLoaded();
            if (initialized) return;
            initialized = true;
            // Application.Idle fires each time the message queue empties, often many times per
            // second, and the handler is never removed. Forms already in PreparedForms are skipped
            // by one table lookup, so the repeated work stays small.
            Application.Idle += delegate
            {
                // Takes a snapshot of Application.OpenForms so the loop works on a fixed list even
                // if the collection changes while forms are being processed.
                List<Form> forms = new List<Form>();
                foreach (Form form in Application.OpenForms) forms.Add(form);
                foreach (Form form in forms)
                {
                    // Skips disposed forms and forms already marked. TryGetValue is used only as a
                    // presence test, and its out value is discarded.
                    if (form == null || form.IsDisposed || PreparedForms.TryGetValue(form, out object prepared)) continue;
                    // The form is marked only after Apply has walked its tree. Controls the form
                    // adds after this first pass are translated only by a later SetLanguage or an
                    // explicit Apply call.
                    Apply(form);
                    PreparedForms.GetOrCreateValue(form);
                    // The drop-down is offered only on forms whose client area is at least 500 by
                    // 300 pixels. For example, a 480 by 320 dialog is translated but gets no
                    // selector, and an 800 by 600 main window gets both.
                    if (!russianOnly && form.ClientSize.Width >= 500 && form.ClientSize.Height >= 300) AddSelector(form);
                }
            };
        }

        /// <summary>
        /// Translates a single string to the current language. An exact Russian key is tried first.
        /// Otherwise an entry whose English or Spanish text equals the source is searched for, so
        /// texts already shown in another language can still be switched. Example with current es:
        /// "Сеть:" hits the key and returns "Red:". With current ru, "Network:" misses the keys,
        /// the scan finds the same entry, and the Russian key "Сеть:" is returned.
        /// </summary>
        public static string T(string source)
        {
            EnsureLoaded();
            // A null or empty source is returned as it is, without any lookup or scan.
            if (string.IsNullOrEmpty(source)) return source;
            // catalogKey starts as the source so that an exact key hit needs no further change. It
            // becomes the Russian key only when the reverse scan finds an entry.
            string catalogKey = source;
            Translation item;
            if (!Catalog.TryGetValue(source, out item))
            {
                // This linear scan covers the whole catalog. A text that is in no entry at all,
                // such as a user-entered name, costs a full pass over every entry on each call
                // before it comes back unchanged.
                foreach (KeyValuePair<string, Translation> pair in Catalog)
                {
                    // Each entry is tested on its English text and then its Spanish text, with
                    // ordinal, case-sensitive comparison. The first entry the dictionary
                    // enumeration yields wins. When several entries share an English text, such as
                    // "Sign in" for both "Войти" and "Вход", the Russian and Spanish results come
                    // from whichever of them is met first.
                    if (string.Equals(pair.Value.English, source, StringComparison.Ordinal) ||
                        string.Equals(pair.Value.Spanish, source, StringComparison.Ordinal))
                    {
                        // The Russian key is remembered so that switching to ru can return it, for
                        // example turning "Filtro:" back into "Фильтр:".
                        catalogKey = pair.Key;
                        item = pair.Value;
                        break;
                    }
                }
            }
            // No entry matched in any language, so the source is returned untouched even when the
            // current code is ru. An English text with no entry stays in English.
            if (item == null) return source;
            // The current code can only be ru, es or en, so these three returns cover every case.
            // English is the final fallback and is reached only for en.
            if (current == "ru") return catalogKey;
            if (current == "es") return item.Spanish;
            return item.English;
        }

        /// <summary>
        /// Behaves like T. The extra empty check returns early without reaching T, which gives the
        /// same result T would give. Apply and StoreAndTranslate use this entry point for control,
        /// column and menu texts.
        /// </summary>
        public static string Translate(string source)
        {
            if (string.IsNullOrEmpty(source)) return source;
            return T(source);
        }

        /// <summary>
        /// Switches the language, persists it, re-translates every open form and then notifies
        /// subscribers. It can be called before or after Initialize. It does not compare with the
        /// current code, so calling it with the active code still rewrites the file, walks all
        /// forms and raises the event.
        /// </summary>
        public static void SetLanguage(string code)
        {
            // Normalises the input: null becomes empty, and surrounding spaces and case are
            // removed. For example " EN " becomes "en", and null becomes an empty string, which
            // the next checks turn into ru.
            code = (code ?? "").Trim().ToLowerInvariant();
            // In Russian-only mode any request, even en or es, is turned into ru. The file write
            // below then stores ru as well.
            if (russianOnly) code = "ru";
            // Any unknown code falls back to ru. For example "de" or "fr" give ru, so current
            // keeps its three-value range.
            if (code != "en" && code != "es") code = "ru";
            current = code;
            try
            {
                // The code is kept in a language.txt file in a subfolder of the per-user local
                // application data folder, the same file EnsureLoaded reads. CreateDirectory does
                // nothing when the folder already exists.
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia");
                Directory.CreateDirectory(directory);
                // ASCII is enough because the stored value is always one of the three two-letter
                // codes. Any failure here is swallowed by the empty catch, so the switch still
                // takes effect in memory for this run even when the file could not be written.
                File.WriteAllText(Path.Combine(directory, "language.txt"), current, System.Text.Encoding.ASCII);
            }
            catch { }

            // Snapshot of the open forms, as in the idle handler, so the loop works on a fixed
            // list.
            List<Form> forms = new List<Form>();
            foreach (Form form in Application.OpenForms) forms.Add(form);
            foreach (Form form in forms)
            {
                // Each live form is walked in full with Apply. Forms are not added to
                // PreparedForms here, so a form seen for the first time still gets its idle pass
                // and drop-down later; that pass finds texts equal to Applied and writes the same
                // values again.
                if (form != null && !form.IsDisposed) Apply(form);
            }
            // The delegate is copied to a local before the null check so that a handler removed
            // between the check and the call cannot cause a null invocation.
            EventHandler handler = LanguageChanged;
            if (handler != null) handler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Translates a control, every descendant control, and the non-control objects they carry:
        /// tool strip and menu items, context menu items, grid column headers, list view column
        /// headers and combo box string items. Calling it repeatedly on the same tree gives the
        /// same result, because each object's TextState keeps the source text. Null or disposed
        /// roots are ignored.
        /// </summary>
        public static void Apply(Control root)
        {
            if (root == null || root.IsDisposed) return;
            // The root's own text is handled before its children, and a Form root gets its caption
            // translated this way. StoreAndTranslate may skip the root itself, but the recursion
            // below still visits all of its children.
            StoreAndTranslate(root);
            // Recursion follows the Controls collection, so it reaches only controls that are
            // currently parented. Tool strip items, columns and context menus are not controls,
            // which is why the type checks below handle them separately.
            foreach (Control child in root.Controls) Apply(child);

            // MenuStrip derives from ToolStrip, so a menu strip passes both this branch and the
            // ToolStrip branch below and its items are processed twice. The second pass finds each
            // text equal to Applied and writes the same value again.
            MenuStrip menu = root as MenuStrip;
            if (menu != null)
            {
                foreach (ToolStripItem item in menu.Items) ApplyMenu(item);
            }

            // Covers ToolStrip and its subclasses, such as status strips, whose items are not
            // reachable through Controls.
            ToolStrip strip = root as ToolStrip;
            if (strip != null)
            {
                foreach (ToolStripItem item in strip.Items) ApplyMenu(item);
            }

            // A context menu strip is not a child in Controls, so it is reached only through the
            // owning control's property. Apply runs this for every control in the tree. A menu
            // shared by several controls is therefore applied once per owner, and the repeated
            // passes leave the same text.
            if (root.ContextMenuStrip != null)
            {
                foreach (ToolStripItem item in root.ContextMenuStrip.Items) ApplyMenu(item);
            }

            // Grid column headers follow the same Original and Applied scheme as controls, with
            // their own table keyed by the column object. Columns added after a pass are picked up
            // the next time Apply reaches the grid.
            DataGridView grid = root as DataGridView;
            if (grid != null)
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    TextState state;
                    // On first sight the header text is recorded as the source. Example: a header
                    // "Имя" becomes "Name" for en. After a later switch to es, the header still
                    // reads "Name", which equals Applied, so Original stays "Имя" and the header
                    // becomes "Nombre".
                    if (!OriginalColumns.TryGetValue(column, out state))
                    {
                        state = new TextState { Original = column.HeaderText, Applied = column.HeaderText };
                        OriginalColumns.Add(column, state);
                    }
                    else if (!string.Equals(column.HeaderText, state.Applied, StringComparison.Ordinal))
                    {
                        // The header no longer shows what was last written, so the program has set
                        // it since. The new text becomes the source, even if it is itself an
                        // English or Spanish text, because Translate can map those back to an
                        // entry.
                        state.Original = column.HeaderText;
                    }
                    // Translating from Original rather than from the live header keeps the result
                    // independent of earlier passes. A header with no catalog entry simply gets
                    // its own text back.
                    state.Applied = Translate(state.Original);
                    column.HeaderText = state.Applied;
                }
            }

            // Ordinary combo boxes have their string items translated in place. Drop-downs created
            // by AddSelector carry a LanguageItem Tag and go to the else branch instead, so their
            // native language names are never rewritten.
            ComboBox combo = root as ComboBox;
            if (combo != null && !(combo.Tag is LanguageItem))
            {
                for (int index = 0; index < combo.Items.Count; index++)
                {
                    // Only string items are touched. Objects such as data-bound records, or the
                    // LanguageItem entries of a selector, are left as they are, because nothing
                    // here can write their display text.
                    string item = combo.Items[index] as string;
                    if (item == null) continue;
                    // No TextState is kept for items, so each pass translates the text the item
                    // currently holds. This still works across switches because T also recognises
                    // English and Spanish texts: with current es, an item "Network:" becomes
                    // "Red:".
                    string translated = T(item);
                    // The item is replaced only when the text actually changes, so items with no
                    // entry, or already in the target language, keep their original object.
                    if (!string.Equals(item, translated, StringComparison.Ordinal)) combo.Items[index] = translated;
                }
            }
            else if (combo != null)
            {
                // A selector shows the language in force, also when it was picked in another
                // window; its handler ignores the current code.
                for (int index = 0; index < combo.Items.Count; index++)
                    if (((LanguageItem)combo.Items[index]).Code == current) combo.SelectedIndex = index;
            }

            // List view column headers use the same scheme as grid headers, with a separate table
            // keyed by the ColumnHeader object.
            ListView list = root as ListView;
            if (list != null)
            {
                foreach (ColumnHeader column in list.Columns)
                {
                    TextState state;
                    if (!OriginalListColumns.TryGetValue(column, out state))
                    {
                        state = new TextState { Original = column.Text, Applied = column.Text };
                        OriginalListColumns.Add(column, state);
                    }
                    else if (!string.Equals(column.Text, state.Applied, StringComparison.Ordinal)) state.Original = column.Text;
                    // Translation again starts from the stored source. A header with no catalog
                    // entry gets its own text written back unchanged.
                    state.Applied = Translate(state.Original);
                    column.Text = state.Applied;
                }
            }
        }

        /// <summary>
        /// Puts a drop-down of the three languages at the top right of a form, inside a control
        /// named "PelmeViaLanguageHost" when the form has one. An owned form without such a host
        /// gets nothing. The selector's item texts are fixed native names and are never translated.
        /// </summary>
        private static void AddSelector(Form form)
        {
            // The idle pass has already added the form, and GetOrCreateValue keeps the entry it has.
            PreparedForms.GetOrCreateValue(form);
            // The Name gives the drop-down a fixed identity within its parent's Controls. The
            // DropDownList style keeps the user from typing a value, so only the three listed
            // codes can be selected.
            ComboBox selector = new ComboBox();
            selector.Name = "PelmeViaLanguageSelector";
            selector.DropDownStyle = ComboBoxStyle.DropDownList;
            // A fixed size of 132 by 26 pixels. The position arithmetic below uses these values
            // and does not depend on a font-based measurement.
            selector.Width = 132;
            selector.Height = 26;
            // The Tag is the marker Apply tests to tell this drop-down from ordinary combo boxes.
            // Its code is not one of the three language codes, so it can never select a language.
            selector.Tag = new LanguageItem("selector", "selector");
            // The display texts are native names that stay the same in every language. They are
            // LanguageItem objects rather than strings, so combo-item translation skips them as
            // well.
            selector.Items.Add(new LanguageItem("ru", "Русский (RU)"));
            selector.Items.Add(new LanguageItem("en", "English (EN)"));
            selector.Items.Add(new LanguageItem("es", "Español (ES)"));

            Control host = null;
            // Searches all descendants by Name, not only direct children. If several controls
            // carry that name, the first one returned is used.
            Control[] named = form.Controls.Find("PelmeViaLanguageHost", true);
            if (named.Length > 0) host = named[0];
            if (host == null && form.Owner != null)
            {
                // Child form without a dedicated header: do not draw over its content.
                return;
            }
            // Both placements anchor the drop-down to the top right, so it keeps its distance from
            // the right edge when its parent is resized.
            if (host != null)
            {
                selector.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                // Right-aligned inside the host and centred vertically. Example: a host with a 600
                // by 40 client area gives Left 600 - 132 = 468 and Top (40 - 26) / 2 = 7. A host
                // narrower or lower than the drop-down gives 0 instead of a negative value.
                selector.Left = Math.Max(0, host.ClientSize.Width - selector.Width);
                selector.Top = Math.Max(0, (host.ClientSize.Height - selector.Height) / 2);
            }
            else
            {
                selector.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                // Placed 12 pixels from the form's right edge and 8 from its top. Example: an
                // 800-pixel-wide client area gives Left 800 - 132 - 12 = 656, and the 500-pixel
                // minimum from the idle handler gives 356. The Math.Max call keeps at least 8
                // pixels from the left edge on narrower forms.
                selector.Left = Math.Max(8, form.ClientSize.Width - selector.Width - 12);
                selector.Top = 8;
            }
            // The initial selection is made before the SelectedIndexChanged handler is attached,
            // so showing the current language does not call SetLanguage.
            for (int index = 0; index < selector.Items.Count; index++)
            {
                if (((LanguageItem)selector.Items[index]).Code == current) selector.SelectedIndex = index;
            }
            // Selecting an entry switches the language for the whole application, and SetLanguage
            // then re-translates every open form, including this one.
            selector.SelectedIndexChanged += delegate
            {
                LanguageItem item = selector.SelectedItem as LanguageItem;
                // Calls SetLanguage only for a real change. When Apply resyncs a selector's
                // SelectedIndex after a switch, the item's code already equals current, so the
                // handler returns without starting another round of SetLanguage.
                if (item != null && item.Code != "selector" && item.Code != current) SetLanguage(item.Code);
            };
            // The drop-down is added only here, after it has been fully configured.
            if (host != null) host.Controls.Add(selector);
            else form.Controls.Add(selector);
            // Moves the drop-down to the top of its parent's z-order, so it is drawn above any
            // existing control occupying the same corner.
            selector.BringToFront();
        }

        /// <summary>
        /// Translates one control's own Text with the TextState scheme. Controls tagged
        /// "PelmeViaSkipTranslation", editable text boxes and every ComboBox are skipped. The skip
        /// covers the control itself only; Apply still recurses into its children and translates
        /// them.
        /// </summary>
        private static void StoreAndTranslate(Control control)
        {
            // The Tag is compared through its string form with an ordinal comparison, so a null
            // Tag, or any other value, does not match and the control is translated.
            if (string.Equals(Convert.ToString(control.Tag), "PelmeViaSkipTranslation", StringComparison.Ordinal)) return;
            TextBoxBase textBox = control as TextBoxBase;
            // Editable text boxes hold user input, and rewriting their Text would replace what the
            // user typed. Read-only text boxes show fixed text and are translated like labels.
            if (textBox != null && !textBox.ReadOnly) return;
            // A combo box's Text reflects its selection or typed value and is left alone. Its
            // string items are translated separately in Apply.
            if (control is ComboBox) return;
            TextState state;
            // The first pass records the control's text as the source. Example: a label "Сеть:"
            // switched to en becomes "Network:". A later switch to es finds the text equal to
            // Applied, keeps "Сеть:" as the source and writes "Red:".
            if (!OriginalControls.TryGetValue(control, out state))
            {
                state = new TextState { Original = control.Text, Applied = control.Text };
                OriginalControls.Add(control, state);
            }
            else if (!string.Equals(control.Text, state.Applied, StringComparison.Ordinal))
            {
                // The program replaced the text since the last pass, for example when a status
                // label was set to "Фильтр:" after the switch to es. That text becomes the new
                // source, so this pass writes "Filtro:".
                state.Original = control.Text;
            }
            // Each pass translates from the stored source rather than from the current text, so
            // repeated switches never translate a translation. Text with no entry is written back
            // unchanged.
            state.Applied = Translate(state.Original);
            // Writing Text can raise the control's TextChanged event even when the value is the
            // same.
            control.Text = state.Applied;
        }

        /// <summary>
        /// Applies the same Original and Applied scheme to one tool strip or menu item, then
        /// descends into any drop-down it owns. Items are keyed by object, so two items with equal
        /// text keep separate sources.
        /// </summary>
        private static void ApplyMenu(ToolStripItem item)
        {
            TextState state;
            if (!OriginalMenuItems.TryGetValue(item, out state))
            {
                state = new TextState { Original = item.Text, Applied = item.Text };
                OriginalMenuItems.Add(item, state);
            }
            else if (!string.Equals(item.Text, state.Applied, StringComparison.Ordinal)) state.Original = item.Text;
            // Separators and image-only items usually have empty text, and Translate returns empty
            // text unchanged.
            state.Applied = Translate(state.Original);
            item.Text = state.Applied;
            // ToolStripDropDownItem covers menu items, drop-down buttons and split buttons. Their
            // sub-items live in DropDownItems, not in the parent's Items, so the recursion follows
            // each submenu down to its deepest level.
            ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
            if (dropDown != null)
            {
                foreach (ToolStripItem child in dropDown.DropDownItems) ApplyMenu(child);
            }
        }

        /// <summary>
        /// Works out the language to start from. Until Initialize sets initialized, it re-reads the
        /// saved file or the UI culture on every call, and T and CurrentCode both call it, so each
        /// such call before Initialize touches the file system.
        /// </summary>
        private static void EnsureLoaded()
        {
            // Russian-only mode overrides everything, including a saved en or es, and it does so
            // on every call.
            if (russianOnly) { current = "ru"; return; }
            // After Initialize the in-memory code is final and is changed only by SetLanguage or
            // UseRussianOnly.
            if (initialized) return;
            try
            {
                // Points at the same file SetLanguage writes.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "language.txt");
                if (File.Exists(path))
                {
                    // Surrounding whitespace and case are removed, so a file containing "ES"
                    // followed by a line break is read as es.
                    string saved = File.ReadAllText(path, System.Text.Encoding.ASCII).Trim().ToLowerInvariant();
                    // A file holding anything other than the three codes leaves current unchanged.
                    // The UI culture is then not consulted, because that fallback runs only when
                    // the file is missing.
                    if (saved == "ru" || saved == "en" || saved == "es") current = saved;
                }
                else
                {
                    // With no saved choice, the Windows UI language decides. Example: a Spanish UI
                    // culture such as es-MX gives es; a German UI culture gives de, which is not
                    // accepted, so current keeps its value, ru at start-up.
                    string culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
                    if (culture == "en" || culture == "es") current = culture;
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the catalog in source order. Several Russian keys appear more than once; because
        /// Add assigns by key, the last occurrence of a key supplies the English and Spanish texts
        /// actually served. Keys must be the exact strings used in the interface, because the
        /// lookups never trim or normalise anything.
        /// </summary>
        private static Dictionary<string, Translation> BuildCatalog()
        {
            // Ordinal comparison makes keys case-sensitive and culture-independent, so "Готово"
            // and "готово" would be different entries.
            Dictionary<string, Translation> map = new Dictionary<string, Translation>(StringComparer.Ordinal);
            // This key appears again later with identical English and Spanish texts, so the repeat
            // changes nothing.
            Add(map, "Готово", "Ready", "Listo");
            // This entry and the next hold one sentence split across two lines of interface text.
            // Each half is looked up on its own, so a line that contains both halves joined
            // together would match neither key. Both keys are redefined further down with
            // different wording, and those later definitions are the ones served.
            Add(map, "Endpoint получает эти параметры через LSHub автоматически. В локальной сети он сначала использует", "Endpoint receives these settings automatically through LSHub. On the local network it first uses", "Endpoint recibe estos parámetros automáticamente mediante LSHub. En la red local usa primero");
            Add(map, "внутренний адрес, а вне сети — внешний. Закрытые ключи и пароли Endpoint не передаются.", "the internal address, and outside the network the external address. Endpoint private keys and passwords are not transferred.", "la dirección interna y, fuera de la red, la externa. Las claves privadas y contraseñas del Endpoint no se transmiten.");
            Add(map, "Сеть:", "Network:", "Red:");
            Add(map, "Фильтр:", "Filter:", "Filtro:");
            Add(map, "Список организаций и устройств сохранён:", "Organization and device list saved:", "Lista de organizaciones y dispositivos guardada:");
            Add(map, "Пакет Endpoint создан:", "Endpoint package created:", "Paquete Endpoint creado:");
            Add(map, "Пакет LSCS создан:", "LSCS package created:", "Paquete LSCS creado:");
            // These sentence fragments are translated one by one and joined around run-time values
            // such as a device name. All four keys are redefined further down; for example, the
            // English text served for this first fragment is "Sending a request for a".
            Add(map, "Отправка запроса на", "Sending request for", "Enviando solicitud de");
            Add(map, "отчёт для", "report for", "informe para");
            Add(map, "Не удалось отправить запрос отчёта для", "Failed to send report request for", "No se pudo enviar la solicitud de informe para");
            Add(map, "Запрос поставлен в очередь. LSAdmin ожидает", "The request is queued. LSAdmin is waiting for the", "La solicitud está en cola. LSAdmin espera el");
            Add(map, "Удалено отчётов:", "Reports deleted:", "Informes eliminados:");
            Add(map, "Архив отчётов уже пуст.", "The report archive is already empty.", "El archivo de informes ya está vacío.");
            Add(map, "Архив отчётов очищен. Удалено:", "Report archive cleared. Deleted:", "Archivo de informes vaciado. Eliminados:");
            Add(map, "Экран:", "Screen:", "Pantalla:");
            // Lowercase fragments like these are looked up only as complete strings, so they match
            // only where the program translates the fragment by itself before joining it into a
            // longer status line.
            Add(map, "изменённые блоки", "changed tiles", "bloques modificados");
            Add(map, "изменённая область", "changed region", "región modificada");
            Add(map, "без изменений", "unchanged", "sin cambios");
            Add(map, "полный кадр", "full frame", "fotograma completo");
            Add(map, "Экран: Windows не изменила разрешение.", "Screen: Windows did not change the resolution.", "Pantalla: Windows no cambió la resolución.");
            Add(map, "Экран: Endpoint вернул пустой кадр; запрашивается полный.", "Screen: Endpoint returned an empty frame; requesting a full frame.", "Pantalla: Endpoint devolvió un fotograma vacío; solicitando uno completo.");
            Add(map, "Экран: потеряна основа блочного кадра; запрашивается полный.", "Screen: tile frame base was lost; requesting a full frame.", "Pantalla: se perdió la base del fotograma por bloques; solicitando uno completo.");
            Add(map, "Экран: потеряна основа изменённого кадра; запрашивается полный.", "Screen: delta frame base was lost; requesting a full frame.", "Pantalla: se perdió la base del fotograma diferencial; solicitando uno completo.");
            Add(map, "Экран: Windows переключает экран входа на рабочий стол; ожидание Endpoint…", "Screen: Windows is switching from the sign-in screen to the desktop; waiting for Endpoint…", "Pantalla: Windows está cambiando de la pantalla de inicio al escritorio; esperando al Endpoint…");
            Add(map, "Экран: передача остановлена.", "Screen: transfer stopped.", "Pantalla: transmisión detenida.");
            Add(map, "Windows переключает экран входа на рабочий стол. Буфер повторит синхронизацию автоматически.", "Windows is switching from the sign-in screen to the desktop. Clipboard synchronization will retry automatically.", "Windows está cambiando de la pantalla de inicio al escritorio. La sincronización del portapapeles se repetirá automáticamente.");
            Add(map, "неизвестная ошибка", "unknown error", "error desconocido");
            Add(map, "Передача файлов через буфер отключена политикой файлового менеджера LSCS.", "Clipboard file transfer is disabled by the LSCS file-manager policy.", "La transferencia de archivos por portapapeles está desactivada por la política del administrador de archivos LSCS.");
            Add(map, "Буфер обмена: текст получен с Endpoint.", "Clipboard: text received from Endpoint.", "Portapapeles: texto recibido del Endpoint.");
            // The file-count fragments below are separate keys because a number is placed between
            // them at run time. The same keys are repeated further down with identical texts.
            Add(map, "Буфер обмена: передача", "Clipboard: sending", "Portapapeles: enviando");
            Add(map, "файл(ов) на Endpoint…", "file(s) to Endpoint…", "archivo(s) al Endpoint…");
            Add(map, "Буфер обмена: новые файлы переданы на Endpoint.", "Clipboard: new files sent to Endpoint.", "Portapapeles: nuevos archivos enviados al Endpoint.");
            Add(map, "Буфер обмена: получение", "Clipboard: receiving", "Portapapeles: recibiendo");
            Add(map, "файл(ов) с Endpoint…", "file(s) from Endpoint…", "archivo(s) del Endpoint…");
            Add(map, "Буфер обмена: новые файлы получены с Endpoint.", "Clipboard: new files received from Endpoint.", "Portapapeles: nuevos archivos recibidos del Endpoint.");
            Add(map, "Локальный буфер файлов не обновлён:", "The local file clipboard was not updated:", "El portapapeles local de archivos no se actualizó:");
            Add(map, "Ctrl+Alt+Del передана службой:", "Ctrl+Alt+Del was sent by the service:", "Ctrl+Alt+Supr fue enviado por el servicio:");
            Add(map, "Управление подтверждено Endpoint: команд", "Control confirmed by Endpoint: commands", "Control confirmado por Endpoint: comandos");
            Add(map, "Windows переключила RDP/интерактивный рабочий стол. Endpoint восстановил helper; повтори действие.", "Windows switched the RDP/interactive desktop. Endpoint restored the helper; retry the action.", "Windows cambió el escritorio RDP/interactivo. Endpoint restauró el asistente; repita la acción.");
            Add(map, "Управление отклонено Endpoint:", "Control rejected by Endpoint:", "Control rechazado por Endpoint:");
            Add(map, "Выполнение…", "Running…", "Ejecutando…");
            // A short key matches only a string that is exactly this word. A longer text that
            // merely contains the word is not affected.
            Add(map, "Текст", "Text", "Texto");
            Add(map, "Пусто", "Empty", "Vacío");
            // The parenthesised form is a different key from the later entry without parentheses;
            // each matches only its own exact text.
            Add(map, "(для передачи разрешите файловый менеджер)", "(enable the file manager to transfer)", "(active el administrador de archivos para transferir)");
            Add(map, "Текст отправлен", "Text sent", "Texto enviado");
            Add(map, "Локальный текст", "Local text", "Texto local");
            Add(map, "Скопировано локально", "Copied locally", "Copiado localmente");
            Add(map, "Получение файлов…", "Receiving files…", "Recibiendo archivos…");
            Add(map, "Файлы помещены в локальный буфер обмена", "Files placed in the local clipboard", "Archivos colocados en el portapapeles local");
            Add(map, "Отправка файлов…", "Sending files…", "Enviando archivos…");
            Add(map, "Файлы помещены в буфер Endpoint", "Files placed in the Endpoint clipboard", "Archivos colocados en el portapapeles del Endpoint");
            Add(map, "Пакет загружен и зарегистрирован:", "Package uploaded and registered:", "Paquete cargado y registrado:");
            Add(map, "Удалено пакетов:", "Packages deleted:", "Paquetes eliminados:");
            Add(map, "Ошибок:", "Errors:", "Errores:");
            Add(map, "Открытие резервной копии ключа", "Open key backup", "Abrir copia de seguridad de la clave");
            Add(map, "Пароль резервной копии ключа", "Key backup password", "Contraseña de la copia de seguridad de la clave");
            Add(map, "Ошибка:", "Error:", "Error:");
            Add(map, "Inno Setup (XnView и др.)", "Inno Setup (XnView, etc.)", "Inno Setup (XnView, etc.)");
            Add(map, "Назначить", "Assign", "Asignar");
            Add(map, "Без филиала", "No branch", "Sin sucursal");
            // Redefined further down with the English text "Devices selected:", which replaces
            // this one.
            Add(map, "Выбрано устройств:", "Selected devices:", "Dispositivos seleccionados:");
            // Redefined further down with slightly different Spanish wording, which is the text
            // actually served.
            Add(map, "Роль «ПК/сервер» и карточки устройств не изменяются.", "The computer/server role and device cards are not changed.", "El rol equipo/servidor y las fichas de dispositivos no cambian.");
            Add(map, "Закрыть", "Close", "Cerrar");
            Add(map, "Отмена", "Cancel", "Cancelar");
            Add(map, "Назад", "Back", "Atrás");
            Add(map, "Далее", "Next", "Siguiente");
            Add(map, "Продолжить", "Continue", "Continuar");
            Add(map, "Сохранить", "Save", "Guardar");
            Add(map, "Добавить", "Add", "Añadir");
            Add(map, "Изменить", "Edit", "Editar");
            Add(map, "Удалить", "Delete", "Eliminar");
            Add(map, "Обновить", "Refresh", "Actualizar");
            Add(map, "Открыть", "Open", "Abrir");
            Add(map, "Подключиться", "Connect", "Conectar");
            // Repeated further down with identical texts.
            Add(map, "Выбор сеанса Windows", "Select Windows session", "Seleccionar sesión de Windows");
            // Redefined further down with different English and Spanish wording. Because the later
            // assignment wins, the English text actually served begins "Multiple users are
            // active".
            Add(map, "На терминальном сервере активно несколько пользователей. Выберите сеанс, к которому разрешено подключиться:", "Several users are active on the terminal server. Select the session you are authorized to connect to:", "Hay varios usuarios activos en el servidor de terminal. Seleccione la sesión a la que está autorizado a conectarse:");
            Add(map, "сеанс Windows", "Windows session", "sesión de Windows");
            Add(map, "консоль", "console", "consola");
            Add(map, "Ожидание ответа Endpoint:", "Waiting for Endpoint response:", "Esperando la respuesta de Endpoint:");
            Add(map, "секунд", "seconds", "segundos");
            Add(map, "Для безопасного выбора пользовательского сеанса требуется LSTools Endpoint 0.8.4 или новее. Обновите Endpoint перед подключением.", "LSTools Endpoint 0.8.4 or later is required to select a user session safely. Update Endpoint before connecting.", "Se requiere LSTools Endpoint 0.8.4 o posterior para seleccionar una sesión de usuario de forma segura. Actualice Endpoint antes de conectarse.");
            Add(map, "Endpoint ещё не передал список активных сеансов Windows. Обновите список устройств после следующей связи Endpoint.", "Endpoint has not reported its active Windows sessions yet. Refresh the device list after the next Endpoint check-in.", "Endpoint aún no ha comunicado sus sesiones activas de Windows. Actualice la lista de dispositivos después de la próxima conexión de Endpoint.");
            Add(map, "На Endpoint нет активного пользовательского сеанса Windows. Выполните вход локально или по RDP и обновите список устройств.", "Endpoint has no active Windows user session. Sign in locally or through RDP and refresh the device list.", "Endpoint no tiene ninguna sesión de usuario de Windows activa. Inicie sesión localmente o mediante RDP y actualice la lista de dispositivos.");
            Add(map, "Endpoint не подтвердил запрос удалённого сеанса за 35 секунд. Проверьте службу LSTools Endpoint, доступность устройства в LSHub и версию Endpoint.", "Endpoint did not accept the remote-session request within 35 seconds. Check the LSTools Endpoint service, device availability in LSHub, and the Endpoint version.", "Endpoint no aceptó la solicitud de sesión remota en 35 segundos. Compruebe el servicio LSTools Endpoint, la disponibilidad del dispositivo en LSHub y la versión de Endpoint.");
            Add(map, "Отключиться", "Disconnect", "Desconectar");
            // The forms with and without a colon are separate keys. A label text needs an entry in
            // exactly the form it carries, trailing colon included.
            Add(map, "Пользователь", "User", "Usuario");
            Add(map, "Пользователь:", "User:", "Usuario:");
            Add(map, "Пароль", "Password", "Contraseña");
            Add(map, "Пароль:", "Password:", "Contraseña:");
            Add(map, "Имя", "Name", "Nombre");
            Add(map, "Логин", "Logon name", "Nombre de inicio de sesión");
            // Maps to itself in all three languages, so switching languages leaves such a text
            // unchanged. The entry makes the lookup hit a key directly instead of falling through
            // to a full scan of the catalog.
            Add(map, "UPN", "UPN", "UPN");
            // Repeated further down with identical texts. "Имя" also has the English text "Name"
            // and the same Spanish text, so the reverse lookup of "Name" gives "Nombre" whichever
            // of these entries it meets first.
            Add(map, "Название", "Name", "Nombre");
            Add(map, "Адрес", "Address", "Dirección");
            Add(map, "Порт", "Port", "Puerto");
            Add(map, "Порт:", "Port:", "Puerto:");
            Add(map, "Хост:", "Host:", "Host:");
            Add(map, "Путь", "Path", "Ruta");
            Add(map, "Проверить", "Check", "Comprobar");
            Add(map, "Настройки", "Settings", "Configuración");
            Add(map, "Администратор", "Administrator", "Administrador");
            Add(map, "Режим администратора", "Administrator mode", "Modo administrador");
            Add(map, "Режим пользователя", "User mode", "Modo usuario");
            Add(map, "Терминальный сервер", "Terminal server", "Servidor de terminal");
            Add(map, "Общая папка", "Shared folder", "Carpeta compartida");
            Add(map, "Показать пароль", "Show password", "Mostrar contraseña");
            Add(map, "Использовать по умолчанию", "Use by default", "Usar de forma predeterminada");
            Add(map, "Лицензионная оферта", "License offer", "Oferta de licencia");
            Add(map, "Тип владельца", "Owner type", "Tipo de titular");
            Add(map, "Организация", "Organization", "Organización");
            Add(map, "Индивидуальный предприниматель", "Sole proprietor", "Empresario individual");
            Add(map, "Физическое лицо", "Individual", "Persona física");
            Add(map, "Перейти к вводу ключа", "Enter a license key", "Introducir una clave de licencia");
            Add(map, "Начать пробный период (7 дней)", "Start 7-day free trial", "Iniciar prueba gratuita de 7 días");
            Add(map, "Активация PelmeVia", "PelmeVia activation", "Activación de PelmeVia");
            Add(map, "Назад к оферте", "Back to offer", "Volver a la oferta");
            Add(map, "Активировать", "Activate", "Activar");
            Add(map, "Введите лицензионный ключ", "Enter license key", "Introduzca la clave de licencia");
            Add(map, "Требуется продление лицензии", "License renewal required", "Se requiere renovar la licencia");
            Add(map, "Скопировать идентификатор", "Copy identifier", "Copiar identificador");
            Add(map, "Написать по e-mail", "Send e-mail", "Enviar correo");
            Add(map, "Открыть Telegram", "Open Telegram", "Abrir Telegram");
            Add(map, "Скопировать готовый запрос", "Copy prepared request", "Copiar solicitud preparada");
            Add(map, "Обзор системы", "System overview", "Resumen del sistema");
            Add(map, "Сеть", "Network", "Red");
            Add(map, "Сканер ЛВС", "LAN scanner", "Escáner LAN");
            Add(map, "Локальные учётные записи", "Local accounts", "Cuentas locales");
            Add(map, "Active Directory", "Active Directory", "Active Directory");
            Add(map, "Автозагрузка", "Startup", "Inicio");
            Add(map, "Процессы и службы", "Processes and services", "Procesos y servicios");
            Add(map, "События", "Events", "Eventos");
            Add(map, "Устройства", "Devices", "Dispositivos");
            Add(map, "Локальные отчёты", "Local reports", "Informes locales");
            Add(map, "Развёртывание ПО", "Software deployment", "Despliegue de software");
            Add(map, "Подтвердить", "Acknowledge", "Reconocer");
            Add(map, "Важность", "Severity", "Severidad");
            Add(map, "Событие", "Event", "Evento");
            Add(map, "Добавить организацию", "Add organization", "Añadir organización");
            Add(map, "Добавить группу / подгруппу", "Add group / subgroup", "Añadir grupo / subgrupo");
            // This entry and the next share the English text "Delete selected" but differ in
            // Spanish. When the source is that English text, the Spanish result depends on which
            // entry the reverse scan meets first.
            Add(map, "Удалить выбранное", "Delete selected", "Eliminar seleccionado");
            Add(map, "Удалить выбранные", "Delete selected", "Eliminar seleccionados");
            Add(map, "Удалить выбранные…", "Delete selected…", "Eliminar seleccionados…");
            Add(map, "Переместить выбранные", "Move selected", "Mover seleccionados");
            Add(map, "Деактивировать / восстановить", "Deactivate / restore", "Desactivar / restaurar");
            Add(map, "Развёртывание", "Deployment", "Despliegue");
            Add(map, "Создать пакет для организации…", "Create organization package…", "Crear paquete de organización…");
            Add(map, "Создать пакет LSCS…", "Create LSCS package…", "Crear paquete LSCS…");
            Add(map, "Настроить LSCS…", "Configure LSCS…", "Configurar LSCS…");
            Add(map, "Короткий отчёт", "Short report", "Informe breve");
            Add(map, "Полный отчёт", "Full report", "Informe completo");
            Add(map, "Экспорт списка", "Export list", "Exportar lista");
            Add(map, "Поиск по всем ПК:", "Search all computers:", "Buscar en todos los equipos:");
            Add(map, "Обновить состояние", "Refresh status", "Actualizar estado");
            Add(map, "Представление:", "View:", "Vista:");
            Add(map, "Все устройства", "All devices", "Todos los dispositivos");
            Add(map, "Сохранить фильтр…", "Save filter…", "Guardar filtro…");
            Add(map, "Удалить фильтр", "Delete filter", "Eliminar filtro");
            Add(map, "Столбцы…", "Columns…", "Columnas…");
            Add(map, "Размер:", "Size:", "Tamaño:");
            Add(map, "Показано:", "Shown:", "Mostrados:");
            Add(map, "Лицензия Endpoint:", "Endpoint license:", "Licencia de Endpoint:");
            Add(map, "свободно:", "free:", "libres:");
            Add(map, "архив:", "archived:", "archivados:");
            Add(map, "нужна синхронизация", "synchronization required", "se requiere sincronización");
            Add(map, "Организации и размещение", "Organizations and placement", "Organizaciones y ubicación");
            Add(map, "Организация ещё не создана на LSHub", "No organization has been created in LSHub yet", "Aún no se ha creado ninguna organización en LSHub");
            Add(map, "Нераспределённые", "Unassigned", "Sin asignar");
            Add(map, "Выберите устройство", "Select a device", "Seleccione un dispositivo");
            Add(map, "☆ В избранное", "☆ Add to favorites", "☆ Añadir a favoritos");
            Add(map, "★ В избранном", "★ In favorites", "★ En favoritos");
            Add(map, "Карточка устройства", "Device card", "Ficha del dispositivo");
            Add(map, "Отчёты устройства", "Device reports", "Informes del dispositivo");
            Add(map, "Получен", "Received", "Recibido");
            Add(map, "Устройство", "Device", "Dispositivo");
            Add(map, "Состояние", "Status", "Estado");
            Add(map, "Разделы", "Sections", "Secciones");
            Add(map, "ID отчёта", "Report ID", "ID del informe");
            Add(map, "Очистить архив", "Clear archive", "Vaciar archivo");
            Add(map, "Обновить список", "Refresh list", "Actualizar lista");
            Add(map, "Показать все", "Show all", "Mostrar todo");
            Add(map, "Короткий", "Short", "Breve");
            Add(map, "Полный", "Full", "Completo");
            Add(map, "Подписанные пакеты", "Signed packages", "Paquetes firmados");
            Add(map, "Задания развёртывания", "Deployment jobs", "Tareas de despliegue");
            Add(map, "Ключ подписи…", "Signing key…", "Clave de firma…");
            Add(map, "Добавить и загрузить пакет…", "Add and upload package…", "Añadir y cargar paquete…");
            Add(map, "Обновление Endpoint…", "Endpoint update…", "Actualización de Endpoint…");
            Add(map, "Назначить пакет устройствам…", "Assign package to devices…", "Asignar paquete a dispositivos…");
            Add(map, "Назначить…", "Assign…", "Asignar…");
            Add(map, "Название", "Name", "Nombre");
            Add(map, "Версия", "Version", "Versión");
            Add(map, "Размер", "Size", "Tamaño");
            Add(map, "Создан", "Created", "Creado");
            Add(map, "Создано", "Created", "Creado");
            Add(map, "Идентификатор", "Identifier", "Identificador");
            Add(map, "Пакет", "Package", "Paquete");
            Add(map, "Код", "Code", "Código");
            Add(map, "Сообщение", "Message", "Mensaje");
            Add(map, "Завершено", "Completed", "Completado");
            Add(map, "Пакеты загружаются в изолированное хранилище через LSHub.", "Packages are uploaded to isolated storage through LSHub.", "Los paquetes se cargan en el almacenamiento aislado a través de LSHub.");
            Add(map, "Загрузка файла пакета не завершена.", "Package file upload is incomplete.", "La carga del archivo del paquete no se ha completado.");
            Add(map, "Пакетов:", "Packages:", "Paquetes:");
            Add(map, "Заданий:", "Jobs:", "Tareas:");
            Add(map, "Обновлено:", "Updated:", "Actualizado:");
            Add(map, "Обновления Endpoint ещё не загружены. Кнопка «Обновление Endpoint…» загрузит подписанные пакеты x86/x64.", "Endpoint updates have not been uploaded yet. The “Endpoint update…” button uploads the signed x86/x64 packages.", "Las actualizaciones de Endpoint aún no se han cargado. El botón «Actualización de Endpoint…» carga los paquetes x86/x64 firmados.");
            // A single short word is still only matched whole: a text that is exactly this word is
            // translated, while the same word inside a longer sentence is not.
            Add(map, "из", "of", "de");
            Add(map, "Размещение:", "Placement:", "Ubicación:");
            Add(map, "Последняя связь:", "Last contact:", "Último contacto:");
            Add(map, "Деактивирован:", "Deactivated:", "Desactivado:");
            Add(map, "Деактивирован", "Deactivated", "Desactivado");
            Add(map, "Нет данных", "No data", "Sin datos");
            Add(map, "В сети", "Online", "En línea");
            Add(map, "В сети, без Интернета", "Online, no Internet", "En línea, sin Internet");
            Add(map, "Нет связи", "Offline", "Sin conexión");
            Add(map, "диск <10%", "disk <10%", "disco <10%");
            // Unit abbreviations are separate keys, so they take effect only where the program
            // translates the unit by itself before joining it with a number.
            Add(map, "мин", "min", "min");
            Add(map, "ч", "h", "h");
            Add(map, "дн", "d", "d");
            Add(map, "Подключён", "Connected", "Conectado");
            // The Russian keys are capitalised but the English and Spanish texts are lowercase, so
            // translating these words also changes their case in the result.
            Add(map, "Критическая", "critical", "crítica");
            Add(map, "Предупреждение", "warning", "advertencia");
            Add(map, "Информация", "info", "información");
            Add(map, "Открыто", "open", "abierto");
            Add(map, "Подтверждено", "acknowledged", "reconocido");
            Add(map, "Решено", "resolved", "resuelto");
            Add(map, "Выполнено", "completed", "completado");
            Add(map, "В очереди", "Queued", "En cola");
            Add(map, "Получено Endpoint", "Received by Endpoint", "Recibido por Endpoint");
            Add(map, "Скачивание", "Downloading", "Descargando");
            Add(map, "Проверка", "Verifying", "Verificando");
            Add(map, "Установка", "Installing", "Instalando");
            Add(map, "Копирование", "Copying", "Copiando");
            Add(map, "Успешно", "Succeeded", "Correcto");
            Add(map, "Нужна перезагрузка", "Reboot required", "Se requiere reiniciar");
            Add(map, "Отменено", "Cancelled", "Cancelado");
            Add(map, "Личный сертификат PFX/P12", "Personal PFX/P12 certificate", "Certificado personal PFX/P12");
            Add(map, "Сертификат", "Certificate", "Certificado");
            Add(map, "Драйвер", "Driver", "Controlador");
            Add(map, "Копирование файла", "File copy", "Copia de archivo");
            Add(map, "Endpoint сейчас не в сети.", "Endpoint is currently offline.", "Endpoint está desconectado actualmente.");
            Add(map, "Добавить группу", "Add group", "Añadir grupo");
            Add(map, "Добавить подгруппу", "Add subgroup", "Añadir subgrupo");
            Add(map, "Убрать из избранного", "Remove from favorites", "Quitar de favoritos");
            Add(map, "Добавить в избранное", "Add to favorites", "Añadir a favoritos");
            Add(map, "Открыть отчёты устройства", "Open device reports", "Abrir informes del dispositivo");
            Add(map, "Запросить короткий отчёт", "Request short report", "Solicitar informe breve");
            Add(map, "Запросить полный отчёт", "Request full report", "Solicitar informe completo");
            Add(map, "Деактивировать и освободить место…", "Deactivate and release seat…", "Desactivar y liberar puesto…");
            Add(map, "Восстановить регистрацию…", "Restore registration…", "Restaurar registro…");
            Add(map, "Настроить столбцы…", "Configure columns…", "Configurar columnas…");
            Add(map, "Обновление состояния клиентов уже выполняется…", "Client status refresh is already in progress…", "La actualización del estado de los clientes ya está en curso…");
            Add(map, "Принудительное обновление состояния клиентов…", "Forcing client status refresh…", "Forzando la actualización del estado de los clientes…");
            Add(map, "Получение данных…", "Loading data…", "Cargando datos…");
            Add(map, "Не удалось обновить состояние клиентов:", "Failed to refresh client status:", "No se pudo actualizar el estado de los clientes:");
            Add(map, "LSHub недоступен:", "LSHub is unavailable:", "LSHub no está disponible:");
            Add(map, "Состояние клиентов обновлено:", "Client status refreshed:", "Estado de los clientes actualizado:");
            Add(map, "В сети:", "Online:", "En línea:");
            Add(map, "Устройств:", "Devices:", "Dispositivos:");
            Add(map, "Отчётов:", "Reports:", "Informes:");
            Add(map, "Многопользовательское управление инфраструктурой PelmeVia", "Multi-tenant PelmeVia infrastructure management", "Gestión multiempresa de la infraestructura PelmeVia");
            Add(map, "Подключение:", "Connection:", "Conexión:");
            Add(map, "Подключение отдельного канала управления…", "Connecting the dedicated control channel…", "Conectando el canal de control dedicado…");
            Add(map, "Маршрут экрана:", "Screen route:", "Ruta de pantalla:");
            Add(map, "Управление:", "Control:", "Control:");
            Add(map, "Управление идёт по каналу экрана", "Control uses the screen channel", "El control usa el canal de pantalla");
            Add(map, "внутренний LSCS", "internal LSCS", "LSCS interno");
            Add(map, "внешний LSCS", "external LSCS", "LSCS externo");
            Add(map, "неизвестен", "unknown", "desconocido");
            Add(map, "не сообщён старой версией Endpoint", "not reported by the older Endpoint version", "no informado por la versión anterior de Endpoint");
            Add(map, "Защищённый сквозной сеанс активен.", "Secure end-to-end session is active.", "La sesión segura de extremo a extremo está activa.");
            Add(map, "Управление: отдельный низколатентный канал активен.", "Control: dedicated low-latency channel is active.", "Control: el canal dedicado de baja latencia está activo.");
            Add(map, "Управление: совместимый последовательный канал.", "Control: compatible sequential channel.", "Control: canal secuencial compatible.");
            Add(map, "Режим просмотра — удалённый ввод отключён.", "View mode — remote input is disabled.", "Modo de vista: la entrada remota está desactivada.");
            Add(map, "Создание мастер-пароля — LSAdmin", "Create master password — LSAdmin", "Crear contraseña maestra — LSAdmin");
            Add(map, "Вход — LSAdmin", "Sign in — LSAdmin", "Inicio de sesión — LSAdmin");
            Add(map, "Создайте мастер-пароль для доступа к LSAdmin (не менее 10 символов).", "Create a master password for LSAdmin access (at least 10 characters).", "Cree una contraseña maestra para acceder a LSAdmin (al menos 10 caracteres).");
            Add(map, "Введите мастер-пароль LSAdmin.", "Enter the LSAdmin master password.", "Introduzca la contraseña maestra de LSAdmin.");
            Add(map, "Повторите пароль", "Repeat password", "Repita la contraseña");
            Add(map, "Показать", "Show", "Mostrar");
            Add(map, "Восстановить пароль…", "Recover password…", "Recuperar contraseña…");
            Add(map, "Восстановление доступа — LSAdmin", "Access recovery — LSAdmin", "Recuperación de acceso — LSAdmin");
            Add(map, "Аварийный код", "Recovery code", "Código de recuperación");
            Add(map, "Новый пароль", "New password", "Nueva contraseña");
            Add(map, "После восстановления будет создан новый аварийный код.", "A new recovery code will be created after recovery.", "Después de la recuperación se creará un nuevo código de recuperación.");
            Add(map, "Восстановить", "Recover", "Recuperar");
            Add(map, "Аварийный код LSAdmin", "LSAdmin recovery code", "Código de recuperación de LSAdmin");
            // The key contains a line break written as an escape sequence, so it matches only text
            // that contains exactly that line break. The two halves also exist as separate keys
            // further down for text split into two strings.
            Add(map, "Сохраните код в защищённом месте. Он показывается только сейчас и позволяет заменить\nзабытый мастер-пароль.", "Store this code in a secure location. It is shown only now and lets you replace\na forgotten master password.", "Guarde este código en un lugar seguro. Solo se muestra ahora y permite sustituir\nuna contraseña maestra olvidada.");
            Add(map, "Копировать", "Copy", "Copiar");
            Add(map, "Я сохранил(а) аварийный код", "I saved the recovery code", "He guardado el código de recuperación");
            Add(map, "Использовать LSCS в этой организации", "Use LSCS in this organization", "Usar LSCS en esta organización");
            Add(map, "Название сервера", "Server name", "Nombre del servidor");
            Add(map, "Внутренний адрес", "Internal address", "Dirección interna");
            Add(map, "Внешний адрес", "External address", "Dirección externa");
            Add(map, "Маршрут извне", "External route", "Ruta externa");
            Add(map, "Авто: прямой, затем LSRelay", "Auto: direct, then LSRelay", "Automático: directo y después LSRelay");
            Add(map, "Только прямое подключение", "Direct connection only", "Solo conexión directa");
            Add(map, "Через LSRelay (нет внешнего IP)", "Through LSRelay (no public IP)", "Mediante LSRelay (sin IP pública)");
            Add(map, "Разрешение пользователя", "User consent", "Consentimiento del usuario");
            Add(map, "Запрашивать перед каждым сеансом", "Ask before every session", "Solicitar antes de cada sesión");
            Add(map, "Служебный доступ без запроса", "Unattended service access", "Acceso de servicio sin solicitud");
            Add(map, "Разрешить режим просмотра", "Allow view mode", "Permitir modo de vista");
            Add(map, "Разрешить управление мышью и клавиатурой", "Allow mouse and keyboard control", "Permitir el control del ratón y teclado");
            Add(map, "Командная строка CMD / PowerShell", "CMD / PowerShell command line", "Línea de comandos CMD / PowerShell");
            Add(map, "Двусторонний буфер обмена", "Two-way clipboard", "Portapapeles bidireccional");
            Add(map, "Разрешить временную блокировку локального ввода", "Allow temporary local input blocking", "Permitir el bloqueo temporal de la entrada local");
            Add(map, "Разрешить чёрный экран пользователя", "Allow user privacy screen", "Permitir pantalla negra del usuario");
            Add(map, "ID LSCS появится после регистрации сервера.", "The LSCS ID appears after server registration.", "El ID de LSCS aparecerá después de registrar el servidor.");
            Add(map, "LSRelay нужен только при отсутствии внешнего IP или недоступности прямого порта.", "LSRelay is needed only when there is no public IP or the direct port is unavailable.", "LSRelay solo es necesario cuando no hay IP pública o el puerto directo no está disponible.");
            Add(map, "Настройка столбцов", "Column settings", "Configuración de columnas");
            Add(map, "Отметьте нужные столбцы и расположите их в удобном порядке.", "Select the required columns and arrange them in a convenient order.", "Seleccione las columnas necesarias y ordénelas como prefiera.");
            Add(map, "Вверх", "Move up", "Subir");
            Add(map, "Вниз", "Move down", "Bajar");
            Add(map, "Выбрать все", "Select all", "Seleccionar todo");
            Add(map, "Компания", "Organization", "Organización");
            Add(map, "Роль", "Role", "Rol");
            Add(map, "Имя в LSAdmin", "Name in LSAdmin", "Nombre en LSAdmin");
            Add(map, "Имя ПК", "Computer name", "Nombre del equipo");
            Add(map, "ОС", "OS", "SO");
            Add(map, "Домен / рабочая группа", "Domain / workgroup", "Dominio / grupo de trabajo");
            Add(map, "Интернет", "Internet", "Internet");
            Add(map, "Версия службы", "Service version", "Versión del servicio");
            Add(map, "Последняя связь", "Last contact", "Último contacto");
            Add(map, "Сохранить копию…", "Save a copy…", "Guardar una copia…");
            Add(map, "диагностический отчёт —", "diagnostic report —", "informe de diagnóstico —");
            Add(map, "← Влево", "← Left", "← Izquierda");
            Add(map, "Вправо →", "Right →", "Derecha →");
            Add(map, "Порядок вкладок:", "Tab order:", "Orden de pestañas:");
            Add(map, "или перетащите вкладку мышью", "or drag a tab with the mouse", "o arrastre una pestaña con el ratón");
            Add(map, "Статус Интернета", "Internet status", "Estado de Internet");
            Add(map, "АДАПТЕР:", "ADAPTER:", "ADAPTADOR:");
            // The key ends with a space, and the English and Spanish texts keep it. A text without
            // the trailing space would not match.
            Add(map, "ДИСК ", "DISK ", "DISCO ");
            Add(map, "ПРЕДУПРЕЖДЕНИЕ", "WARNING", "ADVERTENCIA");
            Add(map, "Доступен", "Available", "Disponible");
            Add(map, "Недоступен", "Unavailable", "No disponible");
            Add(map, "Сводный отчёт", "Summary report", "Informe resumido");
            Add(map, "Журналы Windows", "Windows logs", "Registros de Windows");
            Add(map, "Службы", "Services", "Servicios");
            Add(map, "Локальные сети", "Local networks", "Redes locales");
            Add(map, "Диски", "Disks", "Discos");
            Add(map, "Процессы", "Processes", "Procesos");
            Add(map, "Система", "System", "Sistema");
            Add(map, "Создание пакета LSTools Endpoint", "Create LSTools Endpoint package", "Crear paquete de LSTools Endpoint");
            Add(map, "Создать организацию…", "Create organization…", "Crear organización…");
            Add(map, "Включить сбор расширенных диагностических отчётов (Collector)", "Enable extended diagnostic report collection (Collector)", "Activar la recopilación de informes de diagnóstico ampliados (Collector)");
            Add(map, "Срок действия ключа пакета:", "Package key validity:", "Validez de la clave del paquete:");
            Add(map, "дней", "days", "días");
            Add(map, "Количество установок ограничено лицензией LSAdmin.", "The number of installations is limited by the LSAdmin license.", "El número de instalaciones está limitado por la licencia de LSAdmin.");
            Add(map, "Пакет подходит для домена, рабочей группы и RMM.", "The package supports domains, workgroups, and RMM.", "El paquete admite dominios, grupos de trabajo y RMM.");
            Add(map, "Создать пакет", "Create package", "Crear paquete");
            Add(map, "Создание пакета LSCS", "Create LSCS package", "Crear paquete LSCS");
            Add(map, "Порт LSCS", "LSCS port", "Puerto LSCS");
            Add(map, "Максимум сеансов", "Maximum sessions", "Máximo de sesiones");
            // Another key containing a line break. Separate entries for each of the two lines come
            // later, and their English wording of the second line differs from the text used here.
            Add(map, "TLS-сертификат будет создан непосредственно на сервере во время установки.\nSHA-256 появится в итоговом файле установки.", "The TLS certificate will be created directly on the server during installation.\nIts SHA-256 will appear in the installation result file.", "El certificado TLS se creará directamente en el servidor durante la instalación.\nSu SHA-256 aparecerá en el archivo de resultados de la instalación.");
            Add(map, "Настройка LSAdmin", "LSAdmin settings", "Configuración de LSAdmin");
            Add(map, "Подключение к LSHub", "LSHub connection", "Conexión a LSHub");
            Add(map, "Ключ администратора", "Administrator key", "Clave de administrador");
            Add(map, "SHA-256 сертификата", "Certificate SHA-256", "SHA-256 del certificado");
            Add(map, "Обновление, сек.", "Refresh, sec.", "Actualización, s");
            // Repeated with identical texts.
            Add(map, "Выбор сеанса Windows", "Select Windows session", "Seleccionar sesión de Windows");
            Add(map, "На терминальном сервере активно несколько пользователей. Выберите сеанс, к которому разрешено подключиться:", "Multiple users are active on the terminal server. Select the session you are allowed to connect to:", "Hay varios usuarios activos en el servidor de terminal. Seleccione la sesión a la que se permite conectar:");
            Add(map, "Подключиться", "Connect", "Conectar");
            Add(map, "Ожидание Endpoint и подключение к LSCS…", "Waiting for Endpoint and connecting to LSCS…", "Esperando al Endpoint y conectando a LSCS…");
            Add(map, "Устанавливается защищённый сквозной сеанс…", "Establishing a secure end-to-end session…", "Estableciendo una sesión segura de extremo a extremo…");
            Add(map, "Подключение не выполнено.", "Connection failed.", "No se pudo conectar.");
            Add(map, "Соединение потеряно. Переподключение этой вкладки…", "Connection lost. Reconnecting this tab…", "Conexión perdida. Reconectando esta pestaña…");
            Add(map, "Соединение потеряно. Выполняется независимое переподключение…", "Connection lost. Reconnecting this session independently…", "Conexión perdida. Reconectando esta sesión de forma independiente…");
            Add(map, "Переподключение не выполнено. Следующая попытка…", "Reconnection failed. Trying again…", "La reconexión falló. Reintentando…");
            Add(map, "Не удалось создать новый сеанс. Следующая попытка…", "Could not create a new session. Trying again…", "No se pudo crear una nueva sesión. Reintentando…");
            Add(map, "Не удалось восстановить соединение этой вкладки.", "Could not restore the connection for this tab.", "No se pudo restaurar la conexión de esta pestaña.");
            Add(map, "Соединение этой вкладки остановлено.", "This tab connection has stopped.", "La conexión de esta pestaña se ha detenido.");
            Add(map, "Повторить подключение", "Retry connection", "Reintentar conexión");
            Add(map, "Повторное подключение этой вкладки…", "Reconnecting this tab…", "Reconectando esta pestaña…");
            Add(map, "Соединение потеряно; создан новый защищённый сеанс.", "Connection lost; a new secure session was created.", "Conexión perdida; se creó una nueva sesión segura.");
            // This key differs from a later one only in its closing words, so the two are separate
            // entries and each matches only its own exact text.
            Add(map, "Endpoint ещё не передал ключ шифрования. Обновите Endpoint и повторите подключение.", "Endpoint has not provided its encryption key yet. Update Endpoint and retry.", "Endpoint aún no ha proporcionado su clave de cifrado. Actualice Endpoint y vuelva a intentarlo.");
            Add(map, "LSCS не настроен для этой организации.", "LSCS is not configured for this organization.", "LSCS no está configurado para esta organización.");
            Add(map, "Неизвестный режим сеанса.", "Unknown session mode.", "Modo de sesión desconocido.");
            Add(map, "Экран: ожидание первого кадра.", "Screen: waiting for the first frame.", "Pantalla: esperando el primer fotograma.");
            Add(map, "Защищённый экран Windows: сначала нажмите Ctrl+Alt+Del.", "Secure Windows screen: press Ctrl+Alt+Del first.", "Pantalla segura de Windows: pulse primero Ctrl+Alt+Supr.");
            Add(map, "Автобуфер: ожидание", "Auto clipboard: waiting", "Portapapeles automático: esperando");
            Add(map, "Автобуфер: ошибка", "Auto clipboard: error", "Portapapeles automático: error");
            Add(map, "Буфер обмена: ожидание результата Ctrl+C на Endpoint…", "Clipboard: waiting for Ctrl+C result from Endpoint…", "Portapapeles: esperando el resultado de Ctrl+C del Endpoint…");
            Add(map, "Endpoint отправляет Ctrl+Alt+Del в выбранный сеанс Windows…", "Endpoint is sending Ctrl+Alt+Del to the selected Windows session…", "Endpoint está enviando Ctrl+Alt+Supr a la sesión de Windows seleccionada…");
            // Redefined further down with slightly different Spanish wording, which is the text
            // actually served.
            Add(map, "Управление: команда отправляется в Endpoint…", "Control: sending command to Endpoint…", "Control: enviando el comando al Endpoint…");
            Add(map, "Изменён", "Modified", "Modificado");
            Add(map, "CPU, сек", "CPU, sec", "CPU, s");
            Add(map, "Вставить локальный текст", "Paste local text", "Pegar texto local");
            Add(map, "Скопировать текст локально", "Copy text locally", "Copiar texto localmente");
            Add(map, "Скопировать файлы с Endpoint", "Copy files from Endpoint", "Copiar archivos desde Endpoint");
            Add(map, "Отправить локальные файлы", "Send local files", "Enviar archivos locales");
            Add(map, "Ключ подписи пакетов LSAdmin", "LSAdmin package signing key", "Clave de firma de paquetes de LSAdmin");
            Add(map, "Идентификатор ключа", "Key identifier", "Identificador de clave");
            Add(map, "Экспортировать…", "Export…", "Exportar…");
            Add(map, "Импортировать…", "Import…", "Importar…");
            Add(map, "HTTPS-хранилище пакетов Synology", "Synology HTTPS package storage", "Almacenamiento HTTPS de paquetes Synology");
            Add(map, "URL папки WebDAV", "WebDAV folder URL", "URL de la carpeta WebDAV");
            Add(map, "Пользователь записи", "Write user", "Usuario de escritura");
            Add(map, "Добавление подписанного пакета", "Add signed package", "Añadir paquete firmado");
            Add(map, "Файл", "File", "Archivo");
            Add(map, "Обзор…", "Browse…", "Examinar…");
            Add(map, "Установщик EXE", "EXE installer", "Instalador EXE");
            Add(map, "Установщик MSI", "MSI installer", "Instalador MSI");
            Add(map, "Сертификат CER/CRT", "CER/CRT certificate", "Certificado CER/CRT");
            Add(map, "Драйверы в ZIP", "Drivers in ZIP", "Controladores en ZIP");
            Add(map, "Файл RDP на общий рабочий стол", "RDP file on the public desktop", "Archivo RDP en el escritorio público");
            Add(map, "Копирование файла без запуска", "Copy file without running", "Copiar archivo sin ejecutar");
            Add(map, "Обновление LSTools Endpoint", "LSTools Endpoint update", "Actualización de LSTools Endpoint");
            Add(map, "Тихая установка", "Silent installation", "Instalación silenciosa");
            Add(map, "Тихая установка (всегда)", "Silent installation (always)", "Instalación silenciosa (siempre)");
            Add(map, "Режим", "Mode", "Modo");
            Add(map, "Стандартный /quiet", "Standard /quiet", "Estándar /quiet");
            Add(map, "Свои параметры", "Custom parameters", "Parámetros personalizados");
            Add(map, "Аргументы установки", "Installation arguments", "Argumentos de instalación");
            Add(map, "Хранилище сертификата", "Certificate store", "Almacén de certificados");
            Add(map, "Путь / имя назначения", "Destination path / name", "Ruta / nombre de destino");
            Add(map, "Архитектура", "Architecture", "Arquitectura");
            Add(map, "Любая", "Any", "Cualquiera");
            Add(map, "Перезагрузка", "Reboot", "Reinicio");
            Add(map, "Не выполнять", "Do not perform", "No realizar");
            Add(map, "Сообщить администратору", "Notify administrator", "Notificar al administrador");
            Add(map, "Загрузить и добавить", "Upload and add", "Cargar y añadir");
            Add(map, "Назначение пакета:", "Package assignment:", "Asignación del paquete:");
            Add(map, "Без организации", "No organization", "Sin organización");
            Add(map, "Пароль PFX/P12:", "PFX/P12 password:", "Contraseña PFX/P12:");
            Add(map, "Данные, полученные от Endpoint", "Data received from Endpoint", "Datos recibidos del Endpoint");
            Add(map, "Вошедший пользователь", "Signed-in user", "Usuario conectado");
            Add(map, "IPv4-адреса", "IPv4 addresses", "Direcciones IPv4");
            Add(map, "Не подтверждён", "Not confirmed", "No confirmado");
            Add(map, "Редактируемые данные LSAdmin", "Editable LSAdmin data", "Datos editables de LSAdmin");
            Add(map, "Понятное имя", "Display name", "Nombre descriptivo");
            Add(map, "Примечание", "Notes", "Notas");
            Add(map, "Открыть отчёты", "Open reports", "Abrir informes");
            Add(map, "Назначение устройства", "Device assignment", "Asignación de dispositivo");
            Add(map, "Группа / подгруппа", "Group / subgroup", "Grupo / subgrupo");
            Add(map, "Без группы", "No group", "Sin grupo");
            Add(map, "Перемещение устройств", "Move devices", "Mover dispositivos");
            Add(map, "Переместить", "Move", "Mover");
            Add(map, "Избранные", "Favorites", "Favoritos");
            Add(map, "Недавно открытые", "Recently opened", "Abiertos recientemente");
            Add(map, "Серверы", "Servers", "Servidores");
            Add(map, "Мало места на диске", "Low disk space", "Poco espacio en disco");
            Add(map, "Деактивированные", "Deactivated", "Desactivados");
            Add(map, "Сохранение фильтра", "Save filter", "Guardar filtro");
            Add(map, "Название фильтра:", "Filter name:", "Nombre del filtro:");
            Add(map, "Название организации:", "Organization name:", "Nombre de la organización:");
            Add(map, "Новая организация", "New organization", "Nueva organización");
            Add(map, "Новая группа", "New group", "Nuevo grupo");
            Add(map, "Новая подгруппа", "New subgroup", "Nuevo subgrupo");
            Add(map, "Переименование", "Rename", "Renombrar");
            Add(map, "Новое название:", "New name:", "Nuevo nombre:");
            Add(map, "Подтверждение удаления", "Confirm deletion", "Confirmar eliminación");
            Add(map, "LSHub не выполнил действие:", "LSHub could not complete the action:", "LSHub no pudo completar la acción:");
            Add(map, "Получено предупреждений:", "Warnings received:", "Advertencias recibidas:");
            Add(map, "Настройки сохранены.", "Settings saved.", "Configuración guardada.");
            // Repeats the first entry of the catalog with identical texts.
            Add(map, "Готово", "Ready", "Listo");
            // The key contains composite-format placeholders. The program must translate the
            // format string before filling in the values, because a filled-in message no longer
            // equals the key and comes back unchanged.
            Add(map, "Endpoint {0} загружен в хранилище. Доступно для обновления ПК: {1}. Выделите пакет и назначьте его.", "Endpoint {0} was uploaded to storage. Computers available for update: {1}. Select the package and assign it.", "Endpoint {0} se cargó en el almacenamiento. Equipos disponibles para actualizar: {1}. Seleccione el paquete y asígnelo.");
            Add(map, "Endpoint {0} загружен. Все активные ПК уже используют эту или более новую версию.", "Endpoint {0} was uploaded. All active computers already use this or a later version.", "Endpoint {0} se cargó. Todos los equipos activos ya usan esta versión o una posterior.");
            Add(map, "Endpoint из файла…", "Endpoint from file…", "Endpoint desde archivo…");
            Add(map, "Ручная загрузка обновления Endpoint", "Manual Endpoint update upload", "Carga manual de actualización de Endpoint");
            Add(map, "Установщики Endpoint", "Endpoint installers", "Instaladores de Endpoint");
            Add(map, "Все файлы", "All files", "Todos los archivos");
            Add(map, "Выберите один или два установщика Endpoint: x86 и/или x64.", "Select one or two Endpoint installers: x86 and/or x64.", "Seleccione uno o dos instaladores de Endpoint: x86 y/o x64.");
            // A single-placeholder format string. The translations keep the placeholder so that
            // formatting after translation still inserts the value.
            Add(map, "Выбрано несколько установщиков архитектуры {0}.", "More than one {0} installer was selected.", "Se seleccionó más de un instalador {0}.");
            Add(map, "Версии выбранных установщиков x86 и x64 не совпадают.", "The selected x86 and x64 installer versions do not match.", "Las versiones seleccionadas de los instaladores x86 y x64 no coinciden.");
            Add(map, "Подписать текущим ключом LSAdmin и загрузить в изолированное хранилище?", "Sign with the current LSAdmin key and upload to isolated storage?", "¿Firmar con la clave actual de LSAdmin y cargar en el almacenamiento aislado?");
            // Two placeholders, kept in the same order in every language, so the same arguments
            // work with any of the three texts.
            Add(map, "Ручная загрузка Endpoint завершена. Загружено: {0}; уже было в хранилище: {1}.", "Manual Endpoint upload completed. Uploaded: {0}; already in storage: {1}.", "Carga manual de Endpoint completada. Cargados: {0}; ya estaban en el almacenamiento: {1}.");
            Add(map, "Не удалось загрузить Endpoint из файла:", "Failed to upload Endpoint from file:", "No se pudo cargar Endpoint desde el archivo:");
            Add(map, "Управление", "Control", "Control");
            Add(map, "Просмотр", "View", "Ver");
            Add(map, "Файлы", "Files", "Archivos");
            Add(map, "Терминал", "Terminal", "Terminal");
            Add(map, "Диспетчер задач", "Task manager", "Administrador de tareas");
            Add(map, "Доступны для подключения", "Available for connection", "Disponibles para conectar");
            Add(map, "Не в сети или статус неизвестен", "Offline or status unknown", "Sin conexión o estado desconocido");
            Add(map, "ДОСТУПЕН", "AVAILABLE", "DISPONIBLE");
            Add(map, "НЕ В СЕТИ", "OFFLINE", "SIN CONEXIÓN");
            Add(map, "ДЕАКТИВИРОВАН", "DEACTIVATED", "DESACTIVADO");
            Add(map, "Управление экраном", "Screen control", "Control de pantalla");
            Add(map, "Просмотр экрана", "Screen view", "Vista de pantalla");
            Add(map, "Режим: управление", "Mode: control", "Modo: control");
            Add(map, "Режим: просмотр", "Mode: view", "Modo: vista");
            Add(map, "Только просмотр", "View only", "Solo ver");
            Add(map, "Файловый менеджер", "File manager", "Administrador de archivos");
            Add(map, "Командная строка", "Command line", "Línea de comandos");
            Add(map, "Удалённый диспетчер задач", "Remote task manager", "Administrador de tareas remoto");
            Add(map, "Переместить в группу…", "Move to group…", "Mover al grupo…");
            Add(map, "Карточка устройства", "Device card", "Ficha del dispositivo");
            Add(map, "Отчёты устройства", "Device reports", "Informes del dispositivo");
            Add(map, "Отображение:", "Display:", "Vista:");
            Add(map, "Значки", "Cards", "Tarjetas");
            Add(map, "Таблица", "Table", "Tabla");
            Add(map, "Монитор:", "Monitor:", "Monitor:");
            Add(map, "Разрешение:", "Resolution:", "Resolución:");
            Add(map, "Передача:", "Transfer:", "Transmisión:");
            Add(map, "Автобуфер", "Auto clipboard", "Portapapeles automático");
            Add(map, "Получение списка мониторов…", "Loading monitor list…", "Cargando la lista de monitores…");
            Add(map, "Повторить", "Retry", "Reintentar");
            Add(map, "Экран Endpoint недоступен.", "The Endpoint screen is unavailable.", "La pantalla del Endpoint no está disponible.");
            Add(map, "Endpoint не вернул доступных мониторов.", "Endpoint did not return any available monitors.", "Endpoint no devolvió ningún monitor disponible.");
            Add(map, "На Endpoint нет активного пользовательского сеанса Windows. Выполните вход локально или по RDP и повторите попытку.", "There is no active signed-in Windows session on the Endpoint. Sign in locally or through RDP and retry.", "No hay una sesión activa de Windows en el Endpoint. Inicie sesión localmente o por RDP y vuelva a intentarlo.");
            Add(map, "Endpoint не смог открыть активный пользовательский сеанс. Проверьте, что служба LSTools Endpoint работает от имени Local System.", "Endpoint could not open the active user session. Verify that the LSTools Endpoint service runs as Local System.", "Endpoint no pudo abrir la sesión de usuario activa. Compruebe que el servicio LSTools Endpoint se ejecuta como Local System.");
            // A format string with one placeholder. The key must be looked up before the version
            // value is inserted.
            Add(map, "В LSAdmin доступен Endpoint {0}, но он ещё не полностью загружен в хранилище. Нажмите здесь, чтобы загрузить пакеты x86/x64.", "Endpoint {0} is included with LSAdmin but is not fully uploaded to storage. Click here to upload the x86/x64 packages.", "Endpoint {0} está incluido con LSAdmin, pero aún no se ha cargado por completo en el almacenamiento. Haga clic aquí para cargar los paquetes x86/x64.");
            Add(map, "Проверка версии", "Verifying version", "Verificando versión");
            Add(map, "Версия не подтверждена", "Version not confirmed", "Versión no confirmada");
            Add(map, "Обновлено", "Updated", "Actualizado");
            Add(map, "Установщик завершился. Ожидается запуск службы и подтверждение новой версии Endpoint.", "The installer completed. Waiting for the service to start and confirm the new Endpoint version.", "El instalador terminó. Esperando que el servicio se inicie y confirme la nueva versión de Endpoint.");
            Add(map, "Установщик завершился, но Endpoint всё ещё сообщает старую версию. Проверьте службу и журнал Endpoint.", "The installer completed, but Endpoint still reports the old version. Check the Endpoint service and log.", "El instalador terminó, pero Endpoint sigue informando la versión anterior. Compruebe el servicio y el registro de Endpoint.");
            Add(map, "Качество:", "Quality:", "Calidad:");
            Add(map, "Масштаб:", "Scale:", "Escala:");
            // The key is the same in Russian and English, but the Spanish text differs. A source
            // of this text with current es therefore changes, while ru and en leave it as is.
            Add(map, "Ctrl+Alt+Del", "Ctrl+Alt+Del", "Ctrl+Alt+Supr");
            Add(map, "Блокировать мышь и клавиатуру", "Block local mouse and keyboard", "Bloquear ratón y teclado locales");
            Add(map, "Скрыть экран", "Privacy screen", "Pantalla de privacidad");
            Add(map, "Загрузить →", "Upload →", "Subir →");
            Add(map, "← Скачать", "← Download", "← Descargar");
            Add(map, "Новая папка", "New folder", "Nueva carpeta");
            Add(map, "Переименовать", "Rename", "Renombrar");
            Add(map, "Сохранить шаблон", "Save template", "Guardar plantilla");
            Add(map, "Журнал результатов", "Results log", "Registro de resultados");
            Add(map, "Выполнить", "Run", "Ejecutar");
            Add(map, "Процесс", "Process", "Proceso");
            Add(map, "Память", "Memory", "Memoria");
            Add(map, "Сеанс", "Session", "Sesión");
            Add(map, "Завершить процесс", "End process", "Finalizar proceso");
            Add(map, "Прочитать с Endpoint", "Read from Endpoint", "Leer desde Endpoint");
            Add(map, "Отправить текст на Endpoint", "Send text to Endpoint", "Enviar texto al Endpoint");
            Add(map, "Вставить локальный текст", "Paste local text", "Pegar texto local");
            Add(map, "Скопировать текст локально", "Copy text locally", "Copiar texto localmente");
            Add(map, "Скопировать файлы с Endpoint", "Copy files from Endpoint", "Copiar archivos desde Endpoint");
            Add(map, "Отправить локальные файлы", "Send local files", "Enviar archivos locales");
            Add(map, "Сохранить отчёт", "Save report", "Guardar informe");
            Add(map, "Shell:Startup", "Shell:Startup", "Shell:Startup");
            Add(map, "Очистить DNS-кэш", "Clear DNS cache", "Vaciar caché DNS");
            Add(map, "Открыта папка автозагрузки текущего пользователя", "The current user's Startup folder is open", "La carpeta Inicio del usuario actual está abierta");
            Add(map, "Очистка DNS-кэша запущена с запросом прав администратора", "DNS cache cleanup started with an administrator prompt", "Se inició la limpieza de la caché DNS con una solicitud de administrador");
            Add(map, "Очистка DNS-кэша отменена пользователем", "DNS cache cleanup was cancelled by the user", "El usuario canceló la limpieza de la caché DNS");
            Add(map, "CMD (администратор)", "CMD (administrator)", "CMD (administrador)");
            Add(map, "PowerShell (администратор)", "PowerShell (administrator)", "PowerShell (administrador)");
            Add(map, "Запросов:", "Requests:", "Solicitudes:");
            Add(map, "Трассировка", "Trace route", "Trazado de ruta");
            Add(map, "Внешний IP", "Public IP", "IP pública");
            Add(map, "Очистить окно", "Clear output", "Limpiar salida");
            // Redefined further down with a Spanish text that uses different wording, and that
            // later Spanish text is the one served.
            Add(map, "Диагностика Windows и управление учётными записями", "Windows diagnostics and account management", "Diagnóstico de Windows y gestión de cuentas");
            Add(map, "LSTools — сведения о системе", "LSTools — system information", "LSTools — información del sistema");
            Add(map, "Сформировано:", "Generated:", "Generado:");
            Add(map, "Имя ПК:", "Computer name:", "Nombre del equipo:");
            Add(map, "Домен:", "Domain:", "Dominio:");
            Add(map, "Разрядность ОС:", "OS architecture:", "Arquitectura del SO:");
            Add(map, "Разрядность процесса:", "Process architecture:", "Arquitectura del proceso:");
            Add(map, "Время работы:", "Uptime:", "Tiempo de actividad:");
            Add(map, "ОС:", "OS:", "SO:");
            Add(map, "Версия:", "Version:", "Versión:");
            Add(map, "Сборка:", "Build:", "Compilación:");
            Add(map, "ошибка чтения", "read error", "error de lectura");
            Add(map, "ошибка", "error", "error");
            Add(map, "Диски:", "Drives:", "Unidades:");
            Add(map, "Сетевые интерфейсы:", "Network interfaces:", "Interfaces de red:");
            Add(map, "Шлюз:", "Gateway:", "Puerta de enlace:");
            Add(map, "ВНИМАНИЕ: свободно менее 10%", "WARNING: less than 10% free", "ADVERTENCIA: menos del 10% libre");
            Add(map, "Отключён", "Down", "Inactivo");
            Add(map, "Активен", "Up", "Activo");
            Add(map, "Неизвестно", "Unknown", "Desconocido");
            Add(map, "Пример: 192.168.1.0/24. До 1024 адресов; MAC определяется только в локальном сетевом сегменте.", "Example: 192.168.1.0/24. Up to 1024 addresses; MAC is detected only in the local network segment.", "Ejemplo: 192.168.1.0/24. Hasta 1024 direcciones; la MAC solo se detecta en el segmento de red local.");
            Add(map, "Журнал Security не открывается автоматически: для него обычно нужны повышенные права.", "The Security log is not opened automatically; elevated privileges are usually required.", "El registro Security no se abre automáticamente; normalmente requiere privilegios elevados.");
            Add(map, "Управление обратимо: отключённые записи сохраняются в резерве LSTools.", "Changes are reversible: disabled entries are kept in the LSTools backup.", "Los cambios son reversibles: las entradas desactivadas se guardan en la copia de LSTools.");
            Add(map, "Только просмотр текущего компьютера. Изменение пользователей в preview отключено.", "Read-only view of the current computer. User changes are disabled in preview.", "Vista de solo lectura del equipo actual. Los cambios de usuario están desactivados en la versión preliminar.");
            Add(map, "Вне домена: укажите контроллер (например dc01.example.local или 192.168.1.10), подключитесь и затем ищите любого пользователя.", "Outside the domain: specify a controller (for example dc01.example.local or 192.168.1.10), connect, and then search for any user.", "Fuera del dominio: indique un controlador (por ejemplo dc01.example.local o 192.168.1.10), conéctese y busque cualquier usuario.");
            Add(map, "Подключение: текущая учётная запись Windows", "Connection: current Windows account", "Conexión: cuenta actual de Windows");
            Add(map, "Введите DOMAIN\\user или user@example.local. Данные используются для текущего сеанса подключения и не сохраняются на диске.", "Enter DOMAIN\\user or user@example.local. The credentials are used for the current connection session and are not saved to disk.", "Introduzca DOMAIN\\user o user@example.local. Las credenciales se usan en la sesión actual y no se guardan en el disco.");
            Add(map, "ПРОВЕРКА ДОМЕННОЙ УЧЁТНОЙ ЗАПИСИ", "DOMAIN ACCOUNT CHECK", "COMPROBACIÓN DE CUENTA DE DOMINIO");
            Add(map, "Имя:", "Name:", "Nombre:");
            Add(map, "Логин:", "Logon name:", "Nombre de inicio de sesión:");
            Add(map, "Область поиска:", "Search scope:", "Ámbito de búsqueda:");
            Add(map, "Расположение:", "Location:", "Ubicación:");
            Add(map, "Статус:", "Status:", "Estado:");
            Add(map, "Блокировка:", "Lockout:", "Bloqueo:");
            Add(map, "Ошибок пароля:", "Bad password attempts:", "Intentos de contraseña fallidos:");
            Add(map, "Последняя ошибка пароля:", "Last bad password attempt:", "Último intento de contraseña fallido:");
            Add(map, "Время блокировки:", "Lockout time:", "Hora del bloqueo:");
            Add(map, "Пароль изменён:", "Password changed:", "Contraseña cambiada:");
            Add(map, "Пароль истекает:", "Password expires:", "La contraseña caduca:");
            Add(map, "До окончания пароля:", "Password time remaining:", "Tiempo restante de la contraseña:");
            Add(map, "Срок учётной записи:", "Account expiration:", "Caducidad de la cuenta:");
            Add(map, "Учётная запись создана:", "Account created:", "Cuenta creada:");
            Add(map, "Последний вход:", "Last logon:", "Último inicio de sesión:");
            Add(map, "Неактивность:", "Inactivity:", "Inactividad:");
            Add(map, "Источник:", "Source:", "Origen:");
            Add(map, "ПРЕДУПРЕЖДЕНИЯ:", "WARNINGS:", "ADVERTENCIAS:");
            Add(map, "Группа", "Group", "Grupo");
            Add(map, "Риск/роль", "Risk/role", "Riesgo/rol");
            Add(map, "Прямое членство", "Direct membership", "Pertenencia directa");
            Add(map, "Эффективное/вложенное", "Effective/nested", "Efectiva/anidada");
            Add(map, "Привилегированная", "Privileged", "Privilegiada");
            Add(map, "Обычная", "Standard", "Estándar");
            Add(map, "ГРУППЫ И ИСТОЧНИКИ ПРАВ:", "GROUPS AND PERMISSION SOURCES:", "GRUPOS Y ORÍGENES DE PERMISOS:");
            Add(map, "ПРИВИЛЕГИРОВАННАЯ", "PRIVILEGED", "PRIVILEGIADA");
            Add(map, "Учётная запись не найдена.", "Account not found.", "No se encontró la cuenta.");
            Add(map, "Найдено несколько учётных записей. Уточните логин или UPN:", "Multiple accounts were found. Specify the logon name or UPN:", "Se encontraron varias cuentas. Especifique el nombre de inicio de sesión o UPN:");
            Add(map, "Ошибка проверки:", "Check error:", "Error de comprobación:");
            Add(map, "Активна", "Active", "Activa");
            Add(map, "Отключена", "Disabled", "Desactivada");
            Add(map, "Срок действия истёк", "Expired", "Caducada");
            Add(map, "Заблокирована", "Locked", "Bloqueada");
            Add(map, "Не заблокирована", "Not locked", "No bloqueada");
            Add(map, "Требуется смена при следующем входе", "Must change at next logon", "Debe cambiarse en el próximo inicio de sesión");
            Add(map, "Пароль истёк", "Password expired", "Contraseña caducada");
            Add(map, "Пароль не истекает", "Password never expires", "La contraseña no caduca");
            Add(map, "Действующий; точный срок зависит от политики домена", "Valid; exact lifetime depends on domain policy", "Válida; la duración exacta depende de la directiva del dominio");
            Add(map, "без ограничения", "unlimited", "sin límite");
            Add(map, "нет данных", "no data", "sin datos");
            Add(map, "не истекает", "does not expire", "no caduca");
            Add(map, "смена при следующем входе", "change at next logon", "cambiar en el próximo inicio de sesión");
            Add(map, "lastLogonTimestamp — реплицируемое приблизительное значение", "lastLogonTimestamp — replicated approximate value", "lastLogonTimestamp — valor aproximado replicado");
            Add(map, "Обнаружено членство в привилегированной или административной группе.", "Membership in a privileged or administrative group was detected.", "Se detectó pertenencia a un grupo privilegiado o administrativo.");
            Add(map, "Полные эффективные права зависят от ACL объектов, делегирования и локальных политик. Здесь показаны источники прав через группы.", "Full effective permissions depend on object ACLs, delegation, and local policies. This report shows group-based permission sources.", "Los permisos efectivos completos dependen de las ACL de objetos, la delegación y las directivas locales. Este informe muestra los orígenes de permisos basados en grupos.");
            Add(map, "Не удалось определить основную группу пользователя.", "The user's primary group could not be determined.", "No se pudo determinar el grupo principal del usuario.");
            Add(map, "Внешний IPv4:", "Public IPv4:", "IPv4 pública:");
            Add(map, "резервный источник", "fallback source", "fuente alternativa");
            Add(map, "Не удалось определить внешний IP:", "Could not determine the public IP:", "No se pudo determinar la IP pública:");
            Add(map, "Проверьте доступ в интернет, настройки прокси и фильтрацию HTTPS.", "Check internet access, proxy settings, and HTTPS filtering.", "Compruebe el acceso a Internet, la configuración del proxy y el filtrado HTTPS.");
            Add(map, "Ошибка:", "Error:", "Error:");
            Add(map, "Подсеть CIDR:", "CIDR subnet:", "Subred CIDR:");
            Add(map, "Сканировать", "Scan", "Escanear");
            Add(map, "Остановить", "Stop", "Detener");
            Add(map, "Определить подсеть", "Detect subnet", "Detectar subred");
            Add(map, "Новый пользователь", "New user", "Nuevo usuario");
            Add(map, "Изменить пользователя", "Edit user", "Editar usuario");
            Add(map, "Название профиля:", "Profile name:", "Nombre del perfil:");
            Add(map, "Имя пользователя:", "Username:", "Nombre de usuario:");
            Add(map, "Домен/компьютер:", "Domain/computer:", "Dominio/equipo:");
            Add(map, "Учётные данные Active Directory", "Active Directory credentials", "Credenciales de Active Directory");
            Add(map, "Профили подключений", "Connection profiles", "Perfiles de conexión");
            Add(map, "Новое подключение", "New connection", "Nueva conexión");
            Add(map, "Изменить подключение", "Edit connection", "Editar conexión");
            Add(map, "Импорт", "Import", "Importar");
            Add(map, "Экспорт", "Export", "Exportar");
            Add(map, "Подключения", "Connections", "Conexiones");
            Add(map, "Пользователи", "Users", "Usuarios");
            Add(map, "Новый профиль", "New profile", "Nuevo perfil");
            Add(map, "Импортировать профили", "Import profiles", "Importar perfiles");
            Add(map, "Экспортировать профили", "Export profiles", "Exportar perfiles");
            Add(map, "Выход", "Exit", "Salir");
            Add(map, "Разблокировка", "Unlock", "Desbloqueo");
            Add(map, "Создать мастер-пароль", "Create master password", "Crear contraseña maestra");
            Add(map, "Сменить пароль", "Change password", "Cambiar contraseña");
            Add(map, "Проверка подключения", "Connection check", "Comprobación de conexión");
            Add(map, "Статус", "Status", "Estado");
            Add(map, "Компьютер", "Computer", "Equipo");
            Add(map, "Описание", "Description", "Descripción");
            Add(map, "Тип", "Type", "Tipo");
            Add(map, "Действие", "Action", "Acción");
            // Both this entry and the next are redefined further down with different Spanish
            // words. With current es, "Включить" gives "Habilitar", not the Spanish text given
            // here.
            Add(map, "Включить", "Enable", "Activar");
            Add(map, "Отключить", "Disable", "Desactivar");
            Add(map, "Лицензирование", "Licensing", "Licencia");
            Add(map, "Пробный период завершён", "Trial period has ended", "El período de prueba ha finalizado");
            Add(map, "Для дальнейшего запуска приложения требуется действующая лицензия.", "A valid license is required to continue using the application.", "Se requiere una licencia válida para seguir usando la aplicación.");
            Add(map, "Ознакомьтесь с полным текстом. После заполнения данных можно начать 7-дневный пробный период или ввести лицензионный ключ.", "Read the full text. After entering your details, you can start a 7-day trial or enter a license key.", "Lea el texto completo. Después de introducir sus datos, puede iniciar una prueba de 7 días o introducir una clave de licencia.");
            Add(map, "Я прочитал(а) и принимаю условия публичной оферты версии", "I have read and accept the public offer, version", "He leído y acepto la oferta pública, versión");
            Add(map, "Подтверждаю полномочия действовать от имени указанного владельца лицензии", "I confirm that I am authorized to act on behalf of the specified license owner", "Confirmo que estoy autorizado a actuar en nombre del titular de la licencia indicado");
            Add(map, "Укажите имя и корректный e-mail, затем установите обе отметки.", "Enter a name and a valid e-mail address, then select both check boxes.", "Introduzca un nombre y un correo electrónico válido y marque ambas casillas.");
            Add(map, "Введите полный лицензионный ключ.", "Enter the complete license key.", "Introduzca la clave de licencia completa.");
            Add(map, "Подпись полученной лицензии не прошла проверку.", "The received license signature could not be verified.", "No se pudo verificar la firma de la licencia recibida.");
            Add(map, "Пробный период активирован. Полный функционал доступен в течение 7 дней.", "The trial is active. Full functionality is available for 7 days.", "La prueba está activa. Todas las funciones están disponibles durante 7 días.");
            Add(map, "Дата окончания:", "Expiration date:", "Fecha de finalización:");
            Add(map, "Лицензия заблокирована или срок её действия истёк. Обратитесь к администратору для продления.", "The license is blocked or has expired. Contact the administrator to renew it.", "La licencia está bloqueada o ha caducado. Póngase en contacto con el administrador para renovarla.");
            Add(map, "Лицензионный ключ не найден.", "License key not found.", "No se encontró la clave de licencia.");
            Add(map, "Лимит активаций этого ключа исчерпан.", "The activation limit for this key has been reached.", "Se ha alcanzado el límite de activaciones de esta clave.");
            Add(map, "Этот компьютер уже активирован. Выполните проверку лицензии.", "This computer is already activated. Run the license check.", "Este equipo ya está activado. Ejecute la comprobación de licencia.");
            Add(map, "Слишком много попыток. Повторите позже.", "Too many attempts. Try again later.", "Demasiados intentos. Inténtelo más tarde.");
            Add(map, "Сервер лицензирования отклонил запрос.", "The licensing server rejected the request.", "El servidor de licencias rechazó la solicitud.");
            Add(map, "Пробный период на этом компьютере уже был зарегистрирован.", "The trial has already been registered on this computer.", "La prueba ya se ha registrado en este equipo.");
            Add(map, "Семидневный пробный период завершён.", "The 7-day trial period has expired.", "El período de prueba de 7 días ha finalizado.");
            Add(map, "Регистрация и лицензирование LSAdmin не завершены. Открыть окно регистрации снова?", "LSAdmin registration and licensing are incomplete. Reopen the registration window?", "El registro y la licencia de LSAdmin no se han completado. ¿Desea volver a abrir la ventana de registro?");
            Add(map, "До успешной активации или запуска пробного периода мастер будет предложен при каждом запуске LSAdmin.", "Until activation or the trial starts successfully, the wizard will be offered every time LSAdmin starts.", "Hasta que la activación o la prueba se inicien correctamente, el asistente se ofrecerá cada vez que se inicie LSAdmin.");
            Add(map, "Экран входа Windows", "Windows sign-in screen", "Pantalla de inicio de sesión de Windows");
            Add(map, "введите учётные данные в стандартные поля Windows", "enter the credentials in the standard Windows fields", "introduzca las credenciales en los campos estándar de Windows");
            Add(map, "Endpoint не передал ни пользовательский сеанс, ни экран входа Windows. Обновите список устройств после следующей связи Endpoint.", "Endpoint reported neither a user session nor the Windows sign-in screen. Refresh the device list after the next Endpoint check-in.", "Endpoint no informó de una sesión de usuario ni de la pantalla de inicio de sesión de Windows. Actualice la lista de dispositivos después de la próxima conexión de Endpoint.");
            Add(map, "Создать", "Create", "Crear");
            // This entry and the next share the English text "Sign in" but differ in Spanish. A
            // source "Sign in" with current es therefore gives the Spanish text of whichever entry
            // the reverse scan meets first.
            Add(map, "Войти", "Sign in", "Iniciar sesión");
            Add(map, "Вход", "Sign in", "Inicio de sesión");
            Add(map, "Повтор:", "Repeat:", "Repetir:");
            Add(map, "Повторите:", "Repeat:", "Repetir:");
            Add(map, "Повторите пароль:", "Repeat password:", "Repita la contraseña:");
            Add(map, "Имя профиля:", "Profile name:", "Nombre del perfil:");
            Add(map, "Защита экспортируемого профиля", "Exported profile protection", "Protección del perfil exportado");
            Add(map, "Открытие профиля LSPortKnock", "Open LSPortKnock profile", "Abrir perfil de LSPortKnock");
            Add(map, "Первичная настройка администратора", "Initial administrator setup", "Configuración inicial del administrador");
            Add(map, "Вход администратора", "Administrator sign-in", "Inicio de sesión del administrador");
            Add(map, "Новое подключение", "New connection", "Nueva conexión");
            Add(map, "Изменение подключения", "Edit connection", "Editar conexión");
            Add(map, "Название:", "Name:", "Nombre:");
            Add(map, "Внешний адрес MikroTik:", "MikroTik public address:", "Dirección pública de MikroTik:");
            Add(map, "Порт RDP:", "RDP port:", "Puerto RDP:");
            Add(map, "Путь SMB:", "SMB path:", "Ruta SMB:");
            Add(map, "Пользователь RDP:", "RDP user:", "Usuario RDP:");
            Add(map, "Пароль RDP:", "RDP password:", "Contraseña RDP:");
            Add(map, "Пользователь SMB:", "SMB user:", "Usuario SMB:");
            Add(map, "Пароль SMB:", "SMB password:", "Contraseña SMB:");
            Add(map, "Пауза между шагами, мс:", "Delay between steps, ms:", "Pausa entre pasos, ms:");
            Add(map, "Таймаут пакета, мс:", "Packet timeout, ms:", "Tiempo de espera del paquete, ms:");
            Add(map, "Показывать пользователю терминальный сервер", "Show terminal server to the user", "Mostrar el servidor de terminal al usuario");
            Add(map, "Показывать пользователю общую папку", "Show shared folder to the user", "Mostrar la carpeta compartida al usuario");
            Add(map, "Выберите режим", "Select mode", "Seleccione el modo");
            Add(map, "Загрузить профиль", "Import profile", "Importar perfil");
            Add(map, "Выгрузить профиль", "Export profile", "Exportar perfil");
            Add(map, "Удалить профиль", "Delete profile", "Eliminar perfil");
            Add(map, "Имя подключения", "Connection name", "Nombre de conexión");
            Add(map, "Имя профиля", "Profile name", "Nombre del perfil");
            Add(map, "Подключения — администратор", "Connections — administrator", "Conexiones — administrador");
            Add(map, "LSPortKnock — профили", "LSPortKnock — profiles", "LSPortKnock — perfiles");
            // Several keys share the English text "Disabled" with different Spanish endings, so
            // the reverse lookup of that English word depends on which entry the scan meets first.
            Add(map, "Отключено", "Disabled", "Desactivado");
            Add(map, "Ошибка", "Error", "Error");
            Add(map, "Подтверждение", "Confirmation", "Confirmación");
            Add(map, "Сервер", "Server", "Servidor");
            Add(map, "Пользователи", "Users", "Usuarios");
            Add(map, "Параметры RDP", "RDP settings", "Configuración RDP");
            Add(map, "IP или DNS:", "IP or DNS:", "IP o DNS:");
            Add(map, "Группа:", "Group:", "Grupo:");
            Add(map, "Описание:", "Description:", "Descripción:");
            Add(map, "Активировать PortKnocking", "Enable PortKnocking", "Activar PortKnocking");
            Add(map, "По умолчанию", "Default", "Predeterminado");
            Add(map, "Полноэкранный режим", "Full-screen mode", "Modo de pantalla completa");
            Add(map, "Размер окна:", "Window size:", "Tamaño de ventana:");
            Add(map, "Локальные устройства и ресурсы:", "Local devices and resources:", "Dispositivos y recursos locales:");
            Add(map, "Буфер обмена", "Clipboard", "Portapapeles");
            Add(map, "Принтеры", "Printers", "Impresoras");
            Add(map, "Смарт-карты", "Smart cards", "Tarjetas inteligentes");
            Add(map, "COM-порты", "COM ports", "Puertos COM");
            Add(map, "Микрофон (запись звука)", "Microphone (audio recording)", "Micrófono (grabación de audio)");
            Add(map, "Воспроизводить удалённый звук", "Play remote audio", "Reproducir audio remoto");
            Add(map, "Административный сеанс (/admin)", "Administrative session (/admin)", "Sesión administrativa (/admin)");
            Add(map, "Локальные диски", "Local drives", "Unidades locales");
            Add(map, "Выберите диски:", "Select drives:", "Seleccione las unidades:");
            Add(map, "Диски, подключённые позднее", "Drives connected later", "Unidades conectadas posteriormente");
            Add(map, "Устройства видеозахвата", "Video capture devices", "Dispositivos de captura de vídeo");
            Add(map, "Другие поддерживаемые Plug-and-Play устройства", "Other supported Plug-and-Play devices", "Otros dispositivos Plug-and-Play compatibles");
            Add(map, "Устройства, подключённые позднее", "Devices connected later", "Dispositivos conectados posteriormente");
            Add(map, "Временные данные…", "Temporary credentials…", "Credenciales temporales…");
            Add(map, "Выборочный экспорт", "Selective export", "Exportación selectiva");
            Add(map, "Включить профили пользователей и пароли", "Include user profiles and passwords", "Incluir perfiles de usuario y contraseñas");
            Add(map, "Конфликт импорта", "Import conflict", "Conflicto de importación");
            Add(map, "Пропустить", "Skip", "Omitir");
            Add(map, "Заменить", "Replace", "Reemplazar");
            Add(map, "Создать копию", "Create copy", "Crear copia");
            Add(map, "Отмена импорта", "Cancel import", "Cancelar importación");
            Add(map, "Поиск:", "Search:", "Buscar:");
            Add(map, "Заблокировать", "Lock", "Bloquear");
            Add(map, "Профиль пользователя", "User profile", "Perfil de usuario");
            Add(map, "Клонировать", "Clone", "Clonar");
            Add(map, "Все группы", "All groups", "Todos los grupos");
            // Redefinition of an earlier key. Its Spanish text replaces the earlier one for every
            // lookup.
            Add(map, "Диагностика Windows и управление учётными записями", "Windows diagnostics and account management", "Diagnóstico de Windows y administración de cuentas");
            Add(map, "Локальные пользователи", "Local users", "Usuarios locales");
            Add(map, "Проверка доменной учётной записи", "Domain account check", "Comprobación de cuenta de dominio");
            Add(map, "Автозагрузка Windows", "Windows startup", "Inicio de Windows");
            Add(map, "Процессы и службы", "Processes and services", "Procesos y servicios");
            Add(map, "События Windows", "Windows events", "Eventos de Windows");
            Add(map, "Загрузить последние 200", "Load latest 200", "Cargar los últimos 200");
            Add(map, "Журнал:", "Log:", "Registro:");
            Add(map, "Экспорт карточки", "Export card", "Exportar ficha");
            Add(map, "Домен / Base DN:", "Domain / Base DN:", "Dominio / Base DN:");
            Add(map, "Контроллер домена:", "Domain controller:", "Controlador de dominio:");
            Add(map, "Карточка состояния", "Status card", "Ficha de estado");
            Add(map, "Группы и источники прав", "Groups and permission sources", "Grupos y fuentes de permisos");
            Add(map, "Процессы (просмотр)", "Processes (view only)", "Procesos (solo lectura)");
            Add(map, "Службы (просмотр, без управления)", "Services (view only)", "Servicios (solo lectura)");
            Add(map, "Локальные группы", "Local groups", "Grupos locales");
            Add(map, "Группа", "Group", "Grupo");
            Add(map, "Источник", "Source", "Origen");
            Add(map, "Риск/роль", "Risk/role", "Riesgo/rol");
            Add(map, "Подключение: текущая учётная запись Windows", "Connection: current Windows account", "Conexión: cuenta actual de Windows");
            Add(map, "Подключение не установлено", "Not connected", "Sin conexión");
            Add(map, "Заблокированные", "Locked accounts", "Cuentas bloqueadas");
            Add(map, "Отключённые", "Disabled accounts", "Cuentas deshabilitadas");
            Add(map, "Истёк срок учётной записи", "Expired accounts", "Cuentas caducadas");
            Add(map, "Истёк пароль", "Expired passwords", "Contraseñas caducadas");
            Add(map, "Неактивные", "Inactive accounts", "Cuentas inactivas");
            Add(map, "Пароль не истекает", "Password never expires", "La contraseña no caduca");
            Add(map, "Неактивность, дней:", "Inactive days:", "Días de inactividad:");
            Add(map, "Найти проблемные", "Find problem accounts", "Buscar cuentas problemáticas");
            Add(map, "Причины блокировки", "Lockout causes", "Causas del bloqueo");
            Add(map, "Административный режим", "Administrative mode", "Modo administrativo");
            Add(map, "Разблокировать", "Unlock", "Desbloquear");
            // These two assignments replace the earlier Spanish texts for the same keys. As a
            // result the Spanish word given earlier for "Включить" is no longer in the catalog
            // under that key, so a source equal to it is matched only by other entries that carry
            // the same word, such as "Активировать".
            Add(map, "Включить", "Enable", "Habilitar");
            Add(map, "Отключить", "Disable", "Deshabilitar");
            Add(map, "Смена пароля при входе", "Change password at logon", "Cambiar contraseña al iniciar sesión");
            Add(map, "Сбросить пароль", "Reset password", "Restablecer contraseña");
            Add(map, "Проблемные учётные записи", "Problem accounts", "Cuentas problemáticas");
            Add(map, "События блокировки", "Lockout events", "Eventos de bloqueo");
            Add(map, "Сначала подключитесь к указанному контроллеру домена.", "Connect to the specified domain controller first.", "Conéctese primero al controlador de dominio especificado.");
            Add(map, "Поиск проблемных доменных учётных записей…", "Searching for problem domain accounts…", "Buscando cuentas de dominio problemáticas…");
            Add(map, "Найдено проблемных учётных записей:", "Problem accounts found:", "Cuentas problemáticas encontradas:");
            Add(map, "Для чтения журналов контроллеров подключитесь с доменными учётными данными.", "Connect with domain credentials to read controller logs.", "Conéctese con credenciales de dominio para leer los registros de los controladores.");
            Add(map, "Сначала выберите и проверьте доменную учётную запись.", "Select and check a domain account first.", "Seleccione y compruebe primero una cuenta de dominio.");
            Add(map, "Чтение событий блокировки 4740 на контроллерах домена…", "Reading lockout event 4740 on domain controllers…", "Leyendo el evento de bloqueo 4740 en los controladores de dominio…");
            Add(map, "События блокировки 4740 не найдены или недоступны", "Lockout events 4740 were not found or are unavailable", "No se encontraron eventos de bloqueo 4740 o no están disponibles");
            Add(map, "Найдено событий блокировки:", "Lockout events found:", "Eventos de bloqueo encontrados:");
            Add(map, "Административный режим требует подключения с доменными учётными данными.", "Administrative mode requires a connection with domain credentials.", "El modo administrativo requiere una conexión con credenciales de dominio.");
            Add(map, "Административные операции изменяют Active Directory и записываются в локальный журнал. Включить режим?", "Administrative operations modify Active Directory and are written to a local audit log. Enable this mode?", "Las operaciones administrativas modifican Active Directory y se registran en un registro de auditoría local. ¿Activar este modo?");
            Add(map, "Включите административный режим и выберите пользователя.", "Enable administrative mode and select a user.", "Active el modo administrativo y seleccione un usuario.");
            Add(map, "Разблокировать учётную запись", "Unlock account", "Desbloquear cuenta");
            Add(map, "Включить учётную запись", "Enable account", "Habilitar cuenta");
            Add(map, "Отключить учётную запись", "Disable account", "Deshabilitar cuenta");
            Add(map, "Потребовать смену пароля при входе", "Require password change at logon", "Exigir cambio de contraseña al iniciar sesión");
            Add(map, "выполнено", "completed", "completado");
            Add(map, "Сброс пароля доменной учётной записи", "Reset domain account password", "Restablecer la contraseña de la cuenta de dominio");
            Add(map, "Новый пароль будет установлен для:", "The new password will be set for:", "La nueva contraseña se establecerá para:");
            Add(map, "Новый пароль:", "New password:", "Nueva contraseña:");
            Add(map, "Повторите пароль:", "Repeat password:", "Repita la contraseña:");
            Add(map, "Пароли не заполнены или не совпадают.", "Passwords are empty or do not match.", "Las contraseñas están vacías o no coinciden.");
            Add(map, "Состояние", "Status", "Estado");
            Add(map, "Последний вход", "Last logon", "Último inicio de sesión");
            Add(map, "Пароль", "Password", "Contraseña");
            Add(map, "Время", "Time", "Hora");
            Add(map, "Контроллер домена", "Domain controller", "Controlador de dominio");
            Add(map, "Компьютер-источник", "Source computer", "Equipo de origen");
            Add(map, "Инициатор", "Initiator", "Iniciador");
            Add(map, "Запись события", "Event record", "Registro de eventos");
            Add(map, "Подготовка…", "Preparing…", "Preparando…");
            Add(map, "Остановка…", "Stopping…", "Deteniendo…");
            Add(map, "Адрес должен содержать только имя хоста или IP-адрес, без https:// и пути.", "The address must contain only a host name or IP address, without https:// or a path.", "La dirección debe contener solo un nombre de host o una dirección IP, sin https:// ni ruta.");
            Add(map, "Для включённого LSCS укажите SHA-256 сертификата: 64 шестнадцатеричных символа.", "For an enabled LSCS, enter the certificate SHA-256: 64 hexadecimal characters.", "Para un LSCS habilitado, introduzca el SHA-256 del certificado: 64 caracteres hexadecimales.");
            Add(map, "Разрешите хотя бы один режим удалённой работы.", "Enable at least one remote-work mode.", "Habilite al menos un modo de trabajo remoto.");
            Add(map, "Блокировка локального ввода и чёрный экран доступны только вместе с управлением.", "Local input blocking and privacy screen are available only with control enabled.", "El bloqueo de entrada local y la pantalla de privacidad solo están disponibles con el control habilitado.");
            Add(map, "URL LSRelay должен начинаться с tls://, https:// или wss://.", "The LSRelay URL must start with tls://, https://, or wss://.", "La URL de LSRelay debe comenzar por tls://, https:// o wss://.");
            Add(map, "Для LSRelay укажите SHA-256 сертификата: 64 шестнадцатеричных символа.", "Enter the LSRelay certificate SHA-256: 64 hexadecimal characters.", "Introduzca el SHA-256 del certificado de LSRelay: 64 caracteres hexadecimales.");
            Add(map, "Для режима LSRelay укажите его URL.", "Enter the LSRelay URL for LSRelay mode.", "Introduzca la URL de LSRelay para el modo LSRelay.");
            Add(map, "Укажите прямой адрес LSCS или URL LSRelay.", "Enter a direct LSCS address or an LSRelay URL.", "Introduzca una dirección LSCS directa o una URL de LSRelay.");
            Add(map, "Оставьте видимым хотя бы один столбец.", "Leave at least one column visible.", "Deje visible al menos una columna.");
            // Redefined further down with the English text "Failed to create the organization:",
            // which replaces this one.
            Add(map, "Не удалось создать организацию:", "Failed to create organization:", "No se pudo crear la organización:");
            Add(map, "Сначала создайте организацию.", "Create an organization first.", "Cree primero una organización.");
            Add(map, "Сначала выберите или создайте организацию.", "Select or create an organization first.", "Seleccione o cree primero una organización.");
            Add(map, "Выберите организацию или группу в дереве слева.", "Select an organization or group in the tree on the left.", "Seleccione una organización o un grupo en el árbol de la izquierda.");
            Add(map, "Выберите строку организации верхнего уровня в дереве слева.", "Select a top-level organization row in the tree on the left.", "Seleccione una fila de organización de nivel superior en el árbol de la izquierda.");
            // Redefined further down with the English text "Failed to create the export:".
            Add(map, "Не удалось создать экспорт:", "Failed to create export:", "No se pudo crear la exportación:");
            Add(map, "Лимит лицензии LSAdmin исчерпан:", "The LSAdmin license limit has been reached:", "Se alcanzó el límite de la licencia LSAdmin:");
            Add(map, "активных Endpoint.", "active Endpoints.", "Endpoints activos.");
            Add(map, "Деактивируйте списанный или заменённый ПК, чтобы освободить место.", "Deactivate a retired or replaced computer to release a seat.", "Desactive un equipo retirado o sustituido para liberar una licencia.");
            Add(map, "Пакет создан. Он подходит для установки в домене, рабочей группе и через RMM.", "The package was created. It can be installed in a domain, workgroup, or through RMM.", "El paquete se creó. Puede instalarse en un dominio, grupo de trabajo o mediante RMM.");
            Add(map, "Выберите одно или несколько устройств.", "Select one or more devices.", "Seleccione uno o varios dispositivos.");
            Add(map, "Деактивированное устройство не получает диагностические запросы. Сначала восстановите его регистрацию.", "A deactivated device does not receive diagnostic requests. Restore its registration first.", "Un dispositivo desactivado no recibe solicitudes de diagnóstico. Restaure primero su registro.");
            Add(map, "Выберите устройство.", "Select a device.", "Seleccione un dispositivo.");
            Add(map, "Выберите один или несколько отчётов.", "Select one or more reports.", "Seleccione uno o varios informes.");
            Add(map, "LSHub не выполнил действие:", "LSHub could not complete the action:", "LSHub no pudo completar la acción:");
            Add(map, "LSAdmin уже запущен.", "LSAdmin is already running.", "LSAdmin ya se está ejecutando.");
            Add(map, "Не удалось начать удалённый сеанс.", "Failed to start the remote session.", "No se pudo iniciar la sesión remota.");
            Add(map, "Неизвестный режим сеанса.", "Unknown session mode.", "Modo de sesión desconocido.");
            Add(map, "Имя папки:", "Folder name:", "Nombre de la carpeta:");
            Add(map, "Новое имя:", "New name:", "Nuevo nombre:");
            Add(map, "Изменён", "Modified", "Modificado");
            Add(map, "Шаблон команды", "Command template", "Plantilla de comando");
            Add(map, "Название:", "Name:", "Nombre:");
            Add(map, "Завершить процесс", "End process", "Finalizar proceso");
            Add(map, "В локальном буфере обмена нет файлов.", "There are no files in the local clipboard.", "No hay archivos en el portapapeles local.");
            Add(map, "Передача папок через буфер пока не поддерживается. Используйте файловый менеджер.", "Folder transfer through the clipboard is not supported yet. Use the file manager.", "La transferencia de carpetas mediante el portapapeles aún no es compatible. Use el administrador de archivos.");
            Add(map, "Фоновая синхронизация буфера не выполнена", "Background clipboard synchronization failed", "Falló la sincronización del portapapeles en segundo plano");
            Add(map, "Буфер обмена Endpoint не обновлён", "The Endpoint clipboard was not updated", "El portapapeles del Endpoint no se actualizó");
            Add(map, "Получение буфера Endpoint не выполнено", "Failed to retrieve the Endpoint clipboard", "No se pudo obtener el portapapeles del Endpoint");
            Add(map, "Передача файлов в буфер Endpoint не выполнена", "Failed to send files to the Endpoint clipboard", "No se pudieron enviar archivos al portapapeles del Endpoint");
            Add(map, "Получение файлов из буфера Endpoint не выполнено", "Failed to receive files from the Endpoint clipboard", "No se pudieron recibir archivos del portapapeles del Endpoint");
            Add(map, "Endpoint не вернул временную папку буфера обмена.", "Endpoint did not return a temporary clipboard folder.", "Endpoint no devolvió una carpeta temporal del portapapeles.");
            Add(map, "Endpoint не передал доступных файлов.", "Endpoint did not provide any available files.", "Endpoint no proporcionó archivos disponibles.");
            Add(map, "Endpoint отправляет Ctrl+Alt+Del в выбранный сеанс Windows…", "Endpoint is sending Ctrl+Alt+Del to the selected Windows session…", "Endpoint está enviando Ctrl+Alt+Supr a la sesión de Windows seleccionada…");
            // Redefines an earlier key; its Spanish text is the one actually served.
            Add(map, "Управление: команда отправляется в Endpoint…", "Control: sending command to Endpoint…", "Control: enviando comando al Endpoint…");
            Add(map, "Windows пока не приняла Ctrl+Alt+Del. Сеанс", "Windows has not accepted Ctrl+Alt+Del yet. Session", "Windows aún no ha aceptado Ctrl+Alt+Supr. Sesión");
            Add(map, "диагностика отсутствует", "diagnostics unavailable", "diagnóstico no disponible");
            Add(map, "Endpoint получил команду, но Windows не переместила курсор. Сеанс", "Endpoint received the command, but Windows did not move the cursor. Session", "Endpoint recibió el comando, pero Windows no movió el cursor. Sesión");
            Add(map, "Пакеты с ожидающими или выполняемыми заданиями удалить нельзя.", "Packages with queued or running jobs cannot be deleted.", "No se pueden eliminar paquetes con tareas en cola o en ejecución.");
            Add(map, "Выберите один или несколько пакетов.", "Select one or more packages.", "Seleccione uno o varios paquetes.");
            Add(map, "Выберите один пакет в верхнем списке.", "Select one package in the upper list.", "Seleccione un paquete en la lista superior.");
            Add(map, "Файл выбранного пакета ещё не загружен в хранилище.", "The selected package file has not been uploaded to storage yet.", "El archivo del paquete seleccionado aún no se ha cargado en el almacenamiento.");
            Add(map, "Не удалось обновить развёртывание ПО:", "Failed to refresh software deployment:", "No se pudo actualizar el despliegue de software:");
            Add(map, "Не удалось добавить пакет:", "Failed to add package:", "No se pudo añadir el paquete:");
            Add(map, "Не удалось загрузить обновление Endpoint:", "Failed to upload the Endpoint update:", "No se pudo cargar la actualización de Endpoint:");
            Add(map, "Не удалось обновить список после удаления:", "Failed to refresh the list after deletion:", "No se pudo actualizar la lista después de la eliminación:");
            Add(map, "Не удалось создать задания:", "Failed to create jobs:", "No se pudieron crear las tareas:");
            Add(map, "Резервная копия ключа создана. Храните файл и пароль отдельно.", "The key backup was created. Store the file and password separately.", "Se creó la copia de seguridad de la clave. Guarde el archivo y la contraseña por separado.");
            Add(map, "Ключ импортирован. Идентификатор:", "Key imported. Identifier:", "Clave importada. Identificador:");
            Add(map, "Пароль должен содержать не менее 12 символов.", "The password must contain at least 12 characters.", "La contraseña debe contener al menos 12 caracteres.");
            Add(map, "Введите пароль.", "Enter the password.", "Introduzca la contraseña.");
            Add(map, "Пароли не совпадают.", "Passwords do not match.", "Las contraseñas no coinciden.");
            Add(map, "Выберите существующий файл.", "Select an existing file.", "Seleccione un archivo existente.");
            Add(map, "Укажите название и версию.", "Enter a name and version.", "Introduzca un nombre y una versión.");
            Add(map, "Для обновления Endpoint выберите архитектуру x86 или x64.", "Select x86 or x64 architecture for the Endpoint update.", "Seleccione la arquitectura x86 o x64 para la actualización de Endpoint.");
            Add(map, "Для копирования файла укажите путь назначения на клиентском ПК.", "Enter the destination path on the client computer for file copying.", "Introduzca la ruta de destino en el equipo cliente para copiar el archivo.");
            Add(map, "Выберите готовый режим тихой установки или укажите свои параметры.", "Select a predefined silent-install mode or enter custom arguments.", "Seleccione un modo de instalación silenciosa predefinido o introduzca parámetros personalizados.");
            Add(map, "Выберите хотя бы одно устройство.", "Select at least one device.", "Seleccione al menos un dispositivo.");
            Add(map, "Введите пароль контейнера PFX/P12.", "Enter the PFX/P12 container password.", "Introduzca la contraseña del contenedor PFX/P12.");
            Add(map, "Нельзя удалить последнюю организацию. Сначала создайте другую организацию.", "The last organization cannot be deleted. Create another organization first.", "No se puede eliminar la última organización. Cree primero otra organización.");
            Add(map, "Сначала создайте компанию или филиал.", "Create a company or branch first.", "Cree primero una empresa o sucursal.");
            Add(map, "Выберите компанию.", "Select a company.", "Seleccione una empresa.");
            Add(map, "Выберите организацию.", "Select an organization.", "Seleccione una organización.");
            Add(map, "Тихая установка", "Silent installation", "Instalación silenciosa");
            Add(map, "Тихая установка (всегда)", "Silent installation (always)", "Instalación silenciosa (siempre)");
            Add(map, "Слишком много неудачных попыток. Повторите вход через", "Too many failed attempts. Try signing in again in", "Demasiados intentos fallidos. Vuelva a iniciar sesión en");
            Add(map, "Неверный мастер-пароль.", "Incorrect master password.", "Contraseña maestra incorrecta.");
            // This entry and the next are the two halves of the text that also exists earlier as a
            // single key with a line break. They match only where each half is a separate string.
            Add(map, "Сохраните код в защищённом месте. Он показывается только сейчас и позволяет заменить", "Store the code in a secure location. It is shown only now and lets you replace", "Guarde el código en un lugar seguro. Solo se muestra ahora y permite sustituir");
            Add(map, "забытый мастер-пароль.", "a forgotten master password.", "una contraseña maestra olvidada.");
            // The two halves of the earlier key with a line break. The English text of the second
            // half here differs from the wording inside the combined key.
            Add(map, "TLS-сертификат будет создан непосредственно на сервере во время установки.", "The TLS certificate will be created directly on the server during installation.", "El certificado TLS se creará directamente en el servidor durante la instalación.");
            Add(map, "SHA-256 появится в итоговом файле установки.", "The SHA-256 fingerprint will appear in the installation result file.", "La huella SHA-256 aparecerá en el archivo de resultado de la instalación.");
            Add(map, "Деактивация Endpoint", "Endpoint deactivation", "Desactivación de Endpoint");
            Add(map, "Причина (можно оставить пустой):", "Reason (optional):", "Motivo (opcional):");
            Add(map, "Для устройства", "For device", "Para el dispositivo");
            Add(map, "уже запрашивается", "is already being requested", "ya se está solicitando");
            Add(map, "отчёт. Дождитесь завершения текущего запроса.", "report. Wait for the current request to finish.", "informe. Espere a que finalice la solicitud actual.");
            Add(map, "Запросить", "Request", "Solicitar");
            Add(map, "Один и тот же ключ нужен на обоих ПК с LSAdmin. Endpoint принимает только пакеты,", "The same key is required on both LSAdmin computers. Endpoint accepts only packages", "Se requiere la misma clave en ambos equipos LSAdmin. Endpoint solo acepta paquetes");
            Add(map, "подписанные ключом, который был встроен в его организационный установщик.", "signed with the key embedded in its organization installer.", "firmados con la clave integrada en el instalador de su organización.");
            Add(map, "Рекомендуемый URL: https://packages.example:7445/pelmevia-packages", "Recommended URL: https://packages.example:7445/pelmevia-packages", "URL recomendada: https://packages.example:7445/pelmevia-packages");
            Add(map, "Используйте отдельную учётную запись Synology с правом записи только в эту папку.", "Use a dedicated Synology account with write access only to this folder.", "Use una cuenta dedicada de Synology con acceso de escritura solo a esta carpeta.");
            Add(map, "Для копирования файла укажите полный локальный путь, например:", "For file copying, enter the full local path, for example:", "Para copiar un archivo, introduzca la ruta local completa, por ejemplo:");
            // The C# escapes mean the key holds one line break and single backslashes in its path
            // examples. The first line alone is also a separate key.
            Add(map, "Для копирования файла укажите полный локальный путь, например:\n%PUBLIC%\\Desktop\\Инструкция.pdf или C:\\ProgramData\\Company\\file.dat.", "For file copying, enter the full local path, for example:\n%PUBLIC%\\Desktop\\Instructions.pdf or C:\\ProgramData\\Company\\file.dat.", "Para copiar un archivo, introduzca la ruta local completa, por ejemplo:\n%PUBLIC%\\Desktop\\Instrucciones.pdf o C:\\ProgramData\\Company\\file.dat.");
            Add(map, "— единственный режим Windows", "— the only Windows mode", "— el único modo de Windows");
            Add(map, "— задаётся RDP-клиентом", "— controlled by the RDP client", "— definido por el cliente RDP");
            Add(map, "ещё не передал ключ шифрования. Обновите Endpoint и дождитесь его сеанса связи.", "has not provided an encryption key yet. Update Endpoint and wait for its next check-in.", "aún no ha proporcionado una clave de cifrado. Actualice Endpoint y espere su próxima conexión.");
            Add(map, "загружено и готово к назначению.", "uploaded and ready for assignment.", "cargado y listo para asignar.");
            Add(map, "получен и сохранён.", "received and saved.", "recibido y guardado.");
            Add(map, "удалённый сервер LSCS не включён.", "the remote LSCS server is not enabled.", "el servidor LSCS remoto no está habilitado.");
            Add(map, "уже загружено для x86 и x64.", "is already uploaded for x86 and x64.", "ya está cargado para x86 y x64.");
            Add(map, "устройств будут перенесены в", "devices will be moved to", "dispositivos se moverán a");
            Add(map, "с ошибкой или таймаутом:", "with an error or timeout:", "con un error o tiempo de espera agotado:");
            Add(map, "Endpoint получит их при ближайшем сеансе связи.", "Endpoint will receive them at the next check-in.", "Endpoint los recibirá en la próxima conexión.");
            Add(map, "Не удалось удалить:", "Failed to delete:", "No se pudo eliminar:");
            Add(map, "вместе с её группами и подгруппами?", "together with its groups and subgroups?", "junto con sus grupos y subgrupos?");
            Add(map, "и освободить одно место лицензии?", "and release one license seat?", "y liberar una licencia?");
            Add(map, "сохранены и будут переданы Endpoint при следующей связи.", "were saved and will be sent to Endpoint at its next check-in.", "se guardaron y se enviarán a Endpoint en su próxima conexión.");
            Add(map, "Это действие нельзя отменить.", "This action cannot be undone.", "Esta acción no se puede deshacer.");
            // A bracketed marker, translated like any other whole string when it appears by
            // itself.
            Add(map, "[обрезано]", "[truncated]", "[truncado]");
            Add(map, "Распакуйте архив на Windows-сервере организации.", "Extract the archive on the organization's Windows server.", "Extraiga el archivo en el servidor Windows de la organización.");
            Add(map, "Запустите Install-LSCS.cmd. Установщик сам запросит права администратора.", "Run Install-LSCS.cmd. The installer will request administrator rights.", "Ejecute Install-LSCS.cmd. El instalador solicitará derechos de administrador.");
            Add(map, "После установки откроется LSCS-Installation-Result.txt.", "LSCS-Installation-Result.txt will open after installation.", "LSCS-Installation-Result.txt se abrirá después de la instalación.");
            Add(map, "Укажите внутренний адрес сервера. При необходимости настройте внешний адрес и проброс TCP-порта.", "Enter the server's internal address. Configure an external address and TCP port forwarding if needed.", "Introduzca la dirección interna del servidor. Configure una dirección externa y el reenvío del puerto TCP si es necesario.");
            // A file-dialog filter string in the usual description, bar, pattern form. Only the
            // description part changes between languages; the pattern after the bar is identical
            // in all three, so the filter keeps working after translation.
            Add(map, "Архив LSAdmin (*.zip)|*.zip", "LSAdmin archive (*.zip)|*.zip", "Archivo LSAdmin (*.zip)|*.zip");
            Add(map, "В имени установщика должна быть указана архитектура x86 или x64:", "The installer name must specify x86 or x64 architecture:", "El nombre del instalador debe indicar la arquitectura x86 o x64:");
            Add(map, "В комплекте LSAdmin отсутствуют шаблоны установщика Endpoint. Распакуйте архив LSAdmin полностью.", "Endpoint installer templates are missing from LSAdmin. Extract the complete LSAdmin archive.", "Faltan las plantillas del instalador Endpoint en LSAdmin. Extraiga por completo el archivo LSAdmin.");
            Add(map, "В комплекте LSAdmin отсутствуют шаблоны LSCS. Обновите LSAdmin и повторите создание пакета.", "LSCS templates are missing from LSAdmin. Update LSAdmin and create the package again.", "Faltan las plantillas LSCS en LSAdmin. Actualice LSAdmin y vuelva a crear el paquete.");
            Add(map, "В удалённом буфере нет файлов, доступных для скачивания.", "The remote clipboard has no files available for download.", "El portapapeles remoto no contiene archivos disponibles para descargar.");
            Add(map, "Введите аварийный код.", "Enter the recovery code.", "Introduzca el código de recuperación.");
            Add(map, "Введите пароль резервной копии ключа.", "Enter the key-backup password.", "Introduzca la contraseña de la copia de seguridad de la clave.");
            Add(map, "Выбери один из режимов, которые реально предоставляет драйвер экрана Endpoint.", "Select one of the modes actually provided by the Endpoint display driver.", "Seleccione uno de los modos que realmente ofrece el controlador de pantalla de Endpoint.");
            Add(map, "Выберите организацию", "Select organization", "Seleccione la organización");
            Add(map, "выбранной организации", "selected organization", "organización seleccionada");
            Add(map, "Выбранный файл не является установщиком LSTools Endpoint:", "The selected file is not an LSTools Endpoint installer:", "El archivo seleccionado no es un instalador de LSTools Endpoint:");
            Add(map, "Деактивировать устройство", "Deactivate device", "Desactivar dispositivo");
            Add(map, "Для выбранных устройств уже есть активное задание этого пакета.", "The selected devices already have an active job for this package.", "Los dispositivos seleccionados ya tienen una tarea activa para este paquete.");
            Add(map, "Для этого Endpoint уже числится активный удалённый сеанс.", "This Endpoint already has an active remote session.", "Este Endpoint ya tiene una sesión remota activa.");
            Add(map, "Удалённые подключения — LSAdmin", "Remote connections — LSAdmin", "Conexiones remotas — LSAdmin");
            Add(map, "Домен/рабочая группа", "Domain/workgroup", "Dominio/grupo de trabajo");
            Add(map, "Если другой администратор сейчас работает, его подключение будет оборвано.", "If another administrator is working now, their connection will be terminated.", "Si otro administrador está trabajando ahora, su conexión se interrumpirá.");
            Add(map, "Завершён администратором перед созданием нового сеанса.", "Closed by an administrator before creating a new session.", "Cerrada por un administrador antes de crear una sesión nueva.");
            Add(map, "Завершить старый сеанс и начать новый?", "Close the old session and start a new one?", "¿Cerrar la sesión anterior e iniciar una nueva?");
            Add(map, "Загрузить в изолированное хранилище обновление LSTools Endpoint", "Upload the LSTools Endpoint update to isolated storage", "Cargar la actualización de LSTools Endpoint en el almacenamiento aislado");
            Add(map, "Закрытый ключ сертификата создаётся и остаётся только на сервере LSCS.", "The certificate private key is created and remains only on the LSCS server.", "La clave privada del certificado se crea y permanece únicamente en el servidor LSCS.");
            // Another file-dialog filter; its pattern part stays the same in every language.
            Add(map, "Защищённый ключ LSAdmin (*.lssigning)|*.lssigning", "Protected LSAdmin key (*.lssigning)|*.lssigning", "Clave LSAdmin protegida (*.lssigning)|*.lssigning");
            Add(map, "Каждый файл будет подписан ключом LSAdmin.", "Each file will be signed with the LSAdmin key.", "Cada archivo se firmará con la clave LSAdmin.");
            Add(map, "Ключ пакета действует до:", "Package key valid until:", "Clave del paquete válida hasta:");
            Add(map, "Ключ LSAdmin пуст.", "The LSAdmin key is empty.", "La clave LSAdmin está vacía.");
            Add(map, "Консоль уведомлений инфраструктуры PelmeVia", "PelmeVia infrastructure notification console", "Consola de notificaciones de infraestructura PelmeVia");
            Add(map, "Куда перенести устройства перед удалением", "Where to move devices before deletion", "Dónde mover los dispositivos antes de eliminar");
            Add(map, "Мастер-пароль должен содержать не менее 10 символов.", "The master password must contain at least 10 characters.", "La contraseña maestra debe contener al menos 10 caracteres.");
            Add(map, "Назначение сохранено.", "Assignment saved.", "Asignación guardada.");
            Add(map, "Не найден активный лицензионный токен LSAdmin.", "No active LSAdmin license token was found.", "No se encontró un token de licencia LSAdmin activo.");
            Add(map, "Не удалось определить версию установщика:", "Could not determine the installer version:", "No se pudo determinar la versión del instalador:");
            Add(map, "Неверный аварийный код восстановления.", "Incorrect recovery code.", "Código de recuperación incorrecto.");
            Add(map, "Неверный пароль или файл ключа был изменён.", "Incorrect password or the key file was modified.", "Contraseña incorrecta o el archivo de clave fue modificado.");
            Add(map, "Некорректный URL LSHub.", "Invalid LSHub URL.", "URL de LSHub no válida.");
            Add(map, "Нет активных устройств для назначения пакета.", "There are no active devices available for package assignment.", "No hay dispositivos activos disponibles para asignar el paquete.");
            Add(map, "Нет совместимых ПК со старой версией Endpoint для этого пакета.", "There are no compatible computers with an older Endpoint version for this package.", "No hay equipos compatibles con una versión anterior de Endpoint para este paquete.");
            Add(map, "Оно снова займёт одно место лицензии и сможет подключаться к LSHub со своим сохранённым токеном.", "It will use one license seat again and can connect to LSHub with its saved token.", "Volverá a ocupar una licencia y podrá conectarse a LSHub con su token guardado.");
            Add(map, "Отмечайте организацию целиком или отдельные ПК. Показаны только совместимые устройства со старой версией Endpoint.", "Select an entire organization or individual computers. Only compatible devices with an older Endpoint version are shown.", "Seleccione una organización completa o equipos individuales. Solo se muestran dispositivos compatibles con una versión anterior de Endpoint.");
            Add(map, "Отмечайте организацию целиком или раскрывайте её и выбирайте только нужные ПК.", "Select an entire organization, or expand it and select only the required computers.", "Seleccione una organización completa o expándala y seleccione solo los equipos necesarios.");
            Add(map, "Параметры защиты LSAdmin не найдены.", "LSAdmin security settings were not found.", "No se encontró la configuración de seguridad de LSAdmin.");
            Add(map, "Передача папок через автобуфер пока не поддерживается. Используй файловый менеджер.", "Folder transfer through automatic clipboard is not supported yet. Use the file manager.", "La transferencia de carpetas mediante el portapapeles automático aún no es compatible. Use el administrador de archivos.");
            Add(map, "Перемещено устройств:", "Devices moved:", "Dispositivos movidos:");
            Add(map, "Повторная установка без удаления данных использует прежний сертификат и не меняет SHA-256.", "Reinstallation without deleting data uses the existing certificate and does not change SHA-256.", "La reinstalación sin eliminar datos usa el certificado existente y no cambia el SHA-256.");
            Add(map, "Подгруппа создана.", "Subgroup created.", "Subgrupo creado.");
            Add(map, "пользовательский рабочий стол не стал доступен", "the user desktop did not become available", "el escritorio del usuario no estuvo disponible");
            Add(map, "Последние ошибки System", "Latest System errors", "Últimos errores de System");
            Add(map, "Приложение продолжает получать уведомления.", "The application continues to receive notifications.", "La aplicación continúa recibiendo notificaciones.");
            Add(map, "Рабочая группа/RMM: выполните тот же файл с правами локального администратора.", "Workgroup/RMM: run the same file with local administrator rights.", "Grupo de trabajo/RMM: ejecute el mismo archivo con derechos de administrador local.");
            // Redefined further down with slightly different English and Spanish wording, which is
            // the text actually served.
            Add(map, "размер и SHA-256 файла. Произвольные команды оболочки не поддерживаются.", "file size and SHA-256. Arbitrary shell commands are not supported.", "el tamaño y el SHA-256 del archivo. No se admiten comandos arbitrarios de shell.");
            Add(map, "Разрешение терминального сеанса задаёт программа RDP при подключении. Endpoint не может изменить его изнутри Windows.", "The terminal-session resolution is set by the RDP client when connecting. Endpoint cannot change it from inside Windows.", "La resolución de la sesión de terminal la establece el cliente RDP al conectarse. Endpoint no puede cambiarla desde Windows.");
            Add(map, "Регистрация устройства восстановлена.", "Device registration restored.", "Registro del dispositivo restaurado.");
            Add(map, "Родительская группа", "Parent group", "Grupo principal");
            Add(map, "Ручная установка: запустите Install-Endpoint.cmd от имени администратора.", "Manual installation: run Install-Endpoint.cmd as administrator.", "Instalación manual: ejecute Install-Endpoint.cmd como administrador.");
            Add(map, "Свободных мест лицензии при создании:", "Free license seats at creation:", "Licencias libres al crear:");
            Add(map, "Системная информация", "System information", "Información del sistema");
            Add(map, "Сохранённый:", "Saved:", "Guardado:");
            Add(map, "Удаление пакетов", "Package deletion", "Eliminación de paquetes");
            Add(map, "Укажите пароль учётной записи записи Synology.", "Enter the password for the Synology write account.", "Introduzca la contraseña de la cuenta de escritura de Synology.");
            Add(map, "Это действие нельзя отменить. Новые ежедневные и запрошенные отчёты продолжат поступать.", "This action cannot be undone. New daily and requested reports will continue to arrive.", "Esta acción no se puede deshacer. Seguirán llegando informes diarios y solicitados.");
            Add(map, "Это не файл ключа подписи LSAdmin.", "This is not an LSAdmin signing-key file.", "Este no es un archivo de clave de firma LSAdmin.");
            // This key differs from the earlier similar one only in its closing words, so the two
            // are distinct entries.
            Add(map, "Endpoint ещё не передал ключ шифрования. Обновите Endpoint и дождитесь его следующей связи.", "Endpoint has not provided an encryption key yet. Update Endpoint and wait for its next check-in.", "Endpoint aún no ha proporcionado una clave de cifrado. Actualice Endpoint y espere su próxima conexión.");
            Add(map, "Endpoint отклонил сеанс.", "Endpoint declined the session.", "Endpoint rechazó la sesión.");
            Add(map, "ID организации", "Organization ID", "ID de organización");
            Add(map, "ID родительской группы", "Parent group ID", "ID del grupo principal");
            Add(map, "ID устройства", "Device ID", "ID del dispositivo");
            Add(map, "IP-конфигурация", "IP configuration", "Configuración IP");
            Add(map, "LSAdmin: диагностические отчёты", "LSAdmin: diagnostic reports", "LSAdmin: informes de diagnóstico");
            Add(map, "LSCS — пакет сервера подключений PelmeVia", "LSCS — PelmeVia connection-server package", "LSCS — paquete del servidor de conexiones PelmeVia");
            Add(map, "LSHub должен использовать HTTPS.", "LSHub must use HTTPS.", "LSHub debe usar HTTPS.");
            Add(map, "PelmeVia: новые события", "PelmeVia: new events", "PelmeVia: eventos nuevos");
            Add(map, "LSTools Endpoint — настроенный пакет установки", "LSTools Endpoint — configured installation package", "LSTools Endpoint — paquete de instalación configurado");
            Add(map, "Сохранить список организаций и устройств", "Save organization and device list", "Guardar lista de organizaciones y dispositivos");
            // This and the following repeated keys override earlier definitions; where the wording
            // differs, the texts defined here are the ones served.
            Add(map, "Не удалось создать организацию:", "Failed to create the organization:", "No se pudo crear la organización:");
            Add(map, "Новый филиал", "New branch", "Nueva sucursal");
            Add(map, "Название филиала:", "Branch name:", "Nombre de la sucursal:");
            Add(map, "Филиал создан.", "Branch created.", "Sucursal creada.");
            Add(map, "Тип записи", "Record type", "Tipo de registro");
            Add(map, "ID группы", "Group ID", "ID del grupo");
            Add(map, "Сохранённый:", "Saved:", "Guardado:");
            Add(map, "Удалить сохранённый фильтр", "Delete saved filter", "Eliminar filtro guardado");
            Add(map, "Фильтр:", "Filter:", "Filtro:");
            Add(map, "Список организаций и устройств сохранён:", "Organization and device list saved:", "Lista de organizaciones y dispositivos guardada:");
            Add(map, "Не удалось создать экспорт:", "Failed to create the export:", "No se pudo crear la exportación:");
            Add(map, "Лимит лицензии LSAdmin исчерпан:", "The LSAdmin license limit has been reached:", "Se alcanzó el límite de la licencia LSAdmin:");
            Add(map, "активных Endpoint.", "active Endpoints.", "Endpoints activos.");
            Add(map, "Пакет Endpoint создан:", "Endpoint package created:", "Paquete Endpoint creado:");
            Add(map, "Пакет LSCS создан:", "LSCS package created:", "Paquete LSCS creado:");
            Add(map, "короткий", "short", "breve");
            Add(map, "полный", "full", "completo");
            Add(map, "диагностический отчёт для", "diagnostic report for", "informe de diagnóstico para");
            // Redefines the fragment entries given near the top of the catalog. The English and
            // Spanish texts here are the ones served.
            Add(map, "Отправка запроса на", "Sending a request for a", "Enviando una solicitud de informe");
            // The Spanish text for this fragment is only "para", so the Spanish sentence is spread
            // over different fragments than the Russian one. The fragments are meant to be
            // translated and joined in the same order.
            Add(map, "отчёт для", "report for", "para");
            Add(map, "Не удалось отправить запрос отчёта для", "Failed to send the report request for", "No se pudo enviar la solicitud de informe para");
            Add(map, "Запрос поставлен в очередь. LSAdmin ожидает", "The request is queued. LSAdmin is waiting for the", "La solicitud está en cola. LSAdmin está esperando el informe");
            Add(map, "Удалено отчётов:", "Reports deleted:", "Informes eliminados:");
            // Replaces the English text of the earlier definition with "The report archive was
            // cleared. Deleted:".
            Add(map, "Архив отчётов очищен. Удалено:", "The report archive was cleared. Deleted:", "El archivo de informes se vació. Eliminados:");
            Add(map, "Получено предупреждений:", "Warnings received:", "Advertencias recibidas:");
            Add(map, "Открыл:", "Opened by:", "Abierta por:");
            Add(map, "Начало:", "Started:", "Inicio:");
            Add(map, "неизвестно", "unknown", "desconocido");
            Add(map, "Экран: изменение реального разрешения на", "Screen: changing the actual resolution to", "Pantalla: cambiando la resolución real a");
            Add(map, "Экран: установлено разрешение", "Screen: resolution set to", "Pantalla: resolución establecida en");
            Add(map, "Экран:", "Screen:", "Pantalla:");
            Add(map, "Буфер обмена: передача", "Clipboard: sending", "Portapapeles: enviando");
            Add(map, "файл(ов) на Endpoint…", "file(s) to Endpoint…", "archivo(s) al Endpoint…");
            Add(map, "Буфер обмена: получение", "Clipboard: receiving", "Portapapeles: recibiendo");
            Add(map, "файл(ов) с Endpoint…", "file(s) from Endpoint…", "archivo(s) del Endpoint…");
            Add(map, "Локальный буфер файлов не обновлён:", "The local file clipboard was not updated:", "El portapapeles local de archivos no se actualizó:");
            Add(map, "Ctrl+Alt+Del передана службой:", "Ctrl+Alt+Del was sent by the service:", "Ctrl+Alt+Supr fue enviado por el servicio:");
            Add(map, "Управление подтверждено Endpoint: команд", "Control confirmed by Endpoint: commands", "Control confirmado por Endpoint: comandos");
            Add(map, "Управление отклонено Endpoint:", "Control rejected by Endpoint:", "Control rechazado por Endpoint:");
            Add(map, "Удалить", "Delete", "Eliminar");
            Add(map, "Завершить процесс", "End process", "Finalizar proceso");
            // Differs from the earlier key only by the missing parentheses, so each form matches
            // only its own text.
            Add(map, "для передачи разрешите файловый менеджер", "enable the file manager for transfer", "habilite el administrador de archivos para transferir");
            Add(map, "Пакет загружен и зарегистрирован:", "Package uploaded and registered:", "Paquete cargado y registrado:");
            Add(map, "Удалено пакетов:", "Packages deleted:", "Paquetes eliminados:");
            Add(map, "Ошибок:", "Errors:", "Errores:");
            Add(map, "Ошибка:", "Error:", "Error:");
            Add(map, "Назначение пакета:", "Package assignment:", "Asignación del paquete:");
            // Redefinition whose English text "Devices selected:" replaces the earlier "Selected
            // devices:".
            Add(map, "Выбрано устройств:", "Devices selected:", "Dispositivos seleccionados:");
            Add(map, "Роль «ПК/сервер» и карточки устройств не изменяются.", "The computer/server role and device cards are not changed.", "El rol de equipo/servidor y las fichas de dispositivo no cambian.");
            // Redefinition of the split sentence near the top of the catalog. Its English and
            // Spanish texts for both halves are the ones served.
            Add(map, "Endpoint получает эти параметры через LSHub автоматически. В локальной сети он сначала использует", "Endpoint receives these settings automatically through LSHub. On the local network it first uses", "Endpoint recibe estos ajustes automáticamente mediante LSHub. En la red local usa primero");
            Add(map, "внутренний адрес, а вне сети — внешний. Закрытые ключи и пароли Endpoint не передаются.", "the internal address, and outside the network the external address. Private keys and passwords are not sent to Endpoint.", "la dirección interna y, fuera de la red, la externa. Las claves privadas y contraseñas no se envían al Endpoint.");
            // This entry and the next form one sentence split across two strings; the second key
            // also exists earlier, and this later definition is the one served.
            Add(map, "Пакет подписывается ключом LSAdmin. Endpoint сначала проверяет подпись, сертификат HTTPS,", "The package is signed with the LSAdmin key. Endpoint first verifies the signature and HTTPS certificate,", "El paquete se firma con la clave LSAdmin. Endpoint verifica primero la firma y el certificado HTTPS,");
            Add(map, "размер и SHA-256 файла. Произвольные команды оболочки не поддерживаются.", "the file size and SHA-256. Arbitrary shell commands are not supported.", "el tamaño y SHA-256 del archivo. No se admiten comandos arbitrarios de shell.");
            Add(map, "Для копирования файла укажите полный локальный путь, например:", "For file copying, enter the full local path, for example:", "Para copiar un archivo, introduzca la ruta local completa, por ejemplo:");
            Add(map, "В комплекте LSAdmin нет установщика Endpoint", "The LSAdmin package does not include the Endpoint installer", "El paquete LSAdmin no incluye el instalador de Endpoint");
            Add(map, "Обновление Endpoint", "Endpoint update", "Actualización de Endpoint");
            Add(map, "LSCS для", "LSCS for", "LSCS para");
            Add(map, "Отчёт для", "Report for", "Informe para");
            // The short Yes and No entries match only when the whole text is exactly one of these
            // words.
            Add(map, "Да", "Yes", "Sí");
            Add(map, "Нет", "No", "No");
            Add(map, "текущее", "current", "actual");
            Add(map, "Экспорт инвентаризации LSAdmin", "LSAdmin inventory export", "Exportación de inventario de LSAdmin");
            Add(map, "Создано:", "Created:", "Creado:");
            Add(map, "Создано UTC", "Created UTC", "Creado UTC");
            Add(map, "Архив содержит административный снимок, но не пароли и не ключи LSAdmin/Endpoint.", "This archive contains an administrative snapshot, but no passwords or LSAdmin/Endpoint keys.", "Este archivo contiene una instantánea administrativa, pero no contraseñas ni claves de LSAdmin/Endpoint.");
            // The last entry. From here on the map is only read, through the lookups in T.
            Add(map, "Основная структура продолжает храниться в базе данных LSHub.", "The authoritative structure remains in the LSHub database.", "La estructura principal permanece en la base de datos de LSHub.");
            // The map is returned to the static field initializer and stored in Catalog.
            return map;
        }

        /// <summary>
        /// Adds or replaces one entry, with the Russian text as the key.
        /// </summary>
        private static void Add(Dictionary<string, Translation> map, string russian, string english, string spanish)
        {
            // Assigning through the indexer replaces an existing entry instead of throwing as
            // Dictionary.Add would on a duplicate key. An exception here would escape the static
            // initializer, and the class would then fail with a TypeInitializationException on
            // every use.
            map[russian] = new Translation(english, spanish);
        }
    }
}
