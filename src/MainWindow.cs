/*
 * Builds the main window and drives every backup action from it. On load it calls
 * Store.CleanPartial, then RefreshState, then an optional automatic backup, then the update check.
 * RefreshState is the hub: it re-renders the item list, reads all snapshots and asks Store for
 * each found item's change state, keeping the flags in itemChanged for AutoBackup to read. Manual
 * and automatic backups both go through DoBackup, which runs Store.Create and Store.Prune off the
 * UI thread behind the busy flag. Ticks live in the off set, which is saved with the other options
 * to a key=value settings file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valsarix.Updater;

namespace QuareDex.RigBackup
{
    // One-click backup of what a sim rig actually is. Everything can be
    // unticked in the app.
    public class MainWindow : Window
    {
        public const string Version = "v1.1";
        const string DiscordUrl = "https://discord.gg/example";

        /// <summary>
        /// Parses a hex colour string with BrushConverter and freezes the result so one instance
        /// can be shared by every control; a malformed string throws here, so during static
        /// initialisation that would stop the type from loading.
        /// </summary>
        public static Brush B(string h)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(h);
            b.Freeze(); return b;
        }
        public static readonly Brush Bg = B("#202020");
        public static readonly Brush Card = B("#2C2C2C");
        public static readonly Brush Accent = B("#E03030");
        public static readonly Brush Good = B("#2ECC71");
        public static readonly Brush Warn = B("#F5A623");
        public static readonly Brush Bad = B("#FF4D4D");
        public static readonly Brush Dim = B("#9A9A9A");

        /// <summary>
        /// Built once per window; RenderItems, Chosen and RefreshState all read this same list, so
        /// an item's Found and Roots come from this single build.
        /// </summary>
        List<Item> items = Catalog.Build();
        List<Snapshot> snaps = new List<Snapshot>();
        /// <summary>
        /// Holds two kinds of entry: a bare id means the item is unticked, and "+" followed by an
        /// id records that the user ticked an item that is off by default. The "+" entry is what
        /// stops the constructor from unticking that item again on the next start.
        /// </summary>
        readonly HashSet<string> off = new HashSet<string>();     // unticked item ids
        bool autoOnStart = true;
        int keepAuto = 20;
        /// <summary>
        /// Set only by DoBackup for the length of a run; it blocks a second backup, stops a restore
        /// from opening, and makes closing the window ask first.
        /// </summary>
        bool busy;

        /// <summary>
        /// Maps an item id to the status line under its checkbox; RenderItems rebuilds it so
        /// RefreshState writes into the rows that are currently shown.
        /// </summary>
        readonly Dictionary<string, TextBlock> itemState = new Dictionary<string, TextBlock>();
        /// <summary>
        /// True when Store.ChangeState reported a change at the last refresh; an id that has no
        /// entry counts as unchanged in AutoBackup.
        /// </summary>
        readonly Dictionary<string, bool> itemChanged = new Dictionary<string, bool>();

        StackPanel itemsPanel;
        ListBox snapList;
        TextBox noteBox;
        TextBlock status, adminBar;
        Button backupBtn;
        DirtyUpdateBanner updateBanner;

        string SettingsFile { get { return Path.Combine(Store.Folder, "settings.txt"); } }

        public MainWindow()
        {
            Title = "QuareDex Rig Backup " + Version + " · by VALSARIX";
            Width = 1080; Height = 760; MinWidth = 820; MinHeight = 520;
            Background = Bg; Foreground = Brushes.White;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
            DirtyUpdate.CleanupAfterUpdate();
            // Creates the store folder before LoadSettings and any Store call, so the settings
            // file and snapshots have somewhere to live on a first run.
            Directory.CreateDirectory(Store.Folder);
            // Must run before the next line so that "+id" entries are already in off when
            // default-off items are considered.
            LoadSettings();
            // Items with DefaultOn false start unticked unless a "+id" entry shows the user ticked
            // them, e.g. with settings "off=+simhubdash" that item stays ticked.
            foreach (var it in items) if (!it.DefaultOn && !off.Contains("+" + it.Id)) off.Add(it.Id);
            try
            {
                // A missing resource returns null and leaves the default icon; any failure while
                // decoding the icon is swallowed.
                var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
                if (s != null) Icon = System.Windows.Media.Imaging.BitmapFrame.Create(s);
            }
            catch { }
            Content = BuildUi();

            Closing += delegate (object sender, System.ComponentModel.CancelEventArgs e)
            {
                // Cancels the close unless the user answers Yes; nothing here stops the background
                // Store.Create when the window does close.
                if (busy && MessageBox.Show("A backup is still running. Close anyway? (that backup will be thrown away)",
                    "Rig Backup", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) e.Cancel = true;
            };
            // The order matters: AutoBackup reads itemChanged, which RefreshState fills, and the
            // update check waits until any automatic backup has finished.
            Loaded += async delegate
            {
                await Task.Run(delegate { Store.CleanPartial(); });
                await RefreshState();
                if (autoOnStart) await AutoBackup();
                await updateBanner.CheckAsync(false);
            };
        }

        UIElement BuildUi()
        {
            var root = new DockPanel { Margin = new Thickness(14) };

            var header = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            var top = new DockPanel();
            var headerButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var discord = Btn("Join the VALSARIX Discord", delegate { Open(DiscordUrl); });
            discord.Background = B("#5865F2"); discord.BorderBrush = B("#7983F5"); discord.FontWeight = FontWeights.SemiBold;
            discord.ToolTip = "Help, updates, new tools and dashes – " + DiscordUrl;
            headerButtons.Children.Add(discord);
            // The snapshot folder is created first so that opening it works before the first
            // backup exists.
            headerButtons.Children.Add(Btn("Open backup folder", delegate { Directory.CreateDirectory(Store.SnapFolder); Open(Store.SnapFolder); }));
            headerButtons.Children.Add(Btn("Check for updates", async delegate { await updateBanner.CheckAsync(true); }));
            DockPanel.SetDock(headerButtons, Dock.Right);
            top.Children.Add(headerButtons);
            top.Children.Add(new TextBlock { Text = "Rig Backup  " + Version + "  ·  by VALSARIX", FontSize = 20, FontWeight = FontWeights.Bold });
            header.Children.Add(top);
            header.Children.Add(new TextBlock
            {
                Text = "One click backs up your sim settings, controls/bindings, FFB, setups and app profiles. Restore any of it later – after a game update wipes your bindings, a Windows reinstall or a new PC.",
                Foreground = Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            });
            adminBar = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Foreground = Warn };
            header.Children.Add(adminBar);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            // Created after the header's update button captures it, which is fine because that
            // handler only reads updateBanner when clicked.
            updateBanner = new DirtyUpdateBanner("rig-backup", "Rig Backup");
            DockPanel.SetDock(updateBanner, Dock.Top);
            root.Children.Add(updateBanner);

            status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), Foreground = Dim, TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(status);

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ----- left: what gets backed up + backup button -----
            var left = new DockPanel();
            var hdr = new StackPanel();
            hdr.Children.Add(H("What to back up"));
            hdr.Children.Add(P("Found on this PC are ticked. Each line shows if anything changed since your last backup.", Dim));
            DockPanel.SetDock(hdr, Dock.Top);
            left.Children.Add(hdr);

            var foot = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            var bar = new DockPanel();
            // The note is trimmed; an empty note passes "" to Store.Create.
            backupBtn = Btn("Back up now", async delegate { await DoBackup(false, noteBox.Text.Trim()); });
            backupBtn.Background = Accent; backupBtn.BorderBrush = B("#FF6060"); backupBtn.FontWeight = FontWeights.SemiBold;
            DockPanel.SetDock(backupBtn, Dock.Right);
            bar.Children.Add(backupBtn);
            noteBox = new TextBox
            {
                Background = B("#151515"), Foreground = Brushes.White, BorderBrush = B("#3A3A3A"), Padding = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "Optional note, e.g. \"before LMU update\" or \"new wheel bindings\""
            };
            bar.Children.Add(noteBox);
            foot.Children.Add(P("Note (optional):", Dim));
            foot.Children.Add(bar);
            var opts = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            opts.Children.Add(Chk("Back up automatically when this app opens (only if something changed)", autoOnStart, delegate (bool v) { autoOnStart = v; SaveSettings(); }));
            var keepRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            keepRow.Children.Add(new TextBlock { Text = "Keep the last ", VerticalAlignment = VerticalAlignment.Center });
            var keep = new ComboBox { Width = 60, Margin = new Thickness(2, 0, 2, 0) };
            // Boxed ints, so keepAuto matches an entry by value through Equals when it is assigned
            // as SelectedItem.
            foreach (int n in new[] { 5, 10, 20, 50, 100 }) keep.Items.Add(n);
            keep.SelectedItem = keepAuto;
            // A stored keep value that is not one of these five leaves nothing selected, so 20 is
            // shown instead; the SelectionChanged handler is attached only afterwards, so this
            // assignment does not save.
            if (keep.SelectedItem == null) keep.SelectedItem = 20;
            keep.SelectionChanged += delegate { keepAuto = (int)keep.SelectedItem; SaveSettings(); };
            keepRow.Children.Add(keep);
            keepRow.Children.Add(new TextBlock { Text = " automatic backups (backups you make yourself are never deleted)", VerticalAlignment = VerticalAlignment.Center, Foreground = Dim });
            opts.Children.Add(keepRow);
            foot.Children.Add(opts);
            DockPanel.SetDock(foot, Dock.Bottom);
            left.Children.Add(foot);

            itemsPanel = new StackPanel();
            left.Children.Add(new ScrollViewer { Content = itemsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var leftBox = CardBox(left);
            Grid.SetColumn(leftBox, 0);
            body.Children.Add(leftBox);

            // ----- right: existing backups -----
            var right = new DockPanel();
            var rh = new StackPanel();
            rh.Children.Add(H("Your backups"));
            rh.Children.Add(P("Pick one and click Restore – you'll see exactly what changes before anything is written. Backups are zip files in Documents\\QuareDex Rig Backup.", Dim));
            DockPanel.SetDock(rh, Dock.Top);
            right.Children.Add(rh);
            var rfoot = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            Button restoreBtn = Btn("Restore…", delegate { StartRestore(); });
            restoreBtn.Margin = new Thickness(0); restoreBtn.FontWeight = FontWeights.SemiBold;
            rfoot.Children.Add(restoreBtn);
            rfoot.Children.Add(Btn("Show in folder", delegate
            {
                var s = Selected; if (s != null) Process.Start("explorer.exe", "/select,\"" + s.ZipPath + "\"");
            }));
            rfoot.Children.Add(Btn("Delete", async delegate { await DeleteSnap(); }));
            DockPanel.SetDock(rfoot, Dock.Bottom);
            right.Children.Add(rfoot);
            snapList = new ListBox { Background = B("#151515"), Foreground = Brushes.White, BorderBrush = B("#3A3A3A"), Margin = new Thickness(0, 6, 0, 0) };
            // Double-click takes the same path as the Restore button, including its busy and
            // no-selection checks.
            snapList.MouseDoubleClick += delegate { StartRestore(); };
            right.Children.Add(snapList);
            var rightBox = CardBox(right);
            Grid.SetColumn(rightBox, 2);
            body.Children.Add(rightBox);

            root.Children.Add(body);
            return root;
        }

        // ------------------------------------------------------------------ render

        void RenderItems()
        {
            // Clears the whole panel and the itemState map so a refresh never leaves rows from an
            // older render.
            itemsPanel.Children.Clear();
            itemState.Clear();
            // GroupBy keeps groups in the order their first item appears in the catalog, so
            // headings follow that order.
            foreach (var group in items.GroupBy(delegate (Item i) { return i.Group; }))
            {
                itemsPanel.Children.Add(new TextBlock { Text = group.Key, Foreground = Dim, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) });
                foreach (var it in group)
                {
                    var row = new StackPanel { Margin = new Thickness(0, 3, 0, 3) };
                    // Items not found on this PC are shown unticked and disabled, whatever the off
                    // set says.
                    var cb = new CheckBox
                    {
                        Content = it.Name, IsChecked = it.Found && !off.Contains(it.Id), IsEnabled = it.Found,
                        Foreground = it.Found ? Brushes.White : Dim, FontWeight = FontWeights.SemiBold
                    };
                    // Ticking drops the bare id and records "+id", so a default-off item stays on
                    // after a restart; unticking does the opposite. Each change is saved at once.
                    cb.Checked += delegate { off.Remove(it.Id); off.Add("+" + it.Id); SaveSettings(); };
                    cb.Unchecked += delegate { off.Add(it.Id); off.Remove("+" + it.Id); SaveSettings(); };
                    row.Children.Add(cb);
                    var state = new TextBlock { Margin = new Thickness(22, 0, 0, 0), Foreground = Dim, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
                    state.Text = it.Found ? "Checking…" : "Not found on this PC";
                    // The tooltip lists every root path, one per line, skipping empty ones.
                    state.ToolTip = string.Join("\n", it.Roots.Where(delegate (Root r) { return r.Path != ""; }).Select(delegate (Root r) { return r.Path; }));
                    itemState[it.Id] = state;
                    row.Children.Add(state);
                    itemsPanel.Children.Add(row);
                }
            }
        }

        void RenderSnaps()
        {
            // Read before the list is cleared, because clearing drops the selection and the old
            // ListBoxItems.
            var sel = Selected;
            snapList.Items.Clear();
            foreach (var s in snaps)
            {
                var names = s.ItemIds.Select(delegate (string id)
                {
                    var it = items.FirstOrDefault(delegate (Item i) { return i.Id == id; });
                    // Ids in a snapshot that the current catalog no longer has are shown raw.
                    return it == null ? id : Short(it);
                });
                var box = new StackPanel { Margin = new Thickness(2, 4, 2, 4), Tag = s };
                box.Children.Add(new TextBlock { Text = s.Created.ToString("ddd MMM d yyyy, HH:mm") + (s.Auto ? "   (auto)" : "") + "   ·   " + Size(s.Bytes), FontWeight = FontWeights.SemiBold });
                if (s.Note != "") box.Children.Add(new TextBlock { Text = s.Note, Foreground = Warn, TextWrapping = TextWrapping.Wrap });
                box.Children.Add(new TextBlock { Text = string.Join(", ", names), Foreground = Dim, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
                snapList.Items.Add(new ListBoxItem { Content = box, Tag = s });
            }
            // The placeholder is disabled and has no Tag, so Selected returns null while it is
            // shown.
            if (snapList.Items.Count == 0)
                snapList.Items.Add(new ListBoxItem { Content = new TextBlock { Text = "No backups yet – click \"Back up now\".", Foreground = Dim }, IsEnabled = false });
            else
            {
                // The matching happens by ZipPath because every ListBoxItem is new after a
                // refresh; if the selected backup is gone, nothing is selected.
                var keepIt = snapList.Items.Cast<ListBoxItem>().FirstOrDefault(delegate (ListBoxItem i) { return sel != null && ((Snapshot)i.Tag).ZipPath == sel.ZipPath; });
                snapList.SelectedItem = keepIt;
            }
        }

        /// <summary>
        /// Gives a short display label for known ids; any other id falls back to the item's full
        /// Name.
        /// </summary>
        static string Short(Item it)
        {
            switch (it.Id)
            {
                case "acc": return "ACC"; case "lmu": return "LMU"; case "ams2": return "AMS2"; case "rf2": return "rF2";
                case "simhub": return "SimHub"; case "simhubdash": return "SimHub dashes"; case "streamdeck": return "Stream Deck"; case "simucube": return "Simucube";
                default: return it.Name;
            }
        }

        /// <summary>
        /// Null when nothing is selected or the selected entry carries no Snapshot in its Tag.
        /// </summary>
        Snapshot Selected { get { var li = snapList.SelectedItem as ListBoxItem; return li == null ? null : li.Tag as Snapshot; } }

        // ------------------------------------------------------------------ work

        async Task RefreshState()
        {
            // Renders first so that itemState holds the current rows before the change states are
            // written into them below.
            RenderItems();

            // Collects found items with at least one root under either Program Files folder,
            // compared case-insensitively by prefix.
            var machine = items.Where(delegate (Item i)
            {
                return i.Found && i.Roots.Any(delegate (Root r)
                {
                    return r.Path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringComparison.OrdinalIgnoreCase)
                        || r.Path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase);
                });
            }).ToList();
            // The notice appears only for a non-admin process with such items; otherwise the bar
            // is emptied.
            if (!IsAdmin() && machine.Count > 0)
            {
                adminBar.Inlines.Clear();
                adminBar.Inlines.Add(new System.Windows.Documents.Run(string.Join(", ", machine.Select(Short)) + " live in Program Files – backing up works, but restoring them needs administrator. "));
                var a = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("Restart as administrator")) { Foreground = B("#5DADE2") };
                a.Click += delegate { RestartAsAdmin(); };
                adminBar.Inlines.Add(a);
            }
            else adminBar.Text = "";

            SetStatus("Reading your backups…");
            List<Snapshot> all = null;
            // Store.All runs on the thread pool; the list is assigned to snaps only back on the UI
            // thread after the await.
            await Task.Run(delegate { all = Store.All(); });
            snaps = all;
            RenderSnaps();

            SetStatus("Checking what changed…");
            // Items are checked one after another, each on a pool thread, against the same list
            // read above; results go into itemChanged and colour the row: Warn when changed, Good
            // when not.
            foreach (var it in items.Where(delegate (Item i) { return i.Found; }))
            {
                string text = ""; bool ch = false;
                await Task.Run(delegate { text = Store.ChangeState(it, all, out ch); });
                itemChanged[it.Id] = ch;
                TextBlock tb;
                // A missing row is skipped, but the flag is still stored for AutoBackup.
                if (itemState.TryGetValue(it.Id, out tb))
                {
                    tb.Text = text;
                    tb.Foreground = ch ? Warn : Good;
                }
            }
            SetStatus(snaps.Count + " backup(s) · " + Size(snaps.Sum(delegate (Snapshot s) { return s.Bytes; })) + " in " + Store.SnapFolder);
        }

        List<Item> Chosen()
        {
            // Returns the found items whose bare id is not in off; a "+id" entry alone does not
            // exclude anything.
            return items.Where(delegate (Item i) { return i.Found && !off.Contains(i.Id); }).ToList();
        }

        async Task AutoBackup()
        {
            // Backs up the whole chosen set, not just the changed items, and only when at least
            // one chosen item changed; the note lists the changed items by short name.
            var changed = Chosen().Where(delegate (Item i) { bool c; return itemChanged.TryGetValue(i.Id, out c) && c; }).ToList();
            if (changed.Count == 0) return;
            await DoBackup(true, "Auto – changed: " + string.Join(", ", changed.Select(Short)));
        }

        async Task DoBackup(bool auto, string note)
        {
            // Silently ignores a second call while a backup runs, including an auto backup racing
            // a click.
            if (busy) return;
            var chosen = Chosen();
            if (chosen.Count == 0) { SetStatus("Nothing ticked to back up."); return; }
            busy = true; backupBtn.IsEnabled = false;
            try
            {
                Snapshot snap = null; string err = null;
                // Exceptions from Store.Create are turned into err here so that they are reported
                // in the status line instead of escaping the async handler.
                await Task.Run(delegate
                {
                    // Progress messages arrive on the pool thread and are sent to the UI thread
                    // with Dispatcher.Invoke before they touch the status text.
                    try { snap = Store.Create(chosen, note, auto, delegate (string m) { Dispatcher.Invoke(delegate { SetStatus(m); }); }); }
                    catch (Exception ex) { err = ex.Message; }
                });
                // The early return still runs the finally below, which clears busy and enables the
                // button again.
                if (err != null) { SetStatus("Backup failed: " + err, Bad); return; }
                int pruned = 0;
                // Pruning runs only after a successful create; the count it returns is added to
                // the final message.
                await Task.Run(delegate { pruned = Store.Prune(keepAuto); });
                // A manual backup clears the note it used; an automatic one leaves whatever the
                // user has typed.
                if (!auto) noteBox.Text = "";
                // Refreshing before the final message matters, because RefreshState writes its own
                // summary status, which this message then replaces.
                await RefreshState();
                SetStatus((auto ? "Automatic backup" : "Backup") + " saved: " + snap.Files.Count + " files, " + Size(snap.Bytes)
                    + (pruned > 0 ? " · removed " + pruned + " old automatic backup(s)" : ""), Good);
            }
            finally { busy = false; backupBtn.IsEnabled = true; }
        }

        async Task DeleteSnap()
        {
            var s = Selected; if (s == null) return;
            if (MessageBox.Show("Delete the backup from " + s.Created.ToString("MMM d yyyy, HH:mm") + "?\nThis can't be undone.",
                "Rig Backup", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // A failed delete shows the error, and the list is refreshed in either case.
            try { File.Delete(s.ZipPath); } catch (Exception ex) { MessageBox.Show(ex.Message); }
            await RefreshState();
        }

        void StartRestore()
        {
            var s = Selected;
            if (s == null) { SetStatus("Pick a backup first."); return; }
            if (busy) return;
            // Opened modally, so the list and selection cannot change while it is open.
            var w = new RestoreWindow(s, items) { Owner = this };
            w.ShowDialog();
            // The refresh is started but not awaited, since this method is synchronous.
            if (w.Done) RefreshState();
        }

        void SetStatus(string t, Brush fg = null) { status.Text = t; status.Foreground = fg ?? Dim; }

        public static string Size(long b)
        {
            // Uses binary units: e.g. 1,572,864 bytes is not below 1,048,576, so it shows as "1.5
            // MB", and values under 1 KB round to whole kilobytes, e.g. 500 bytes shows "0 KB".
            if (b >= 1024 * 1024 * 1024) return (b / 1073741824.0).ToString("0.0") + " GB";
            if (b >= 1024 * 1024) return (b / 1048576.0).ToString("0.0") + " MB";
            return (b / 1024.0).ToString("0") + " KB";
        }

        /// <summary>
        /// Shell-executes a folder or link; any failure is ignored.
        /// </summary>
        static void Open(string target) { try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { } }

        public static bool IsAdmin()
        {
            // Any failure to read the current identity is treated as not an administrator.
            try { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
        void RestartAsAdmin()
        {
            // The runas verb asks Windows for elevation; the current instance shuts down only if
            // the launch does not throw, so declining the prompt leaves this window running.
            try { Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location) { UseShellExecute = true, Verb = "runas" }); Application.Current.Shutdown(); }
            catch { }
        }

        /// <summary>
        /// Shared button style; the handler is attached as given, so async lambdas run as
        /// fire-and-forget click handlers.
        /// </summary>
        public static Button Btn(string t, RoutedEventHandler h)
        {
            var b = new Button { Content = t, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(12, 5, 12, 5), Background = B("#3A3A3A"), Foreground = Brushes.White, BorderBrush = B("#555555") };
            b.Click += h;
            return b;
        }
        /// <summary>
        /// Converts the two checkbox events into one callback with the new state.
        /// </summary>
        static CheckBox Chk(string t, bool on, Action<bool> set)
        {
            var c = new CheckBox { Content = t, IsChecked = on, Foreground = Brushes.White, Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center };
            c.Checked += delegate { set(true); };
            c.Unchecked += delegate { set(false); };
            return c;
        }
        public static Border CardBox(UIElement c)
        {
            return new Border { Background = Card, CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Child = c };
        }
        public static TextBlock H(string t) { return new TextBlock { Text = t, FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) }; }
        public static TextBlock P(string t, Brush fg = null) { return new TextBlock { Text = t, TextWrapping = TextWrapping.Wrap, Foreground = fg ?? Brushes.White, Margin = new Thickness(0, 1, 0, 1) }; }

        // ------------------------------------------------------------------ settings

        void LoadSettings()
        {
            try
            {
                // With no file the field defaults stay in place: auto backup on, keep 20, nothing
                // unticked.
                if (!File.Exists(SettingsFile)) return;
                foreach (var line in File.ReadAllLines(SettingsFile))
                {
                    // Splits on the first '=' only, so a value may itself contain '='; lines
                    // without one are skipped.
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                    // Off entries are added to the set, so duplicates collapse and both bare and
                    // "+" ids come back exactly as saved.
                    if (k == "off") foreach (var id in v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) off.Add(id.Trim());
                    else if (k == "auto") autoOnStart = v == "1";
                    else if (k == "keep") { int n; if (int.TryParse(v, out n) && n > 0) keepAuto = n; }
                }
            }
            catch { }
        }
        void SaveSettings()
        {
            try
            {
                // Rewrites the whole file on every change; the order of off entries follows
                // HashSet enumeration and is not meaningful. Write errors are swallowed, so a
                // failed save is lost silently.
                File.WriteAllLines(SettingsFile, new[]
                {
                    "off=" + string.Join(",", off),
                    "auto=" + (autoOnStart ? "1" : "0"),
                    "keep=" + keepAuto
                });
            }
            catch { }
        }
    }
}
