/*
 * Runs the tray companion's main borderless window and drives it from a status dictionary that it
 * fetches from a separate local controller process. Poll reads the status on a worker task, moves
 * back to the UI thread through OnUi, and passes it to ApplyState. ApplyState stores the settings,
 * rebuilds whichever page (home, pair, settings, disconnect or editor) the status calls for, and
 * refreshes labels and button states. User actions go through Command, which sends one request at
 * a time to the controller's "/local" path, disables buttons while it runs, and on success runs a
 * callback and then polls at once. The busy and polling flags keep at most one command and one
 * poll in flight. Preview mode renders fixed sample states to a bitmap and never contacts the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SodiumComputerLink {
    /// <summary>
    /// Page controls belong to the form itself. Each page builder clears the body and creates its
    /// controls again, so references such as sheet, count, connect or editorSurface are valid only
    /// while their page is showing. ClearBody sets them back to null.
    /// </summary>
    internal sealed class LinkWindow : Form {
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wparam, IntPtr lparam);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr window);
        /// <summary>
        /// When true, controller requests, tray setup, screen fitting and hiding are all skipped,
        /// so the form can be drawn offscreen from canned state.
        /// </summary>
        readonly bool preview;
        readonly Panel header = new Panel(), body = new Panel(), footer = new Panel();
        readonly Label account = Brand.Label("Not connected", 10f);
        readonly Label version = Brand.Label("", 11f);
        readonly Label notice = Brand.Label("Starting Computer Link…", 10f);
        readonly LinkButton minimize = new LinkButton("Minimize", false, "minimize");
        readonly LinkButton hide = new LinkButton("Keep running in background", false, "close");
        readonly LinkButton settings = new LinkButton("Settings", false, "settings");
        NotifyIcon tray;
        Icon trayIcon;
        /// <summary>
        /// Ticks every second on the other pages and every 250 ms while the editor page is shown.
        /// BuildHome and BuildEditor switch the interval.
        /// </summary>
        readonly System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// polling and busy each guard a single in-flight background request. exiting blocks
        /// further polls once closing starts. quitRequested disables actions after a quit is
        /// accepted. startupAttempted is passed by reference to the status reader. controllerSeen
        /// turns true after the first genuine status. connectOnReady asks for one automatic
        /// connect.
        /// </summary>
        bool polling, busy, exiting, quitRequested, startupAttempted, controllerSeen, connectOnReady;
        /// <summary>
        /// Polling failures within 20 seconds of this moment show the neutral starting message
        /// instead of the error text.
        /// </summary>
        DateTime firstAttempt = DateTime.UtcNow;
        /// <summary>
        /// Filled lazily from Protocol.ReadKey on the first request. It is cleared after a
        /// disconnect, so the next request reads it again.
        /// </summary>
        string key;
        /// <summary>
        /// currentPage takes one of "home", "pair", "settings", "disconnect" or "editor".
        /// lastNotice holds the truncated text last shown in the footer.
        /// </summary>
        string currentPage = "home", lastNotice = "Starting Computer Link…";
        /// <summary>
        /// Stays null until ApplyState accepts the first status. UpdateHome and UpdateAccount
        /// return early while it is null.
        /// </summary>
        Dictionary<string, object> state;
        /// <summary>
        /// Last show counter seen from the controller. Only an increase brings the window forward.
        /// </summary>
        int showSerial;
        List<string> folders = new List<string>();
        bool startup;
        ScrollSheet sheet;
        Label count, statusText, requestOrigin;
        LinkButton connect;
        EditorSurface editorSurface;
        LinkButton back;
        Label editorTitle;
        /// <summary>
        /// Last editor counter acted on. A new value opens the editor page if the status reports an
        /// editor pending or open.
        /// </summary>
        int editorSerial;
        /// <summary>
        /// Set once the status reports the editor open on the current editor page. After that, an
        /// editor that is neither open, pending nor opening sends the window back to the track
        /// list.
        /// </summary>
        bool editorSeen;
        /// <summary>
        /// editorContent is the last plugin size fitted, so a repeated size is ignored. homeSize is
        /// the client size to restore when leaving the editor.
        /// </summary>
        Size editorContent = Size.Empty, homeSize = Size.Empty;
        /// <summary>
        /// Serialized pair of the connected flag and the project, as last rendered by BuildHome.
        /// ApplyState compares a fresh one against it to decide whether the track list must be
        /// rebuilt.
        /// </summary>
        string projectSignature = "";

        /// <summary>
        /// Builds the fixed chrome (header, body, footer) and the first home page. Polling, the
        /// tray icon and screen fitting wait for Shown and are skipped in preview, so a form that
        /// is only rendered never starts them.
        /// </summary>
        internal LinkWindow(bool renderOnly = false, bool connectOnStartup = true) {
            preview = renderOnly;
            // Preview never auto-connects, whatever the caller asks.
            connectOnReady = !preview && connectOnStartup;
            Text = "Sodium — Computer Link";
            FormBorderStyle = FormBorderStyle.None;
            ControlBox = false;
            BackColor = Brand.Background;
            Font = Brand.Font(11f);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            ClientSize = new Size(820, 560);
            MinimumSize = new Size(440, 380);
            KeyPreview = true;
            DoubleBuffered = true;
            header.BackColor = body.BackColor = footer.BackColor = Brand.Background;
            // The body comes first in tab order, so keyboard focus starts in the page content
            // rather than the header buttons.
            body.TabIndex = 0; header.TabIndex = 1; footer.TabIndex = 2;
            Controls.AddRange(new Control[] { header, body, footer });
            header.Controls.AddRange(new Control[] { account, minimize, hide });
            footer.Controls.AddRange(new Control[] { settings, version, notice });
            header.Paint += PaintHeader;
            header.MouseDown += Drag;
            account.MouseDown += Drag;
            minimize.Click += (sender, e) => WindowState = FormWindowState.Minimized;
            hide.Click += (sender, e) => HideToTray();
            // The footer settings button toggles by page: from the editor it closes the editor,
            // from home it opens settings, and from any other page it returns home.
            settings.Click += delegate {
                if (currentPage == "editor") BackToTracks();
                else if (currentPage == "home") BuildSettings();
                else BuildHome();
            };
            // A user close only hides the window to the tray. Exit sets exiting first, so the real
            // close passes through, as do close reasons other than UserClosing.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                if (!exiting && !preview && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; HideToTray(); }
            };
            // Focus goes to the connect button when the home page has one. Polling starts right
            // away rather than after the first timer tick.
            Shown += delegate {
                if (connect != null) connect.Focus();
                if (!preview) {
                    FitScreen();
                    SetupTray();
                    poll.Start();
                    Poll();
                }
            };
            Resize += delegate { Arrange(); };
            // KeyPreview routes keys here first. Escape or Alt+Left steps back from any page other
            // than home, and Page Down or Page Up scrolls the current sheet one page.
            KeyDown += delegate(object sender, KeyEventArgs e) {
                if ((e.KeyCode == Keys.Escape || (e.Alt && e.KeyCode == Keys.Left)) && currentPage != "home")
                { if (currentPage == "editor") BackToTracks(); else BuildHome(); e.Handled = true; return; }
                if (sheet != null && (e.KeyCode == Keys.Next || e.KeyCode == Keys.Prior)) { sheet.ScrollPage(e.KeyCode == Keys.Next); e.Handled = true; }
            };
            poll.Tick += delegate { Poll(); };
            BuildHome();
            Arrange();
        }

        /// <summary>
        /// Ratio of the window's DPI to 96, read from the form's current auto-scale dimensions,
        /// since the form scales by DPI from 96. At 144 DPI it is 1.5.
        /// </summary>
        float ScaleFactor { get { return CurrentAutoScaleDimensions.Width / 96f; } }
        /// <summary>
        /// Converts a 96-DPI layout value to device pixels. Math.Round rounds halves to even, so at
        /// a scale of 1.5 U(28) gives 42 and U(27) gives 40, not 41.
        /// </summary>
        int U(int value) { return (int)Math.Round(value * ScaleFactor); }

        /// <summary>
        /// On small screens the minimum size shrinks to the working area. The size is capped 12
        /// pixels inside the working area, and the window is then centred in it.
        /// </summary>
        void FitScreen() {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(U(440), work.Width), Math.Min(U(380), work.Height));
            Size = new Size(Math.Min(Width, work.Width - 12), Math.Min(Height, work.Height - 12));
            Left = work.Left + (work.Width - Width) / 2;
            Top = work.Top + (work.Height - Height) / 2;
        }

        /// <summary>
        /// Lays out the chrome, then the body by whichever page is live: a sheet fills the body,
        /// the editor page places back button, title and surface, and otherwise the home controls
        /// are placed. Runs on every resize and after each page build.
        /// </summary>
        void Arrange() {
            int m = U(28), headerHeight = U(104), footerHeight = U(74);
            header.SetBounds(1, 1, ClientSize.Width - 2, headerHeight);
            footer.SetBounds(1, ClientSize.Height - footerHeight - 1, ClientSize.Width - 2, footerHeight);
            // The body is inset by m on both sides and sits between the header and footer.
            // Math.Max keeps each dimension at least 1 on tiny windows.
            body.SetBounds(m, headerHeight, Math.Max(1, ClientSize.Width - m * 2), Math.Max(1, ClientSize.Height - headerHeight - footerHeight));
            int controlWidth = U(36), gap = U(43);
            hide.SetBounds(header.Width - U(56), U(23), controlWidth, controlWidth);
            minimize.SetBounds(hide.Left - gap, hide.Top, controlWidth, controlWidth);
            // The account label starts further left when the window is narrow. PaintHeader shrinks
            // the wordmark at the same 650 threshold, so the two do not overlap.
            int left = U(ClientSize.Width < U(650) ? 220 : 262);
            account.SetBounds(left, U(22), Math.Max(20, minimize.Left - left - U(14)), U(47));
            account.TextAlign = ContentAlignment.MiddleRight;
            // Refreshed on every layout because the account text adds a line break when the window
            // is narrow.
            UpdateAccount();
            settings.SetBounds(m, U(12), U(40), U(40));
            version.SetBounds(m + U(56), U(14), U(72), U(35));
            version.ForeColor = Brand.Muted;
            // The label starts at 11 pt; its 9 pt font is made once, not on every layout.
            if (version.Font.Size != 9f) version.Font = Brand.Font(9f);
            notice.SetBounds(m + U(135), U(6), Math.Max(1, footer.Width - m * 2 - U(135)), U(57));
            notice.TextAlign = ContentAlignment.MiddleRight;
            // Checking sheet.Parent confirms the sheet is the live page content before it is
            // stretched to fill the body.
            if (sheet != null && sheet.Parent == body) { sheet.SetBounds(0, 0, body.Width, body.Height); LayoutSheet(); }
            else if (editorSurface != null) {
                back.SetBounds(0, 0, U(84), U(40));
                editorTitle.SetBounds(U(100), 0, Math.Max(1, body.Width - U(100)), U(40));
                editorSurface.SetBounds(0, U(52), body.Width, Math.Max(1, body.Height - U(52)));
            } else LayoutHome();
            header.Invalidate();
            Invalidate();
        }

        /// <summary>
        /// Draws the wordmark at 196 or 172 units wide and keeps a 196:47 ratio. For example, 172
        /// wide gives a height of (int)(172*47/196) = 41. Text is drawn instead when no wordmark
        /// image is available.
        /// </summary>
        void PaintHeader(object sender, PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (Brand.Wordmark != null) {
                int width = ClientSize.Width < U(650) ? 172 : 196;
                e.Graphics.DrawImage(Brand.Wordmark, U(28), U(25), U(width), U((int)(width * 47f / 196f)));
            } else using (var font = Brand.Font(24f, true))
                using (var brush = new SolidBrush(Brand.Text)) e.Graphics.DrawString("SODIUM.COLLAB", font, brush, U(28), U(24));
            using (var font = Brand.Font(10f)) using (var brush = new SolidBrush(Brand.Muted))
                e.Graphics.DrawString("Computer Link", font, brush, U(28), U(77));
        }

        /// <summary>
        /// Draws a one-pixel frame around the borderless window. Header and footer start at x = 1,
        /// so they never paint over it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (var pen = new Pen(Brand.Border)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        /// <summary>
        /// Handles left-button presses on the header and account label. It releases mouse capture,
        /// then sends the fixed message below to the form's own handle.
        /// </summary>
        void Drag(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); }
        }

        /// <summary>
        /// The executable's associated icon is used for both the window and the tray. Either a left
        /// or right click on the tray icon restores the window; there is no menu.
        /// </summary>
        void SetupTray() {
            trayIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Icon = trayIcon;
            tray = new NotifyIcon { Icon = trayIcon, Text = "Sodium Computer Link", Visible = true };
            tray.MouseClick += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right) Restore(); };
        }

        /// <summary>
        /// Preview forms are never hidden this way, so they stay available for drawing.
        /// </summary>
        void HideToTray() { if (!preview) Hide(); }

        /// <summary>
        /// Shows the window, un-minimizes it, activates it and forces it to the foreground, because
        /// restores are often triggered by background status rather than a click.
        /// </summary>
        void Restore() {
            Show(); WindowState = FormWindowState.Normal; Activate(); SetForegroundWindow(Handle);
        }

        /// <summary>
        /// Page controls are disposed from an array copy, because disposing a control removes it
        /// from the collection being iterated. The page references are then nulled so later layout
        /// and updates skip controls that no longer exist.
        /// </summary>
        void ClearBody() {
            foreach (Control control in body.Controls.Cast<Control>().ToArray()) control.Dispose();
            body.Controls.Clear();
            sheet = null;
            count = statusText = null;
            requestOrigin = null;
            connect = null; editorSurface = null; back = null; editorTitle = null;
        }

        /// <summary>
        /// Adds a page button with its click handler to the given owner panel. Callers tag the
        /// result so LayoutSheet can find it.
        /// </summary>
        LinkButton Button(Panel owner, string text, EventHandler action, bool primary = false) {
            var button = new LinkButton(text, primary);
            button.Click += action;
            owner.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Label width is the owner's width at build time. LayoutSheet widens sheet labels
        /// afterwards, once the page width is known.
        /// </summary>
        Label Label(Panel owner, string text, int top, float size = 11f, bool bold = false) {
            Label label = Brand.Label(text, size, bold);
            label.SetBounds(0, U(top), owner.Width, U(30));
            owner.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Builds one of two home layouts. When connected with a project, it shows a scrollable
        /// track list. Otherwise it shows the connect button, plugin count and status line. It also
        /// records projectSignature, so ApplyState rebuilds only when the connected flag or project
        /// changes.
        /// </summary>
        void BuildHome() {
            // Leaving the editor restores the normal minimum size and the size saved in
            // BuildEditor, because FitEditor may have grown the window.
            if (currentPage == "editor") {
                MinimumSize = new Size(U(440), U(380));
                if (!homeSize.IsEmpty) ClientSize = homeSize;
            }
            currentPage = "home"; poll.Interval = 1000; settings.AccessibleName = "Settings";
            ClearBody();
            projectSignature = Protocol.Json.Serialize(new object[] { Protocol.Flag(state, "connected"), Protocol.Object(state, "project") });
            Dictionary<string, object> project = Protocol.Object(state, "project");
            if (Protocol.Flag(state, "connected") && project != null) {
                sheet = new ScrollSheet { AccessibleName = "Project plugins" };
                body.Controls.Add(sheet);
                Panel page = sheet.Page;
                Label(page, Protocol.Display(Protocol.Text(project, "name", "Project"), 160), 0, 20f, true);
                object[] tracks = Protocol.Array(project, "tracks");
                if (tracks.Length == 0) Label(page, "This project has no VST tracks.", 52).ForeColor = Brand.Muted;
                for (int index = 0; index < tracks.Length; index++) {
                    var track = tracks[index] as Dictionary<string, object>;
                    if (track == null) continue;
                    // Rows are 82 units apart, starting at 56. Index 2 puts the title at 138, the
                    // plugin line at 167 and the Open button at 145. Skipped non-dictionary
                    // entries still use their index, so they leave a gap.
                    int top = 56 + index * 82;
                    string id = Protocol.Text(track, "id", "");
                    Label title = Label(page, Protocol.Display(Protocol.Text(track, "name", ""), 160), top, 12f, true);
                    title.Tag = "track-title";
                    string plugin = Protocol.Text(track, "plugin", "");
                    // Tracks the user cannot edit name the hosting owner. Editable tracks whose
                    // plugin is not available are marked as not installed.
                    if (!Protocol.Flag(track, "editable")) plugin += " · Hosted by @" + Protocol.Text(track, "owner", "");
                    else if (!Protocol.Flag(track, "available")) plugin += " · Not installed";
                    var meta = Label(page, Protocol.Display(plugin, 200), top + 29, 10f);
                    meta.ForeColor = Brand.Muted; meta.Tag = "track-title";
                    // The empty success callback is deliberate: the page switch happens later,
                    // when a status arrives with a new editorSerial. The button's Name holds the
                    // track id, so UpdateTrackButtons can match it back to its track.
                    var open = Button(page, "Open", delegate { Command("/local", new { type = "open-track", trackId = id }, delegate { }); });
                    open.Tag = "track-open"; open.Name = id; open.AccessibleName = "Open " + Protocol.Text(track, "name", "");
                    open.AccessibleDescription = plugin; open.Enabled = TrackEnabled(track);
                    open.SetBounds(0, U(top + 7), U(86), U(40));
                }
                // The sheet is at least 120 units tall. Four tracks give 56 + 4*82 = 384.
                sheet.SetHeight(U(Math.Max(120, 56 + tracks.Length * 82)));
                Arrange();
                return;
            }
            connect = Button(body, "Connect to Sodium", delegate { ConnectLink(); }, true);
            connect.Font = Brand.Font(17f, true);
            count = Brand.Label("Loading installed plugins…", 12f); count.TextAlign = ContentAlignment.MiddleCenter;
            body.Controls.Add(count);
            statusText = Brand.Label("", 10f); statusText.TextAlign = ContentAlignment.MiddleCenter; statusText.ForeColor = Brand.Muted;
            body.Controls.Add(statusText);
            LayoutHome();
            UpdateHome();
        }

        /// <summary>
        /// Open is allowed only when no command or quit is in flight, the track is editable and
        /// available, and the status reports none of loading, recording, rendering or ready.
        /// </summary>
        bool TrackEnabled(Dictionary<string, object> track) {
            return !busy && !quitRequested && Protocol.Flag(track, "editable") && Protocol.Flag(track, "available")
                && !Protocol.Flag(state, "loading") && !Protocol.Flag(state, "recording") && !Protocol.Flag(state, "rendering") && !Protocol.Flag(state, "ready");
        }

        /// <summary>
        /// Saves the home size only when arriving from another page, so rebuilding the editor never
        /// overwrites it with an enlarged editor size. Resetting editorContent makes the next
        /// reported plugin size refit the window.
        /// </summary>
        void BuildEditor() {
            if (currentPage != "editor") homeSize = ClientSize;
            currentPage = "editor"; poll.Interval = 250; editorContent = Size.Empty;
            settings.AccessibleName = "Back to plugins";
            ClearBody(); editorSeen = false;
            back = Button(body, "Back", delegate { BackToTracks(); });
            Dictionary<string, object> project = Protocol.Object(state, "project"), context = Protocol.Object(state, "context");
            // Finds the track whose id matches the context's trackId. Without a match, the title
            // falls back to the status "plugin" text.
            Dictionary<string, object> track = Protocol.Array(project, "tracks").OfType<Dictionary<string, object>>()
                .FirstOrDefault(item => Protocol.Text(item, "id", "") == Protocol.Text(context, "trackId", ""));
            editorTitle = Brand.Label(Protocol.Display(track == null ? Protocol.Text(state, "plugin", "Opening plugin…") : Protocol.Text(track, "name", ""), 160), 12f, true);
            body.Controls.Add(editorTitle);
            editorSurface = new EditorSurface();
            body.Controls.Add(editorSurface);
            Arrange();
            // Sends the form handle, the canvas handle and this process's id as 64-bit numbers,
            // with an empty success callback.
            if (!preview) Command("/local", new { type = "editor-host",
                owner = Handle.ToInt64(), view = editorSurface.Canvas.Handle.ToInt64(), pid = Process.GetCurrentProcess().Id }, delegate { });
            back.Focus();
        }

        /// <summary>
        /// Grows the window to the plugin content plus chrome: two 28-unit margins across, and the
        /// 104 header, 74 footer and 52 editor bar down, each floored at the normal minimum. At
        /// scale 1, a 640x360 editor gives 696x590.
        /// </summary>
        void FitEditor(int width, int height) {
            // A repeated size returns early, so a steady 250 ms poll does not keep resizing and
            // moving the window.
            var content = new Size(width, height); if (content == editorContent) return; editorContent = content;
            Size wanted = new Size(Math.Max(U(440), width + U(28) * 2), Math.Max(U(380), height + U(104) + U(74) + U(52)));
            MinimumSize = wanted; ClientSize = wanted; Arrange();
            var work = Screen.FromControl(this).WorkingArea;
            // After growing, the window is pushed back inside the working area, first from the
            // right and bottom, then from the left and top.
            Left = Math.Max(work.Left, Math.Min(Left, work.Right - Width));
            Top = Math.Max(work.Top, Math.Min(Top, work.Bottom - Height));
        }

        /// <summary>
        /// Asks the controller to close the editor and returns home only once it succeeds. On
        /// failure, Command leaves the editor page up with an error notice. Preview returns home at
        /// once.
        /// </summary>
        void BackToTracks() {
            if (preview) { BuildHome(); return; }
            Command("/local", new { type = "close-editor" }, delegate { BuildHome(); });
        }


        /// <summary>
        /// Centres a 186-unit block (connect button, count, status) vertically, with at least 6
        /// units at the top. The button is at most 420 units wide.
        /// </summary>
        void LayoutHome() {
            if (connect == null) return;
            int width = Math.Min(U(420), body.Width - U(12)), top = Math.Max(U(6), (body.Height - U(186)) / 2);
            connect.SetBounds((body.Width - width) / 2, top, width, U(76));
            count.SetBounds(0, top + U(96), body.Width, U(32));
            statusText.SetBounds(0, top + U(132), body.Width, U(54));
        }

        /// <summary>
        /// Does nothing unless state exists and the connect layout is showing. Status text
        /// precedence is scanning, then loading, then connected, then connecting, then the default
        /// prompt.
        /// </summary>
        void UpdateHome() {
            if (state == null || connect == null) return;
            int plugins = Protocol.Array(state, "catalog").Length;
            count.Text = plugins + (plugins == 1 ? " plugin linked to Sodium" : " plugins linked to Sodium");
            var progress = Protocol.Object(state, "scanProgress");
            // For example, done 12 of total 40 shows "Scanning plugins… 12 / 40". Missing values
            // show as 0.
            statusText.Text = Protocol.Flag(state, "scanning") ? "Scanning plugins… " + Protocol.Text(progress, "done", "0") + " / " + Protocol.Text(progress, "total", "0")
                : Protocol.Flag(state, "loading") ? "Opening plugin…"
                : Protocol.Flag(state, "connected") ? "Your plugins are available in the studio’s Installed list."
                : Protocol.Flag(state, "connecting") ? "Waiting for your signed-in Sodium tab…"
                : "Open Sodium in your browser, then connect.";
            connect.Text = Protocol.Flag(state, "connected") ? "Connected to Sodium" : Protocol.Flag(state, "connecting") ? "Connecting…" : "Connect to Sodium";
            connect.AccessibleName = connect.Text;
            // Disabled once connected, so the connect button cannot start another connection.
            connect.Enabled = !busy && !quitRequested && state != null && !Protocol.Flag(state, "connected");
        }

        void ConnectLink() {
            Command("/local", new { type = "connect" }, delegate { Notice("Waiting for your signed-in Sodium tab…"); });
        }

        /// <summary>
        /// Shows the approval page for one browser request. The request's nonce is captured in both
        /// button handlers, and either choice returns home after the controller accepts it.
        /// </summary>
        void BuildPair(Dictionary<string, object> request) {
            currentPage = "pair";
            ClearBody();
            sheet = new ScrollSheet();
            body.Controls.Add(sheet);
            Panel page = sheet.Page;
            Label(page, "Allow this browser?", 20, 23f, true);
            Label(page, Protocol.Display(Protocol.Text(request, "account", "Sodium browser"), 80), 72, 13f, true);
            requestOrigin = Label(page, Protocol.Display(Protocol.Text(request, "origin", ""), 120), 112, 10f);
            requestOrigin.ForeColor = Brand.Lilac;
            Label(page, "Use plugins installed on this computer.", 157);
            string nonce = Protocol.Text(request, "nonce", "");
            Button(page, "Allow browser", delegate { Command("/local", new { type = "approve", nonce }, delegate { BuildHome(); }); }, true).Tag = "pair-allow";
            Button(page, "Decline", delegate { Command("/local", new { type = "reject", nonce }, delegate { BuildHome(); }); }).Tag = "pair-reject";
            sheet.SetHeight(U(300));
            Arrange();
        }

        /// <summary>
        /// Settings rows sit at fixed offsets below the folder list, from y = 127 + 46 per folder;
        /// two folders give y = 219. LayoutSheet repeats these offsets, so the two must change
        /// together.
        /// </summary>
        void BuildSettings() {
            currentPage = "settings"; settings.AccessibleName = "Back to connection";
            ClearBody();
            sheet = new ScrollSheet(); body.Controls.Add(sheet);
            Panel page = sheet.Page;
            Label(page, "Settings", 0, 22f, true);
            Label(page, "Plugin folders", 53, 12f, true);
            Label(page, "Standard VST3 folders are scanned automatically.", 87, 10f).ForeColor = Brand.Muted;
            for (int index = 0; index < folders.Count; index++) {
                string folder = folders[index];
                var label = Label(page, folder, 124 + index * 46, 10f); label.Tag = "folder-label";
                var remove = new LinkButton("Remove " + folder, false, "remove"); remove.Tag = "folder-remove";
                // Removes by value, so duplicate entries of the same folder all go in one save.
                remove.Click += delegate { SaveFolders(folders.Where(x => x != folder).ToList()); };
                page.Controls.Add(remove);
            }
            int y = 127 + folders.Count * 46;
            Button(page, "Add folders", delegate { AddFolders(); }).Tag = "add-folder";
            Button(page, Protocol.Flag(state, "scanning") ? "Scanning…" : "Rescan plugins", delegate { Command("/local", new { type = "scan" }, delegate { Notice("Scanning plugins…"); }); }).Tag = "scan";
            Label(page, "Start with Windows", y + 59, 12f, true);
            // Sends the full settings with the startup flag flipped. The local flag and the page
            // change only after the controller accepts.
            Button(page, startup ? "On" : "Off", delegate {
                bool target = !startup;
                Command("/local", new { type = "settings", folders = folders.ToArray(), startup = target },
                    delegate { startup = target; BuildSettings(); });
            }).Tag = "startup";
            Label(page, "Pairing", y + 120, 12f, true);
            Button(page, "Copy pairing code", delegate { CopyPairing(); }).Tag = "copy";
            Button(page, "Disconnect browsers", delegate { ConfirmDisconnect(); }).Tag = "disconnect";
            Label(page, "Disconnect revokes access for every paired browser.", y + 201, 10f).ForeColor = Brand.Muted;
            Button(page, "Back", delegate { BuildHome(); }).Tag = "back";
            Button(page, "Quit Computer Link", delegate { QuitLink(); }).Tag = "quit";
            sheet.SetHeight(U(y + 296));
            Arrange();
        }

        /// <summary>
        /// Positions tagged controls once the sheet page width is known, using the same 96-unit
        /// offsets as the builders. Place skips any tag that is missing, so each branch is safe on
        /// a partly built page.
        /// </summary>
        void LayoutSheet() {
            if (sheet == null) return;
            Panel page = sheet.Page;
            int width = page.Width;
            foreach (var label in page.Controls.OfType<Label>()) label.Width = Math.Max(1, width - U(8));

            if (currentPage == "settings") {
                int index = 0;
                // Remove buttons pair with folder labels by order. Each button sits at 120 +
                // index*46, just beside its label at 124 + index*46.
                foreach (Control control in page.Controls.Cast<Control>().Where(c => Convert.ToString(c.Tag) == "folder-remove")) {
                    control.SetBounds(width - U(42), U(120 + index * 46), U(36), U(36));
                    index++;
                }
                foreach (Control control in page.Controls.Cast<Control>().Where(c => Convert.ToString(c.Tag) == "folder-label"))
                    control.Width = width - U(54);
                int y = U(127 + folders.Count * 46);
                // Button pairs split the width in half, never below 135 units. At width 600 and
                // scale 1, half is (600 - 12) / 2 = 294, and the right button starts at 306.
                int half = Math.Max(U(135), (width - U(12)) / 2);
                Place(page, "add-folder", 0, y, half, U(40));
                Place(page, "scan", half + U(12), y, width - half - U(12), U(40));
                Place(page, "startup", width - U(85), y + U(56), U(80), U(38));
                Place(page, "copy", 0, y + U(159), half, U(40));
                Place(page, "disconnect", half + U(12), y + U(159), width - half - U(12), U(40));
                Place(page, "back", 0, y + U(247), U(90), U(40));
                Place(page, "quit", width - U(200), y + U(247), U(195), U(40));
            } else if (currentPage == "pair") {
                Place(page, "pair-allow", 0, U(223), Math.Min(U(230), width / 2 - U(6)), U(48));
                Place(page, "pair-reject", width / 2 + U(6), U(223), Math.Min(U(180), width / 2 - U(6)), U(48));
            } else if (currentPage == "disconnect") {
                Place(page, "confirm", 0, U(160), width / 2 - U(6), U(45));
                Place(page, "cancel", width / 2 + U(6), U(160), width / 2 - U(6), U(45));
            } else if (currentPage == "home") {
                foreach (Control control in page.Controls.Cast<Control>().Where(c => Convert.ToString(c.Tag) == "track-title")) control.Width = Math.Max(1, width - U(108));
                foreach (Control control in page.Controls.Cast<Control>().Where(c => Convert.ToString(c.Tag) == "track-open")) control.Left = width - U(90);
            }
        }

        /// <summary>
        /// Sets the bounds of the first control carrying the tag, keeping the width at least 1, and
        /// raises it above the full-width labels, such as the one beside the startup button.
        /// Nothing happens if no control has that tag.
        /// </summary>
        static void Place(Panel panel, string tag, int x, int y, int width, int height) {
            var control = panel.Controls.Cast<Control>().FirstOrDefault(c => Convert.ToString(c.Tag) == tag);
            if (control != null) { control.SetBounds(x, y, Math.Max(1, width), height); control.BringToFront(); }
        }

        /// <summary>
        /// The local folder list is replaced only after the controller accepts the new list. The
        /// current startup flag is resent unchanged.
        /// </summary>
        void SaveFolders(List<string> updated) {
            Command("/local", new { type = "settings", folders = updated.ToArray(), startup }, delegate {
                folders = updated; BuildSettings();
            });
        }

        /// <summary>
        /// Reads the key fresh rather than using the cache. Any failure, from reading the key or
        /// from the clipboard, becomes an error notice.
        /// </summary>
        void CopyPairing() {
            try {
                Clipboard.SetText(preview ? "Preview pairing code" : Protocol.ReadKey());
                Notice("Pairing code copied. Keep it private.");
            } catch { Notice("Pairing code could not be copied. Try again.", true); }
        }

        void ConfirmDisconnect() {
            currentPage = "disconnect";
            ClearBody();
            sheet = new ScrollSheet(); body.Controls.Add(sheet);
            Panel page = sheet.Page;
            Label(page, "Disconnect every browser?", 15, 22f, true);
            Label(page, "Paired browsers will need your approval to connect again.", 78);
            Button(page, "Disconnect", delegate {
                // The cached key is dropped after a disconnect, so the next request reads it
                // again.
                Command("/local", new { type = "disconnect" }, delegate { key = null; Notice("Browser access revoked."); BuildHome(); });
            }, true).Tag = "confirm";
            Button(page, "Cancel", delegate { BuildSettings(); }).Tag = "cancel";
            sheet.SetHeight(U(240));
            Arrange();
        }

        /// <summary>
        /// A null or empty selection changes nothing. Picker failures show a notice with the
        /// message trimmed to 150 characters.
        /// </summary>
        void AddFolders() {
            try {
                var selected = NativeFolders.Choose(Handle);
                if (selected != null && selected.Count > 0) SaveFolders(Protocol.MergeFolders(folders, selected));
            } catch (Exception exception) { Notice("Folders could not be selected. " + Protocol.Display(exception.Message, 150), true); }
        }

        /// <summary>
        /// The visible text is shortened by Protocol.Display to 230, while the accessible name
        /// keeps the full message. ApplyState reads lastNotice to clear the startup message.
        /// </summary>
        void Notice(string message, bool error = false) {
            lastNotice = Protocol.Display(message, 230); notice.Text = lastNotice;
            notice.ForeColor = error ? Brand.Error : Brand.Muted;
            notice.AccessibleName = message;
        }

        /// <summary>
        /// Runs one controller request off the UI thread. A call made while busy or in preview is
        /// dropped without feedback. On success it clears the notice, runs the callback and polls
        /// at once. With closeUnavailable set, a controller that is already unreachable closes the
        /// window instead of reporting an error.
        /// </summary>
        void Command(string path, object command, Action success, bool closeUnavailable = false) {
            if (busy || preview) return;
            busy = true; SetButtons(false); Notice("Working…");
            // Set on the worker and read in the continuation, which runs only after the worker
            // task has finished.
            bool closeShell = false;
            Task.Factory.StartNew(delegate {
                try { if (key == null) key = Protocol.ReadKey(); return Protocol.Request(path, key, command); }
                catch (Exception exception) {
                    if (closeUnavailable && Protocol.CanCloseUnavailable(exception, Protocol.ControllerUnavailable))
                    { closeShell = true; return null; }
                    // Other failures are rethrown so the task faults and the continuation reports
                    // the message.
                    throw;
                }
            }).ContinueWith(delegate(Task<Dictionary<string, object>> task) {
                OnUi(delegate {
                    busy = false; SetButtons(true);
                    if (closeShell) { Exit(); return; }
                    // A failure also clears quitRequested, so a rejected quit can be tried again.
                    if (task.IsFaulted) { Notice(task.Exception.GetBaseException().Message, true); quitRequested = false; return; }
                    // The notice is cleared before the callback, so any notice the callback sets
                    // stays visible.
                    Notice(""); success(); Poll();
                });
            });
        }

        /// <summary>
        /// Enables or disables body, sheet and footer buttons together. Track restrictions are
        /// applied again afterwards, so enabling everything does not unlock tracks that
        /// TrackEnabled forbids.
        /// </summary>
        void SetButtons(bool enabled) {
            foreach (var button in body.Controls.OfType<LinkButton>()) button.Enabled = enabled;
            if (sheet != null) foreach (var button in sheet.Page.Controls.OfType<LinkButton>()) button.Enabled = enabled;
            settings.Enabled = enabled;
            UpdateTrackButtons();
        }

        /// <summary>
        /// Matches each Open button to its track by id. A button whose track has left the status is
        /// disabled.
        /// </summary>
        void UpdateTrackButtons() {
            if (currentPage != "home" || sheet == null) return;
            var tracks = Protocol.Array(Protocol.Object(state, "project"), "tracks").OfType<Dictionary<string, object>>().ToArray();
            foreach (var button in sheet.Page.Controls.OfType<LinkButton>().Where(b => Convert.ToString(b.Tag) == "track-open").ToArray()) {
                var track = tracks.FirstOrDefault(t => Protocol.Text(t, "id", "") == button.Name);
                button.Enabled = track != null && TrackEnabled(track);
            }
        }

        /// <summary>
        /// Sets closeUnavailable, so a controller that has already gone closes the window. Once
        /// accepted, all buttons stay disabled until the controller exits or reports an error.
        /// </summary>
        void QuitLink() {
            if (quitRequested || busy) return;
            Command("/local", new { type = "quit" }, delegate {
                quitRequested = true;
                Notice("Finishing audio and closing Computer Link…");
                SetButtons(false);
            }, true);
        }

        /// <summary>
        /// Launches the bundled pythonw runtime with the app script and "--controller" from the
        /// install folder. It throws if either file is missing. The executable's path is passed in
        /// SODIUM_LINK_EXE, and the process handle is released at once without waiting.
        /// </summary>
        void StartController() {
            string runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "pythonw.exe");
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "sodium-computer-link.py");
            if (!File.Exists(runtime) || !File.Exists(script)) throw new InvalidOperationException("Computer Link installation is incomplete. Run the installer again.");
            Directory.CreateDirectory(Protocol.DataPath);
            var info = new ProcessStartInfo(runtime, "\"" + script + "\" --controller") {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            info.EnvironmentVariables["SODIUM_LINK_EXE"] = Application.ExecutablePath;
            using (Process.Start(info)) { }
        }

        /// <summary>
        /// Skipped while a poll is in flight, in preview or after exiting starts.
        /// Protocol.ReadStatus receives the status request, a key refresher, the controller
        /// launcher and the launch, seen and quit flags.
        /// </summary>
        void Poll() {
            if (polling || preview || exiting) return;
            polling = true;
            Task.Factory.StartNew(delegate {
                return Protocol.ReadStatus(delegate {
                    if (key == null) key = Protocol.ReadKey();
                    return Protocol.Request("/local", key, null);
                }, delegate { key = Protocol.ReadKey(); }, StartController, ref startupAttempted, controllerSeen, quitRequested);
            }).ContinueWith(delegate(Task<Dictionary<string, object>> task) {
                OnUi(delegate {
                    polling = false;
                    if (task.IsFaulted) {
                        Exception error = task.Exception.GetBaseException();
                        // An unreachable controller after a requested quit means it has finished,
                        // so the window closes.
                        if (quitRequested && Protocol.CanCloseUnavailable(error, Protocol.ControllerUnavailable)) { Exit(); return; }
                        account.Text = "Not connected";
                        // After the 20-second grace period, network failures get repair guidance
                        // and other failures show their own message.
                        if (DateTime.UtcNow - firstAttempt > TimeSpan.FromSeconds(20)) Notice(error is WebException
                            ? "Computer Link is unavailable. Quit and reopen it, or run the installer to repair it." : error.Message, true);
                        else Notice("Starting Computer Link…");
                        return;
                    }
                    ApplyState(task.Result);
                });
            });
        }

        /// <summary>
        /// Applies one status to the window. A reply without the computerLink flag is treated as
        /// another program on the local port and is not stored.
        /// </summary>
        void ApplyState(Dictionary<string, object> next) {
            if (!Protocol.Flag(next, "computerLink")) { Notice("Another program is using Computer Link’s local port. Close it, then reopen Computer Link.", true); return; }
            state = next; controllerSeen = true;
            // quitRequested stays set once the controller reports quitting or quitReady. Either of
            // those flags then closes the window straight away.
            quitRequested = quitRequested || Protocol.Flag(next, "quitting") || Protocol.Flag(next, "quitReady");
            if (Protocol.Flag(next, "quitting") || Protocol.Flag(next, "quitReady")) { Exit(); return; }
            // The automatic connect fires once, on the first status that arrives while no command
            // runs, and only if not already connected.
            if (connectOnReady && !busy) {
                connectOnReady = false;
                if (!Protocol.Flag(next, "connected")) ConnectLink();
            }
            UpdateAccount();
            version.Text = "v" + Protocol.Display(Protocol.Text(state, "version", ""), 12);
            var local = Protocol.Object(state, "settings");
            // Folders and the startup flag are replaced from each status, so the settings page
            // reflects the controller's copy.
            folders = Protocol.Array(local, "folders").Select(Convert.ToString).ToList();
            startup = Protocol.Flag(local, "startup");
            string error = Protocol.Text(state, "error", "");
            // A status error takes precedence over the other notices. If it arrives during a quit,
            // the quit is cancelled and buttons come back so the user can act.
            if (error.Length > 0) {
                Notice(error, true);
                if (quitRequested) { quitRequested = false; SetButtons(true); }
            }
            else if (Protocol.Flag(state, "quitting")) Notice("Finishing audio and closing Computer Link…");
            else if (Protocol.Array(state, "scanErrors").Length > 0) Notice(Protocol.Array(state, "scanErrors").Length + " plugins could not be scanned. Check their licenses and rescan.", true);
            else if (lastNotice == "Starting Computer Link…") Notice("");
            int serial;
            // A non-numeric value is ignored. Any change is recorded, but only an increase
            // restores the window.
            if (int.TryParse(Protocol.Text(state, "showSerial", ""), out serial) && serial != showSerial) {
                if (serial > showSerial) Restore(); showSerial = serial;
            }
            object[] requests = Protocol.Array(state, "requests");
            // Only the first pending request is shown, and not while a command runs. When the list
            // empties while the pair page is open, home returns.
            if (!busy && requests.Length > 0 && currentPage != "pair") {
                var request = requests[0] as Dictionary<string, object>;
                if (request != null) { BuildPair(request); Restore(); }
            } else if (requests.Length == 0 && currentPage == "pair" && !busy) BuildHome();
            // The serial is checked only when no command runs, so a change seen while busy is
            // acted on at a later poll.
            int editor; if (!busy && int.TryParse(Protocol.Text(state, "editorSerial", ""), out editor) && editor != editorSerial) {
                editorSerial = editor;
                if (Protocol.Flag(state, "editorPending") || Protocol.Flag(state, "editorOpen")) { BuildEditor(); Restore(); }
            }
            if (currentPage == "editor" && editorSurface != null) {
                if (Protocol.Flag(state, "editorOpen")) editorSeen = true;
                var size = Protocol.Object(state, "editorSize"); int width, height;
                // The window is refitted only when the editor is attached and both reported
                // dimensions parse to positive numbers.
                if (Protocol.Flag(state, "editorAttached") && int.TryParse(Protocol.Text(size, "width", ""), out width)
                    && int.TryParse(Protocol.Text(size, "height", ""), out height) && width > 0 && height > 0) FitEditor(width, height);
                string editorError = Protocol.Text(state, "editorError", "");
                if (editorError.Length > 0) Notice(editorError, true);
                // The loading indicator shows only while the editor is not attached and there is
                // neither an editor error nor a general error.
                editorSurface.ShowLoading(!Protocol.Flag(state, "editorAttached") && editorError.Length == 0 && Protocol.Text(state, "error", "").Length == 0);
                // Once an editor has been seen and is no longer open, pending or opening, the
                // window returns to the track list.
                if (!busy && editorSeen && !Protocol.Flag(state, "editorOpen") && !Protocol.Flag(state, "editorPending") && !Protocol.Flag(state, "editorOpening")) BuildHome();
            }
            var signature = Protocol.Json.Serialize(new object[] { Protocol.Flag(state, "connected"), Protocol.Object(state, "project") });
            // Rebuilt only on the home page and when no command runs. Otherwise projectSignature
            // stays old, so a later status triggers the rebuild.
            if (signature != projectSignature && currentPage == "home" && !busy) BuildHome();
            UpdateTrackButtons();
            UpdateHome();
        }

        /// <summary>
        /// For the hit-test message, the base result is taken first. Within a U(6) band at the
        /// window edge it is replaced with a fixed code for each edge or corner. The point comes
        /// from the low and high 16 bits of LParam, each cast to short to keep negative screen
        /// coordinates.
        /// </summary>
        protected override void WndProc(ref Message message) {
            const int hit = 0x0084;
            if (message.Msg == hit) {
                base.WndProc(ref message);
                var point = PointToClient(new Point((short)(message.LParam.ToInt64() & 0xffff), (short)(message.LParam.ToInt64() >> 16 & 0xffff)));
                int grip = U(6);
                bool left = point.X < grip, right = point.X >= ClientSize.Width - grip, top = point.Y < grip, bottom = point.Y >= ClientSize.Height - grip;
                // Top wins over bottom, and left over right. A point in two bands gets the corner
                // code, and a point in one band gets the edge code.
                if (left || right || top || bottom) message.Result = new IntPtr(top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : 11);
                return;
            }
            base.WndProc(ref message);
        }

        /// <summary>
        /// Queues work onto the UI thread from background continuations. It is skipped once the
        /// form is disposed, and an InvalidOperationException from BeginInvoke is swallowed.
        /// </summary>
        void OnUi(Action action) {
            if (IsDisposed || Disposing) return;
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Below 550 scaled pixels, the account name moves to a second line. A connected state
        /// without an account name shows "Browser connected".
        /// </summary>
        void UpdateAccount() {
            if (state == null) return;
            string display = Protocol.Display(Protocol.Text(state, "account", ""), 60);
            account.Text = Protocol.Flag(state, "connected") ? (display.Length == 0 ? "Browser connected" : "Connected to" + (ClientSize.Width < U(550) ? "\n" : " ") + display) : "Not connected";
            account.AccessibleName = Protocol.Flag(state, "connected") ? "Connected to " + display : "Not connected";
        }

        /// <summary>
        /// exiting is set before Close, so FormClosing lets the close through, and stopping the
        /// timer prevents new polls.
        /// </summary>
        void Exit() { exiting = true; poll.Stop(); Close(); }

        /// <summary>
        /// Four sample tracks: two editable and available, one hosted by another owner, and one
        /// missing its plugin. The self-check relies on this order.
        /// </summary>
        static Dictionary<string, object> PreviewProject() {
            return Protocol.Json.Deserialize<Dictionary<string, object>>("{\"id\":\"project\",\"name\":\"Evening session\",\"tracks\":[{\"id\":\"piano\",\"name\":\"Piano — long instrument track name with a saved preset\",\"plugin\":\"Synthetic piano\",\"editable\":true,\"available\":true},{\"id\":\"bass\",\"name\":\"Bass\",\"plugin\":\"Synthetic bass\",\"editable\":true,\"available\":true},{\"id\":\"shared\",\"name\":\"Shared pad\",\"plugin\":\"Synthetic pad\",\"owner\":\"collaborator\",\"editable\":false,\"available\":true},{\"id\":\"missing\",\"name\":\"Lead\",\"plugin\":\"Missing generator\",\"editable\":true,\"available\":false}]}");
        }

        /// <summary>
        /// Renders one sample state offscreen at -32000 without a taskbar entry, applies a canned
        /// status, builds the page for the mode, then saves a bitmap of the whole form to output.
        /// </summary>
        internal void Preview(string output, string mode, int width, int height) {
            ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-32000, -32000); Show();
            ClientSize = new Size(width, height);
            state = Protocol.Json.Deserialize<Dictionary<string, object>>("{\"computerLink\":true,\"version\":\"0.8.3\",\"catalog\":[{},{},{}],\"connected\":true,\"account\":\"@musicmaker\",\"settings\":{\"folders\":[\"C:\\\\Music Tools\\\\VST3\"],\"startup\":true},\"requests\":[]}");
            ApplyState(state); folders = new List<string> { @"C:\Music Tools\VST3" }; startup = true;
            if (mode == "pairing") BuildPair(new Dictionary<string, object> { { "nonce", "preview" }, { "account", "@musicmaker" }, { "origin", "https://studio.example" } });
            else if (mode == "settings") BuildSettings();
            else if (mode == "error") Notice("Finish or recover the pending take before quitting.", true);
            else if (mode == "disconnected") { state["connected"] = false; state["account"] = ""; ApplyState(state); }
            else if (mode == "tracks" || mode == "editor") {
                state["project"] = PreviewProject(); BuildHome();
                if (mode == "editor") {
                    state["context"] = new Dictionary<string, object> { { "trackId", "piano" } }; BuildEditor(); FitEditor(640, 360);
                    var canvas = Brand.Label("Plugin editor", 18f); canvas.SetBounds(U(24), U(24), U(260), U(48));
                    editorSurface.Canvas.Controls.Add(canvas);
                }
            }
            Arrange();
            using (var bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height)); bitmap.Save(output); }
            Hide();
        }

        /// <summary>
        /// Clears the busy and quit flags, re-enables buttons, shows the message trimmed to 150
        /// characters, and brings the window forward.
        /// </summary>
        internal void ReportError(Exception error) {
            busy = false; quitRequested = false; SetButtons(true);
            Notice("Computer Link could not complete this action. " + Protocol.Display(error.Message, 150), true);
            Restore();
        }

        /// <summary>
        /// Self-check that runs a sequence of synthetic statuses through ApplyState and throws
        /// InvalidOperationException at the first wrong display, layout or enablement. It covers
        /// the catalog count, pairing, connection states, clipping at three sizes, track
        /// restrictions, editor loading and sizing, and quit error recovery.
        /// </summary>
        internal void VerifyStates() {
            var next = Protocol.Json.Deserialize<Dictionary<string, object>>("{\"computerLink\":true,\"version\":\"test\",\"catalog\":[{},{}],\"requests\":[],\"settings\":{\"folders\":[],\"startup\":true}}");
            ApplyState(next);
            if (count.Text != "2 plugins linked to Sodium") throw new InvalidOperationException("Catalog display failed.");
            next["requests"] = new object[] { new Dictionary<string, object> { { "nonce", "request-one" }, { "account", "Verified musician" }, { "origin", "https://studio.example" } } };
            ApplyState(next);
            if (currentPage != "pair" || requestOrigin.Text != "https://studio.example") throw new InvalidOperationException("Pair request display failed.");
            next["requests"] = new object[0]; ApplyState(next);
            if (currentPage != "home") throw new InvalidOperationException("Expired pair request remained visible.");
            next["connecting"] = true; ApplyState(next);
            if (connect.Text != "Connecting…") throw new InvalidOperationException("Automatic connection wait was not displayed.");
            next["connected"] = true; ApplyState(next);
            if (connect.Enabled || connect.Text != "Connected to Sodium") throw new InvalidOperationException("Connected control must not relaunch a browser.");
            next["connected"] = false; next["connecting"] = false; ApplyState(next);
            // Each size is checked for clipped home controls, a reachable quit button on settings,
            // track rows and the editor page.
            foreach (Size size in new[] { new Size(820, 560), new Size(640, 420), new Size(440, 380) }) {
                ClientSize = size; Arrange();
                foreach (Control control in body.Controls) {
                    if (control.Right > body.Width || control.Bottom > body.Height || control.Left < 0 || control.Top < 0)
                        throw new InvalidOperationException("Home control is clipped at " + size + ": " + control.AccessibleName);
                }
                BuildSettings();
                var quit = sheet.Page.Controls.Cast<Control>().First(c => Convert.ToString(c.Tag) == "quit");
                if (quit.Bottom > sheet.Page.Height) throw new InvalidOperationException("Quit control is unreachable.");
                BuildHome(); next["connected"] = true; next["project"] = PreviewProject(); ApplyState(next);
                BuildHome(); Arrange();
                var home = sheet.Page.Controls.OfType<LinkButton>().ToArray();
                // The four Open buttons follow PreviewProject order: the two editable tracks
                // enabled, the hosted and missing tracks disabled.
                if (home.Length != 4 || !home[0].Enabled || !home[1].Enabled || home[2].Enabled || home[3].Enabled)
                    throw new InvalidOperationException("Track ownership or missing-plugin controls failed.");
                SetButtons(false); SetButtons(true);
                if (home[2].Enabled || home[3].Enabled) throw new InvalidOperationException("Busy state bypassed track restrictions.");
                // While busy, ApplyState skips the rebuild. Applying the same status after busy
                // clears must then show the new project name.
                busy = true;
                var changed = PreviewProject(); changed["name"] = "Changed while opening"; next["project"] = changed; ApplyState(next);
                busy = false; ApplyState(next);
                if (!sheet.Page.Controls.OfType<Label>().Any(label => label.Text == "Changed while opening"))
                    throw new InvalidOperationException("Busy state dropped a project update.");
                home = sheet.Page.Controls.OfType<LinkButton>().ToArray();
                foreach (Control row in sheet.Page.Controls) if (row.Left < 0 || row.Right > sheet.Page.Width)
                    throw new InvalidOperationException("Plugin row is clipped at " + size);
                next["recording"] = true; ApplyState(next);
                if (home[0].Enabled) throw new InvalidOperationException("Recording permits a track switch.");
                next["recording"] = false;
                // Shown offscreen so the form and canvas have handles for the editor checks.
                BuildEditor(); Arrange(); ShowInTaskbar = false; Location = new Point(-32000, -32000); Show();
                IntPtr hostWindow = Handle;
                next["editorOpen"] = true; next["editorAttached"] = false; next["editorSize"] = new Dictionary<string, object> { { "width", 640 }, { "height", 360 } }; ApplyState(next);
                if (!editorSurface.Loading.Visible || editorSurface.Loading.Style != ProgressBarStyle.Marquee || !editorSurface.Canvas.ClientRectangle.Contains(editorSurface.Loading.Bounds))
                    throw new InvalidOperationException("Opening plugin has no reachable loading bar.");
                next["error"] = "Synthetic plugin could not open."; ApplyState(next);
                if (editorSurface.Loading.Visible) throw new InvalidOperationException("Failed plugin kept its loading animation.");
                next["error"] = ""; next["editorAttached"] = true; ApplyState(next);
                if (editorSurface.Loading.Visible) throw new InvalidOperationException("Attached plugin retained its loading bar.");
                Hide();
                next["editorOpen"] = false; next["editorAttached"] = false;
                if (back.Bottom > editorSurface.Top || editorSurface.Bottom > body.Height || editorSurface.Width > body.Width)
                    throw new InvalidOperationException("Editor navigation is clipped.");
                FitEditor(640, 360); if (editorSurface.Canvas.Width < 640 || editorSurface.Canvas.Height < 360 || MinimumSize.Width != ClientSize.Width || MinimumSize.Height != ClientSize.Height) throw new InvalidOperationException("Plugin editor must fit its natural size without scrolling.");
                BackToTracks(); if (Handle != hostWindow || currentPage != "home") throw new InvalidOperationException("Back replaced the branded window.");
                next["project"] = null; next["connected"] = false; ApplyState(next); BuildHome();
            }
            // An error during a requested quit must cancel the quit and leave that error as the
            // footer notice.
            next["error"] = "Finish or recover the pending take before quitting."; quitRequested = true; ApplyState(next);
            if (quitRequested || notice.Text != Convert.ToString(next["error"])) throw new InvalidOperationException("Quit recovery lost its error.");
        }

        /// <summary>
        /// The tray icon is hidden before it is disposed, and the extracted icon is released with
        /// it.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                poll.Dispose();
                if (tray != null) { tray.Visible = false; tray.Dispose(); }
                if (trayIcon != null) trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
