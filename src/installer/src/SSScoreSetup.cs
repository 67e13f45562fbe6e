/*
 * A borderless, fully owner-drawn setup window takes the user from a cover page through an options
 * page, a progress page and a finish or error page, and drives an embedded installer that it
 * extracts and runs silently. The current page lives in _state. Mouse, keyboard and timer handlers
 * change it, and OnPaint renders it through DrawState. All layout uses a fixed 900×600 design
 * space: painting scales it up by the DPI factor, and hit testing divides mouse positions by the
 * same factor, so drawn rectangles and clickable rectangles stay in the same units. The installer
 * runs on a thread-pool thread and reports back to the UI thread through BeginInvoke. Meanwhile a
 * UI timer advances a simulated progress value that has no link to the real installer.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Timer = System.Windows.Forms.Timer;

namespace SSScoreSetup
{
    /// <summary>
    /// Each page is drawn with GDI+ from design-space coordinates. The string ids returned by
    /// HitTest are the contract shared by hover highlighting in the Draw methods, cursor choice and
    /// click dispatch in SetupForm_MouseUp.
    /// </summary>
    internal class SetupForm : Form
    {
        /// <summary>
        /// Page identifiers kept in _state and _transitionFrom. DrawState draws any value it does
        /// not recognise as the error page.
        /// </summary>
        const int StateCover = 0;
        const int StateOptions = 1;
        const int StateInstalling = 2;
        const int StateFinish = 3;
        const int StateError = 4;

        /// <summary>
        /// Design-space size. S() converts it to device pixels, and the paint code always draws in
        /// these units under a scale transform.
        /// </summary>
        const int W = 900;
        const int H = 600;
        /// <summary>
        /// When true, RunPayload skips the real installer and reports success after a fixed delay.
        /// </summary>
        internal static bool DemoMode;
        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// DPI factor relative to 96 DPI, set in SetupForm_Load and never below 1. For example, 144
        /// DPI gives 1.5 and a 1350×900 client area.
        /// </summary>
        float _scale = 1f;
        /// <summary>
        /// Fallback version label, replaced in the constructor when the embedded version text is
        /// non-empty.
        /// </summary>
        string _version = "0.62.1";
        Image _hero;
        Image _paper;
        Image _coverTexture;
        Icon _appIcon;
        Image _appBitmap;

        /// <summary>
        /// The page being shown and acted on. During a slide transition it is already the
        /// destination page.
        /// </summary>
        int _state = StateCover;
        /// <summary>
        /// The page sliding out during a transition. OnPaint reads it only while _transition is
        /// above 0.001.
        /// </summary>
        int _transitionFrom = StateCover;
        /// <summary>
        /// Transition progress from 0 to 1. Zero means no transition is running, and any value
        /// above 0.05 makes HitTest ignore the pointer.
        /// </summary>
        double _transition = 0;
        Timer _transitionTimer;
        /// <summary>
        /// Displayed percentage from 0 to 100. It is simulated up to 92 by ProgressTimer_Tick, and
        /// only a successful exit sets it to 100.
        /// </summary>
        double _progress = 0;
        string _status = "";
        /// <summary>
        /// Message shown on the error page, either the installer's exit code text or an exception
        /// message.
        /// </summary>
        string _error = "";
        /// <summary>
        /// Validation message shown under the path on the options page. It is cleared by a new
        /// folder choice, a valid start, BackToCover or ResetOptions.
        /// </summary>
        string _inlineError = "";
        /// <summary>
        /// Hit id under the pointer, or an empty string; the Draw methods compare it against the
        /// same ids HitTest returns.
        /// </summary>
        string _hover = "";
        /// <summary>
        /// Install directory shown and passed to the installer. StartInstall replaces it with the
        /// full path once it passes validation.
        /// </summary>
        string _installDir;
        /// <summary>
        /// Assigned on the worker thread and read by DrawError after BeginInvoke has moved control
        /// back to the UI thread.
        /// </summary>
        string _logPath;
        string _payloadPath;
        Process _proc;
        /// <summary>
        /// Set only by LaunchApp. While installing, FormClosing refuses to close unless this is
        /// true.
        /// </summary>
        bool _allowClose = false;
        DateTime _installStarted;
        /// <summary>
        /// Cycles 0 to 3 once progress has reached its cap, giving one to four ellipsis characters
        /// in the final status.
        /// </summary>
        int _dots = 0;
        /// <summary>
        /// Pendulum phase in radians, advanced by the 50 ms tick timer and wrapped to stay within
        /// one turn.
        /// </summary>
        double _metronomePhase = 0;
        /// <summary>
        /// Seal press animation. It is set to 1 on a seal click and decays to 0 by 0.12 per 50 ms
        /// tick, so it lasts about nine ticks.
        /// </summary>
        double _sealPress = 0;

        bool _desktopShortcut = false;
        bool _associateFiles = true;
        bool _oldVersionFound = false;
        /// <summary>
        /// Client-pixel position of the last left press. MouseUp compares against it to tell a
        /// click from a drag.
        /// </summary>
        Point _downPoint;
        /// <summary>
        /// Set when the press was handed to the system as a window drag, so the following MouseUp
        /// is not taken as a click.
        /// </summary>
        bool _dragMoved = false;
        Timer _progressTimer;
        Timer _fadeTimer;
        Timer _tickTimer;

        /// <summary>
        /// Sets up a borderless, double-buffered, user-painted window, loads the icon, version and
        /// hero image, picks the default install folder and checks for an earlier install. Sizing,
        /// textures and timers wait for Load, because they need the DPI factor.
        /// </summary>
        public SetupForm()
        {
            this.Text = "书笙乐谱Pro 安装";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Theme.Cream;
            this.DoubleBuffered = true;
            KeyPreview = true;
            ShowInTaskbar = true;
            this.AutoScaleMode = AutoScaleMode.None;
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // If icon extraction throws, the window keeps its default icon and _appIcon stays
            // null.
            try
            {
                _appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (_appIcon != null)
                {
                    Icon = _appIcon;
                    _appBitmap = _appIcon.ToBitmap();
                }
            }
            catch { _appIcon = null; }

            string v = Resources.ReadText("VersionText");
            if (!String.IsNullOrEmpty(v)) _version = v;
            // The hero image may be null; every draw call that uses it checks first.
            _hero = Resources.LoadImage("HeroImage");

            // The default target is a fixed folder under Program Files. The user can change it
            // through BrowseFolder before installing.
            _installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "SSScore Pro");
            // Checked once here. The options page shows a different note depending on the result,
            // and the result is not refreshed later.
            _oldVersionFound = DetectOldVersion();

            Load += SetupForm_Load;
            FormClosing += SetupForm_FormClosing;
            MouseMove += SetupForm_MouseMove;
            MouseDown += SetupForm_MouseDown;
            MouseUp += SetupForm_MouseUp;
            KeyDown += SetupForm_KeyDown;
        }

        /// <summary>
        /// Returns true as soon as the uninstall key built below exists under HKLM or, failing
        /// that, under HKCU. A registry error in either hive is treated as not found for that hive,
        /// so the method never throws.
        /// </summary>
        private bool DetectOldVersion()
        {
            string upgradeCode = "{7B2E4C1A-9F3D-4A6B-8C5E-1D2F3A4B5C6D}";
            string uninstKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + upgradeCode + "_is1";
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(uninstKey))
                    if (k != null) return true;
            }
            catch { }
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(uninstKey))
                    if (k != null) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs once the window handle exists, so CreateGraphics can report the real DPI. It then
        /// sizes the window, renders the two textures, clips the rounded shape and starts the
        /// fade-in and animation timers.
        /// </summary>
        private void SetupForm_Load(object sender, EventArgs e)
        {
            using (Graphics g = this.CreateGraphics())
                _scale = g.DpiX / 96f;
            // Factors below 1 are raised to 1, so the window is never drawn smaller than its
            // design size.
            if (_scale < 1) _scale = 1;
            // ClientSize must be set before UpdateWindowRegion, because the region is built from
            // the resulting Width and Height.
            ClientSize = new Size(S(W), S(H));
            _paper = BuildPaper();
            _coverTexture = BuildCoverTexture();
            UpdateWindowRegion();
            // The window starts invisible and the fade timer raises Opacity by 0.14 every 16 ms.
            // It reaches full opacity on about the eighth tick, when the timer stops and disposes
            // itself.
            Opacity = 0;
            _fadeTimer = new Timer();
            _fadeTimer.Interval = 16;
            _fadeTimer.Tick += delegate
            {
                Opacity += 0.14;
                if (Opacity >= 1)
                {
                    Opacity = 1;
                    _fadeTimer.Stop();
                    _fadeTimer.Dispose();
                    _fadeTimer = null;
                }
            };
            _fadeTimer.Start();
            // Shared animation clock for the pendulum and the seal press.
            _tickTimer = new Timer();
            _tickTimer.Interval = 50;
            _tickTimer.Tick += delegate
            {
                _metronomePhase += 0.10;
                if (_metronomePhase > 2 * Math.PI) _metronomePhase -= 2 * Math.PI;
                if (_sealPress > 0) { _sealPress -= 0.12; if (_sealPress < 0) _sealPress = 0; }
                // Only the cover and installing pages are repainted on every tick. On other pages,
                // the decayed _sealPress shows up at the next repaint caused by hover or a
                // transition.
                if (_state == StateInstalling || _state == StateCover) Invalidate();
            };
            _tickTimer.Start();
        }

        /// <summary>
        /// Rounds a design-space length to device pixels, e.g. 26 at scale 1.5 becomes 39.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * _scale); }
        RectangleF RF(float x, float y, float w, float h) { return new RectangleF(x, y, w, h); }

        /// <summary>
        /// Renders the page texture once at design size. Under the paint transform it is stretched
        /// with everything else instead of being regenerated for each DPI.
        /// </summary>
        Image BuildPaper()
        {
            Bitmap bmp = new Bitmap(W, H);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.None;
                using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, W, H), Theme.Paper, Theme.Cream, LinearGradientMode.Vertical))
                    g.FillRectangle(bg, 0, 0, W, H);
                // The fixed seed makes the scattered fibres and specks come out identical on every
                // run and every repaint.
                Random rnd = new Random(17);
                for (int i = 0; i < 1800; i++)
                {
                    int x = rnd.Next(W), y = rnd.Next(H);
                    int len = rnd.Next(2, 9);
                    int a = rnd.Next(6, 17);
                    using (Pen p = new Pen(Color.FromArgb(a, 120, 96, 64), 1f))
                        g.DrawLine(p, x, y, x + len, y + (rnd.Next(0, 3) - 1));
                }
                for (int i = 0; i < 250; i++)
                {
                    int x = rnd.Next(W), y = rnd.Next(H);
                    int a = rnd.Next(8, 20);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(a, 96, 72, 44)))
                        g.FillEllipse(b, x, y, 1.2f, 1.2f);
                }
                // Darkens a 44-unit strip on the left edge, fading to transparent, so the page
                // looks folded into a spine.
                using (LinearGradientBrush fold = new LinearGradientBrush(new Rectangle(0, 0, 44, H), Color.FromArgb(30, 100, 72, 42), Color.FromArgb(0, 100, 72, 42), LinearGradientMode.Horizontal))
                    g.FillRectangle(fold, 0, 0, 44, H);
            }
            return bmp;
        }

        /// <summary>
        /// Renders the cloth-like cover background once at design size, with a fixed seed so the
        /// diagonal streaks never change.
        /// </summary>
        Image BuildCoverTexture()
        {
            Bitmap bmp = new Bitmap(W, H);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                using (LinearGradientBrush back = new LinearGradientBrush(new Rectangle(0, 0, W, H), Color.FromArgb(45, 71, 51), Theme.GreenDeep, LinearGradientMode.ForwardDiagonal))
                    g.FillRectangle(back, 0, 0, W, H);
                Random rnd = new Random(9);
                for (int i = 0; i < 1200; i++)
                {
                    int x = rnd.Next(W), y = rnd.Next(H);
                    int len = rnd.Next(3, 13);
                    using (Pen p = new Pen(Color.FromArgb(rnd.Next(5, 13), 220, 205, 170), 1f))
                        g.DrawLine(p, x, y, x + len, y + len / 3);
                }
                // Lightens the top 220 units of the cover with a gradient that fades to
                // transparent.
                using (LinearGradientBrush topShade = new LinearGradientBrush(new Rectangle(0, 0, W, 220), Color.FromArgb(34, 255, 246, 224), Color.FromArgb(0, 255, 246, 224), LinearGradientMode.Vertical))
                    g.FillRectangle(topShade, 0, 0, W, 220);
            }
            return bmp;
        }

        /// <summary>
        /// Adds one class style bit to the inherited window creation parameters rather than
        /// replacing them.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00020000;
                return cp;
            }
        }

        /// <summary>
        /// Clips the window to a rounded rectangle. The radius goes through S() because Width and
        /// Height are already in device pixels.
        /// </summary>
        void UpdateWindowRegion()
        {
            using (GraphicsPath r = Theme.Rounded(new RectangleF(0, 0, Width, Height), S(26)))
                Region = new Region(r);
        }

        /// <summary>
        /// Cancels any close, including Alt+F4, while the installer is running, and shows a "please
        /// wait" status on the progress page instead. LaunchApp is the one path that sets
        /// _allowClose.
        /// </summary>
        void SetupForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_state == StateInstalling && !_allowClose)
            {
                e.Cancel = true;
                _status = "正在装订，请让这本书再写一会儿…";
                Invalidate();
            }
        }

        /// <summary>
        /// Escape steps back or closes, depending on the page; on the progress page it only shows
        /// the wait message. Enter performs each page's primary action, matching the big seal or
        /// ribbon on that page.
        /// </summary>
        void SetupForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                if (_state == StateInstalling) { _status = "正在装订，请让这本书再写一会儿…"; Invalidate(); }
                else if (_state == StateOptions) BackToCover();
                else if (_state == StateFinish || _state == StateError) Close();
                else Close();
            }
            else if (e.KeyCode == Keys.Enter)
            {
                if (_state == StateCover) OpenBook();
                else if (_state == StateOptions) StartInstall();
                else if (_state == StateFinish) LaunchApp();
                else if (_state == StateError) ResetOptions();
            }
        }

        /// <summary>
        /// Recomputes the hit id on every move, but changes the cursor and repaints only when the
        /// id changes, so moving inside one hotspot causes no redraw.
        /// </summary>
        void SetupForm_MouseMove(object sender, MouseEventArgs e)
        {
            string old = _hover;
            _hover = HitTest(e.Location);
            if (_hover != old)
            {
                if (_hover.Length > 0) Cursor = Cursors.Hand;
                else if (CanDrag(e.Location)) Cursor = Cursors.SizeAll;
                else Cursor = Cursors.Default;
                Invalidate();
            }
        }

        /// <summary>
        /// Left presses only. A press on empty draggable space is handed to the system as a window
        /// drag, while a press on a hotspot is left for MouseUp to handle as a click.
        /// </summary>
        void SetupForm_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            _downPoint = e.Location;
            _dragMoved = false;
            if (HitTest(e.Location).Length == 0 && CanDrag(e.Location))
            {
                // The mouse capture is released first so that the message sent next can start the
                // system's own window move.
                ReleaseCapture();
                SendMessage(Handle, 0xA1, 0x2, 0);
                _dragMoved = true;
            }
        }

        /// <summary>
        /// Acts on release rather than press, so a press that slides off a hotspot selects whatever
        /// is under the release point.
        /// </summary>
        void SetupForm_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _dragMoved) return;
            int dx = e.X - _downPoint.X, dy = e.Y - _downPoint.Y;
            // Compares squared distance in client pixels: any movement of more than 4 pixels
            // cancels the click. For example, dx=3 and dy=3 gives 18 > 16, so nothing happens.
            if (dx * dx + dy * dy > 16) return;
            string h = HitTest(e.Location);
            if (h.Length == 0) return;
            if (h == "close") { RequestClose(); return; }
            // Seal and ribbon clicks set _sealPress to 1 before acting, so DrawSeal shows a brief
            // press-in.
            if (h == "coverCta") { _sealPress = 1; OpenBook(); return; }
            if (h == "path") { BrowseFolder(); return; }
            if (h == "license") { ShowLicense(); return; }
            if (h == "optDesktop") { _desktopShortcut = !_desktopShortcut; Invalidate(); return; }
            if (h == "optAssoc") { _associateFiles = !_associateFiles; Invalidate(); return; }
            if (h == "install") { _sealPress = 1; StartInstall(); return; }
            if (h == "cancel") { BackToCover(); return; }
            if (h == "finish") { _sealPress = 1; LaunchApp(); return; }
            if (h == "folder") { OpenFolder(); return; }
            if (h == "closeLink") { Close(); return; }
            if (h == "retry") { ResetOptions(); return; }
        }

        /// <summary>
        /// Decides in design units whether a press can move the window. On the cover, everywhere
        /// except the ribbon and the top-right corner around the close seal is draggable; on other
        /// pages, only the top 52-unit strip is.
        /// </summary>
        bool CanDrag(Point point)
        {
            float x = point.X / _scale, y = point.Y / _scale;
            if (_state == StateCover) return !HitRect(x, y, RF(330, 486, 250, 70)) && !HitRect(x, y, RF(838, 4, 60, 52));
            return y < 52;
        }

        /// <summary>
        /// Maps a client-pixel point to a hotspot id by testing design-space rectangles for the
        /// current page in order. The first match wins, and an empty string means no hotspot.
        /// </summary>
        string HitTest(Point point)
        {
            // Nothing is clickable or hoverable while a page is sliding in, so a double click
            // cannot act on a half-shown page.
            if (_transition > 0.05) return "";
            float x = point.X / _scale, y = point.Y / _scale;
            // The close seal is tested before any page-specific area, so it takes priority over
            // any overlapping rectangle in every state. On the progress page it is the only
            // hotspot.
            if (HitRect(x, y, RF(846, 10, 38, 38))) return "close";
            if (_state == StateCover)
            {
                if (HitRect(x, y, RF(330, 486, 250, 70))) return "coverCta";
                return "";
            }
            if (_state == StateOptions)
            {
                if (HitRect(x, y, RF(370, 286, 470, 40))) return "path";
                if (HitRect(x, y, RF(370, 370, 360, 30))) return "optDesktop";
                if (HitRect(x, y, RF(370, 408, 380, 30))) return "optAssoc";
                if (HitRect(x, y, RF(370, 488, 330, 24))) return "license";
                if (HitRect(x, y, RF(714, 446, 150, 150))) return "install";
                if (HitRect(x, y, RF(370, 536, 280, 30))) return "cancel";
                return "";
            }
            if (_state == StateFinish)
            {
                if (HitRect(x, y, RF(708, 338, 140, 140))) return "finish";
                if (HitRect(x, y, RF(378, 436, 240, 28))) return "folder";
                if (HitRect(x, y, RF(378, 470, 120, 28))) return "closeLink";
                return "";
            }
            if (_state == StateError)
            {
                if (HitRect(x, y, RF(708, 386, 140, 140))) return "retry";
                if (HitRect(x, y, RF(378, 500, 120, 26))) return "closeLink";
                return "";
            }
            return "";
        }

        /// <summary>
        /// Inclusive on all four edges, so a point exactly on the border counts as inside.
        /// </summary>
        bool HitRect(float x, float y, RectangleF r) { return x >= r.X && x <= r.Right && y >= r.Y && y <= r.Bottom; }

        /// <summary>
        /// Switches to the options page and starts the slide animation. It does nothing unless the
        /// cover is showing, so repeated Enter presses or clicks cannot restart it.
        /// </summary>
        void OpenBook()
        {
            if (_state != StateCover) return;
            _transitionFrom = StateCover;
            _state = StateOptions;
            // Starting just above zero makes OnPaint take the transition branch on the very first
            // paint.
            _transition = 0.01;
            // The timer is created lazily and disposes itself when done. If a timer already
            // exists, this call only restarts it.
            if (_transitionTimer == null)
            {
                _transitionTimer = new Timer();
                _transitionTimer.Interval = 16;
                _transitionTimer.Tick += delegate
                {
                    // Each 16 ms tick advances 0.075, so the slide takes about 14 ticks, roughly
                    // 220 ms. It then resets to 0, which OnPaint reads as "no transition".
                    _transition += 0.075;
                    if (_transition >= 1)
                    {
                        _transition = 0;
                        _transitionTimer.Stop();
                        _transitionTimer.Dispose();
                        _transitionTimer = null;
                    }
                    Invalidate();
                };
            }
            _transitionTimer.Start();
            Invalidate();
        }

        /// <summary>
        /// Returns to the cover immediately, with no animation. Any running slide timer is stopped
        /// first so a late tick cannot repaint a stale transition. It is refused while installing.
        /// </summary>
        void BackToCover()
        {
            if (_state == StateInstalling) return;
            if (_transitionTimer != null)
            {
                _transitionTimer.Stop();
                _transitionTimer.Dispose();
                _transitionTimer = null;
            }
            _state = StateCover;
            _transition = 0;
            _inlineError = "";
            Invalidate();
        }

        /// <summary>
        /// The dialog starts at the current target. On cancel nothing changes, and on OK the stale
        /// validation message is cleared.
        /// </summary>
        void BrowseFolder()
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择书笙乐谱Pro 的安放位置";
                dlg.ShowNewFolderButton = true;
                dlg.SelectedPath = _installDir;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _installDir = dlg.SelectedPath;
                    _inlineError = "";
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Asks Resources for a file path to the license and opens it with the shell's default
        /// handler. An empty path or a launch failure is silently ignored.
        /// </summary>
        void ShowLicense()
        {
            string licPath = Resources.ExtractLicense();
            if (String.IsNullOrEmpty(licPath)) return;
            try { Process.Start(new ProcessStartInfo(licPath) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Validates the target directory on the UI thread and stops at the first problem, showing
        /// it inline. It then switches to the progress page, starts the simulated progress timer
        /// and queues the real install on the thread pool.
        /// </summary>
        void StartInstall()
        {
            string dir = _installDir.Trim();
            if (dir.Length == 0) { _inlineError = "还没有选择安放位置。"; Invalidate(); return; }
            // GetFullPath both normalises relative input and rejects malformed paths. Its
            // exception becomes an inline message instead of reaching the worker.
            try { dir = Path.GetFullPath(dir); }
            catch { _inlineError = "这个位置不是有效路径。"; Invalidate(); return; }
            // Refuses drive roots. "D:\" has length 3 and is rejected, while "D:\a" has length 4
            // and passes.
            if (dir.Length <= 3) { _inlineError = "请不要直接装在磁盘根目录。"; Invalidate(); return; }
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Case-insensitive prefix test against the Windows folder, skipped if the folder path
            // comes back empty.
            if (win.Length > 0 && dir.StartsWith(win, StringComparison.OrdinalIgnoreCase)) { _inlineError = "请不要装进 Windows 系统目录。"; Invalidate(); return; }
            _installDir = dir;
            _inlineError = "";
            _state = StateInstalling;
            _installStarted = DateTime.Now;
            _progress = 0;
            _status = "正在铺开纸页…";
            _error = "";
            Invalidate();
            // A fresh timer is created for each install attempt. OnInstallExit or
            // OnInstallException disposes it and sets the field back to null.
            _progressTimer = new Timer();
            _progressTimer.Interval = 55;
            _progressTimer.Tick += ProgressTimer_Tick;
            _progressTimer.Start();

            // The option values are copied into locals before queueing, so the worker uses what
            // was chosen at the moment of starting.
            bool desktop = _desktopShortcut;
            bool assoc = _associateFiles;
            string targetDir = _installDir;
            ThreadPool.QueueUserWorkItem(delegate
            {
                RunPayload(targetDir, desktop, assoc);
            });
        }

        /// <summary>
        /// Runs on a thread-pool thread and must not touch controls directly. Every outcome,
        /// success, non-zero exit or exception, is posted back with BeginInvoke, so OnInstallExit
        /// and OnInstallException always run on the UI thread.
        /// </summary>
        void RunPayload(string targetDir, bool desktop, bool assoc)
        {
            try
            {
                // Demo mode is entered through the static flag or the SSSCORE_UI_DEMO environment
                // variable set to "1". It waits 4.2 s and reports exit code 0 without extracting
                // or running anything.
                if (DemoMode || Environment.GetEnvironmentVariable("SSSCORE_UI_DEMO") == "1")
                {
                    Thread.Sleep(4200);
                    BeginInvoke((Action<int>)OnInstallExit, 0);
                    return;
                }
                // The extracted installer's directory also holds the log and is deleted after a
                // successful install in SetState.
                string exe = Resources.ExtractPayload();
                _payloadPath = exe;
                string tmpDir = Path.GetDirectoryName(exe);
                _logPath = Path.Combine(tmpDir, "install.log");
                // Builds the comma-separated task list. Both options give "desktopicon,associate",
                // one gives just that name, and neither gives an empty list.
                System.Text.StringBuilder tasks = new System.Text.StringBuilder();
                if (desktop) tasks.Append("desktopicon");
                if (assoc)
                {
                    if (tasks.Length > 0) tasks.Append(',');
                    tasks.Append("associate");
                }
                // Asks the extracted installer to run with no UI or message boxes and no restart,
                // targeting the chosen directory, and to write its log to _logPath. The directory
                // and log path are wrapped in quotes so paths with spaces stay one argument.
                string args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /DIR=\"" + targetDir + "\" /TASKS=\"" + tasks + "\" /LOG=\"" + _logPath + "\"";
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                // The child is started hidden and this thread blocks until it exits. Its exit code
                // is the only success signal used.
                _proc = Process.Start(psi);
                _proc.WaitForExit();
                int code = _proc.ExitCode;
                BeginInvoke((Action<int>)OnInstallExit, code);
            }
            catch (Exception ex)
            {
                // Any failure here, in extraction, start-up or waiting, is turned into an error
                // page carrying the exception message.
                BeginInvoke((Action<Exception>)OnInstallException, ex);
            }
        }

        /// <summary>
        /// Fakes a smooth progress curve while the installer runs. It moves quickly at first and
        /// slows as it approaches 92, then holds there and animates trailing dots until the real
        /// exit arrives.
        /// </summary>
        void ProgressTimer_Tick(object sender, EventArgs e)
        {
            if (_state != StateInstalling) return;
            if (_progress < 92)
            {
                // Each tick adds 6.5% of the distance to 92, but never less than 0.35. From 0 the
                // first step is 5.98; close to the cap, where 6.5% of the remaining gap drops
                // below 0.35, it falls back to fixed 0.35 steps.
                _progress += Math.Max(0.35, (92 - _progress) * 0.065);
                if (_progress > 92) _progress = 92;
            }
            else
            {
                // Only reached once progress is at 92, so the dot cycle starts after the bar stops
                // moving.
                _dots = (_dots + 1) % 4;
            }
            // The status line is chosen from the same progress value the bar shows, at thresholds
            // 22, 48, 72 and 90.
            if (_progress < 22) _status = "正在铺开纸页，准备目录…";
            else if (_progress < 48) _status = "正在写入程序，装订书页…";
            else if (_progress < 72) _status = "正在登记 .ssscore 乐谱…";
            else if (_progress < 90) _status = "正在压上书脊，创建快捷方式…";
            else _status = "正在落款" + new string('…', _dots + 1);
            Invalidate();
        }

        /// <summary>
        /// Handles the installer's exit on the UI thread. It stops the fake progress first so the
        /// timer cannot overwrite the final value, then shows success or the error page.
        /// </summary>
        void OnInstallExit(int code)
        {
            if (_progressTimer != null) { _progressTimer.Stop(); _progressTimer.Dispose(); _progressTimer = null; }
            _proc = null;
            if (code == 0)
            {
                _progress = 100;
                _status = "装订完成";
                Invalidate();
                // Keeps the completed 100% visible for at least 520 ms, and long enough that the
                // whole install appears to take at least 1.5 s. An elapsed 600 ms gives a 900 ms
                // wait, and an elapsed 5000 ms gives 520 ms.
                int elapsed = (int)(DateTime.Now - _installStarted).TotalMilliseconds;
                int wait = Math.Max(520, 1500 - elapsed);
                Timer t = new Timer();
                t.Interval = wait;
                // One-shot timer: it stops and disposes itself on its first tick before switching
                // to the finish page.
                t.Tick += delegate
                {
                    t.Stop();
                    t.Dispose();
                    SetState(StateFinish);
                };
                t.Start();
            }
            else
            {
                // Non-zero exit codes are shown as they are; the log path is shown separately by
                // DrawError.
                _error = "安装内核返回错误代码 " + code + "。";
                SetState(StateError);
            }
        }

        /// <summary>
        /// Same cleanup as OnInstallExit, then shows the exception message on the error page.
        /// </summary>
        void OnInstallException(Exception ex)
        {
            if (_progressTimer != null) { _progressTimer.Stop(); _progressTimer.Dispose(); _progressTimer = null; }
            _proc = null;
            _error = ex.Message;
            SetState(StateError);
        }

        /// <summary>
        /// Sets the page without any transition. Entering the finish page also removes the
        /// extracted installer's directory.
        /// </summary>
        void SetState(int state)
        {
            _state = state;
            if (state == StateFinish && !String.IsNullOrEmpty(_payloadPath))
            {
                // Recursive delete of the extracted installer's directory, where the log lives
                // too. Failures are ignored, and since this runs only on success, the log stays on
                // disk for the error page.
                try { Directory.Delete(Path.GetDirectoryName(_payloadPath), true); }
                catch { }
                // Cleared so later calls never try the delete again.
                _payloadPath = null;
            }
            Invalidate();
        }

        /// <summary>
        /// Returns from the error page to the options page with progress and messages cleared. The
        /// chosen folder, options and last log path are kept.
        /// </summary>
        void ResetOptions()
        {
            _state = StateOptions;
            _progress = 0;
            _error = "";
            _inlineError = "";
            _status = "";
            Invalidate();
        }

        /// <summary>
        /// Starts ssscore.exe from the install directory when it exists, otherwise opens the
        /// folder. Launch errors are ignored, and the window then closes either way, with
        /// _allowClose set so FormClosing does not block it.
        /// </summary>
        void LaunchApp()
        {
            string exePath = Path.Combine(_installDir, "ssscore.exe");
            try
            {
                if (File.Exists(exePath))
                    Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = _installDir });
                else OpenFolder();
            }
            catch { }
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// Opens the install directory in Explorer only if it exists. The path is quoted so spaces
        /// survive, and launch errors are ignored.
        /// </summary>
        void OpenFolder()
        {
            try { if (Directory.Exists(_installDir)) Process.Start("explorer.exe", "\"" + _installDir + "\""); }
            catch { }
        }

        /// <summary>
        /// Used by the close seal: it shows the wait message instead of closing while installing,
        /// and closes otherwise.
        /// </summary>
        void RequestClose()
        {
            if (_state == StateInstalling)
            {
                _status = "正在装订，请让这本书再写一会儿…";
                Invalidate();
                return;
            }
            Close();
        }

        /// <summary>
        /// Clears, turns on anti-aliased shapes and ClearType text, then scales the whole canvas so
        /// every Draw method works in 900×600 design units.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Cream);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            e.Graphics.ScaleTransform(_scale, _scale);
            // During a transition both pages are drawn side by side. The old one moves left by W·t
            // and the new one enters from the right at W·(1−t), e.g. at t=0.5 each is offset by
            // 450 units.
            if (_transition > 0.001)
            {
                float t = (float)_transition;
                // Each page is drawn inside its own saved graphics state, so its translation does
                // not accumulate onto the next one.
                GraphicsState st = e.Graphics.Save();
                e.Graphics.TranslateTransform(-W * t, 0);
                DrawState(e.Graphics, _transitionFrom);
                e.Graphics.Restore(st);
                st = e.Graphics.Save();
                e.Graphics.TranslateTransform(W * (1 - t), 0);
                DrawState(e.Graphics, _state);
                e.Graphics.Restore(st);
            }
            else DrawState(e.Graphics, _state);
        }

        /// <summary>
        /// Routes a page id to its renderer; any value not matched above is drawn as the error
        /// page.
        /// </summary>
        void DrawState(Graphics g, int state)
        {
            if (state == StateCover) DrawCover(g);
            else if (state == StateOptions) DrawOpenBook(g);
            else if (state == StateInstalling) DrawInstalling(g);
            else if (state == StateFinish) DrawFinish(g);
            else DrawError(g);
        }

        /// <summary>
        /// Draws the close seal that HitTest checks first on every page, using a deeper red while
        /// hovered.
        /// </summary>
        void DrawWindowControls(Graphics g)
        {
            bool close = _hover == "close";
            DrawSeal(g, RF(846, 10, 38, 38), "合", "", 0, close ? Color.FromArgb(194, 64, 43) : Theme.Vermilion, close);
        }

        /// <summary>
        /// Draws the closed-book cover: the texture, gold frames, an arched hero picture with a
        /// dark fade at its foot, the title block, the seal and the call-to-action ribbon.
        /// </summary>
        void DrawCover(Graphics g)
        {
            if (_coverTexture != null)
                g.DrawImage(_coverTexture, 0, 0, W, H);
            else
                using (SolidBrush back = new SolidBrush(Theme.GreenDeep)) g.FillRectangle(back, 0, 0, W, H);
            using (Pen frame = new Pen(Color.FromArgb(150, Theme.GoldLight), 1f))
                g.DrawRectangle(frame, 18, 18, W - 36, H - 36);
            using (Pen inner = new Pen(Color.FromArgb(95, Theme.GoldLight), 1f))
                g.DrawRectangle(inner, 26, 26, W - 52, H - 52);
            using (Pen line = new Pen(Color.FromArgb(55, 0, 0, 0), 1f))
                g.DrawLine(line, 0, 592, W, 592);
            // Arch-shaped frame for the hero image. Clipping to the same path keeps both the image
            // and its gradient inside the arch.
            RectangleF r = RF(512, 62, 330, 440);
            using (GraphicsPath arch = Theme.Arch(r))
            {
                GraphicsState st = g.Save();
                g.SetClip(arch);
                if (_hero != null) DrawImageCover(g, _hero, r);
                using (LinearGradientBrush fade = new LinearGradientBrush(new RectangleF(r.X, r.Bottom - 150, r.Width, 150), Color.FromArgb(0, 15, 32, 21), Color.FromArgb(180, 15, 32, 21), LinearGradientMode.Vertical))
                    g.FillRectangle(fade, r.X, r.Bottom - 150, r.Width, 150);
                g.Restore(st);
                using (Pen frame = new Pen(Color.FromArgb(200, Theme.GoldLight), 2f))
                    g.DrawPath(frame, arch);
            }
            Theme.Diamond(g, r.X + r.Width / 2, r.Bottom + 12, 4.5f, Theme.GoldLight);
            Theme.Text(g, "一把笙 · 一本书", Theme.Sans(9f, FontStyle.Regular), Color.FromArgb(220, 238, 224), r.X, r.Bottom + 22, r.Width, 24, StringAlignment.Center, StringAlignment.Center);
            Theme.Spaced(g, "SSSCORE PRO", Theme.Sans(8.5f, FontStyle.Bold), Theme.GoldLight, 62, 76, 2.1f);
            using (Pen rule = new Pen(Color.FromArgb(180, Theme.GoldLight), 1f))
                g.DrawLine(rule, 62, 104, 184, 104);
            Theme.Text(g, "书笙", Theme.Serif(58f, FontStyle.Bold), Color.FromArgb(250, 245, 232), 58, 124, 300, 78, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "乐谱", Theme.Serif(58f, FontStyle.Bold), Color.FromArgb(250, 245, 232), 58, 198, 300, 78, StringAlignment.Near, StringAlignment.Center);
            Theme.TextWrap(g, "把每一页谱，\n都写成可以听见的书。", Theme.Sans(11f, FontStyle.Regular), Color.FromArgb(218, 232, 216), 62, 300, 330, 62);
            DrawSeal(g, RF(62, 382, 58, 58), "笙", "", -5, Theme.Vermilion, false);
            Theme.Text(g, "valnevex  ·  以谱会友", Theme.Sans(10f, FontStyle.Regular), Color.FromArgb(220, 233, 216), 132, 392, 260, 24, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "二〇二六 · 冬  /  WINDOWS 64 位", Theme.Sans(8f, FontStyle.Regular), Color.FromArgb(170, 215, 201, 176), 62, 520, 340, 20, StringAlignment.Near, StringAlignment.Center);
            // The ribbon is drawn 54 units tall, while its HitTest rectangle is 70 tall, so clicks
            // a little below it still count.
            DrawRibbon(g, RF(330, 486, 250, 54), "翻开并安装", "SSScore Pro · " + _version, _hover == "coverCta");
            DrawWindowControls(g);
            using (Pen spine = new Pen(Color.FromArgb(38, 0, 0, 0), 1f))
                g.DrawLine(spine, 470, 54, 470, 472);
        }

        /// <summary>
        /// Draws an arrow-shaped pentagon label with a main text and a small subtitle. On hover the
        /// whole shape lifts by 2 units, and its shadow lifts with it because the shadow points are
        /// computed after the shift.
        /// </summary>
        void DrawRibbon(Graphics g, RectangleF r, string text, string sub, bool hover)
        {
            float lift = hover ? 2f : 0f;
            r.Y -= lift;
            PointF[] shadow = { new PointF(r.X + 4, r.Y + 3), new PointF(r.Right - 12, r.Y + 3), new PointF(r.Right, r.Y + r.Height / 2 + 3), new PointF(r.Right - 12, r.Bottom + 3), new PointF(r.X + 4, r.Bottom + 3) };
            using (SolidBrush s = new SolidBrush(Color.FromArgb(55, 0, 0, 0))) g.FillPolygon(s, shadow);
            PointF[] pts = { new PointF(r.X + 2, r.Y), new PointF(r.Right - 14, r.Y), new PointF(r.Right - 2, r.Y + r.Height / 2), new PointF(r.Right - 14, r.Bottom), new PointF(r.X + 2, r.Bottom) };
            using (LinearGradientBrush b = new LinearGradientBrush(new RectangleF(r.X, r.Y, r.Width, r.Height), hover ? Color.FromArgb(230, 202, 148) : Theme.GoldLight, hover ? Theme.Gold : Color.FromArgb(174, 133, 70), LinearGradientMode.Vertical))
                g.FillPolygon(b, pts);
            using (Pen p = new Pen(Color.FromArgb(160, 255, 248, 230), 1f))
                g.DrawPolygon(p, pts);
            Theme.Text(g, text, Theme.Sans(12.5f, FontStyle.Bold), Theme.GreenDeep, r.X + 22, r.Y + 7, r.Width - 48, 24, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, sub, Theme.Sans(7f, FontStyle.Bold), Color.FromArgb(160, 64, 76, 52), r.X + 24, r.Y + 29, 120, 16, StringAlignment.Near, StringAlignment.Center);
        }

        /// <summary>
        /// Opened-book page: the paper texture, four stacked edge lines at the bottom and right
        /// whose alpha fades 40, 32, 24, 16 to suggest page thickness, then the left inside cover
        /// and the options page on the right.
        /// </summary>
        void DrawOpenBook(Graphics g)
        {
            if (_paper != null) g.DrawImage(_paper, 0, 0, W, H);
            else using (SolidBrush bg = new SolidBrush(Theme.Paper)) g.FillRectangle(bg, 0, 0, W, H);
            for (int i = 0; i < 4; i++)
            {
                using (Pen p = new Pen(Color.FromArgb(40 - i * 8, 110, 84, 54), 1f))
                {
                    g.DrawLine(p, 12 + i * 2, 590 + i * 2, 888 - i * 2, 590 + i * 2);
                    g.DrawLine(p, 890 + i * 2, 14 + i * 2, 890 + i * 2, 590 + i * 2);
                }
            }
            DrawInsideCover(g);
            DrawOptionsPage(g);
            DrawWindowControls(g);
        }

        /// <summary>
        /// Left page used by the options, finish and error pages. It holds a smaller arched hero
        /// image, the product name and version, a quote, a seal, and the fold shading that ends at
        /// the spine line at x=330.
        /// </summary>
        void DrawInsideCover(Graphics g)
        {
            RectangleF r = RF(38, 64, 244, 318);
            using (GraphicsPath arch = Theme.Arch(r))
            {
                GraphicsState st = g.Save();
                g.SetClip(arch);
                if (_hero != null) DrawImageCover(g, _hero, r);
                using (LinearGradientBrush fade = new LinearGradientBrush(new RectangleF(r.X, r.Bottom - 100, r.Width, 100), Color.FromArgb(0, 15, 32, 21), Color.FromArgb(150, 15, 32, 21), LinearGradientMode.Vertical))
                    g.FillRectangle(fade, r.X, r.Bottom - 100, r.Width, 100);
                g.Restore(st);
                using (Pen p = new Pen(Color.FromArgb(180, Theme.Gold), 1.5f))
                    g.DrawPath(p, arch);
            }
            Theme.Text(g, "书笙乐谱Pro", Theme.Serif(19f, FontStyle.Bold), Theme.Ink, 38, 404, 244, 30, StringAlignment.Near, StringAlignment.Center);
            Theme.Spaced(g, "SSSCORE PRO", Theme.Sans(7.5f, FontStyle.Bold), Theme.Green, 40, 436, 1.8f);
            Theme.Text(g, _version + " · valnevex", Theme.Sans(8.5f, FontStyle.Regular), Theme.Muted, 38, 456, 244, 20, StringAlignment.Near, StringAlignment.Center);
            Theme.DottedLine(g, 38, 490, 282, 490, Theme.Line);
            Theme.TextWrap(g, "“谱是静的，\n声音是活的。”", Theme.Serif(13f, FontStyle.Italic), Theme.Muted, 38, 504, 244, 56);
            DrawSeal(g, RF(242, 348, 52, 52), "笙", "", -7, Theme.Vermilion, false);
            using (LinearGradientBrush fold = new LinearGradientBrush(new Rectangle(300, 0, 70, H), Color.FromArgb(0, 80, 60, 38), Color.FromArgb(42, 80, 60, 38), LinearGradientMode.Horizontal))
                g.FillRectangle(fold, 300, 0, 70, H);
            using (Pen spine = new Pen(Color.FromArgb(35, 90, 64, 38), 1f))
                g.DrawLine(spine, 330, 24, 330, 576);
        }

        /// <summary>
        /// Right-hand options page. Its hover checks use the same ids and roughly the same
        /// rectangles as HitTest's options branch.
        /// </summary>
        void DrawOptionsPage(Graphics g)
        {
            Theme.Spaced(g, "SSScore Pro  ·  安装  /  INSTALLATION", Theme.Sans(8f, FontStyle.Bold), Theme.Gold, 370, 52, 1.25f);
            Theme.Text(g, "把谱，", Theme.Serif(36f, FontStyle.Bold), Theme.Ink, 368, 78, 460, 52, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "写成书。", Theme.Serif(36f, FontStyle.Bold), Theme.Ink, 368, 126, 460, 52, StringAlignment.Near, StringAlignment.Center);
            Theme.TextWrap(g, "看谱、制谱、播放、导出，\n一台电脑，收好每一页声音。", Theme.Sans(10.5f, FontStyle.Regular), Theme.Muted, 370, 188, 420, 52);
            // Shows either an "earlier version found" note or the default all-users note, based on
            // the one-time check in the constructor.
            if (_oldVersionFound)
            {
                Theme.Text(g, "检测到旧版，会在安装时先替你收好旧版。", Theme.Sans(8f, FontStyle.Regular), Theme.Green, 370, 238, 460, 18, StringAlignment.Near, StringAlignment.Center);
            }
            else
            {
                Theme.Text(g, "安装到所有用户 · 需要管理员权限", Theme.Sans(8f, FontStyle.Regular), Theme.Muted, 370, 238, 460, 18, StringAlignment.Near, StringAlignment.Center);
            }
            Theme.DottedLine(g, 370, 262, 846, 262, Theme.Line);
            Theme.Text(g, "安放位置", Theme.Sans(9f, FontStyle.Bold), Theme.Ink, 370, 276, 160, 20, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, _installDir, Theme.Sans(9.5f, FontStyle.Regular), Theme.Ink, 370, 300, 390, 24, StringAlignment.Near, StringAlignment.Center);
            Theme.DottedLine(g, 370, 326, 820, 326, Theme.Line);
            Theme.Text(g, "更改…", Theme.Sans(8.5f, FontStyle.Regular), _hover == "path" ? Theme.Vermilion : Theme.Green, 790, 300, 50, 24, StringAlignment.Near, StringAlignment.Center);
            // The inline validation message appears only after StartInstall rejects the path, and
            // sits just under the path's dotted line.
            if (_inlineError.Length > 0)
                Theme.Text(g, _inlineError, Theme.Sans(8f, FontStyle.Regular), Theme.Error, 370, 330, 460, 18, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "同时为你准备", Theme.Sans(9f, FontStyle.Bold), Theme.Ink, 370, 352, 220, 20, StringAlignment.Near, StringAlignment.Center);
            DrawOption(g, 370, 378, "optDesktop", _desktopShortcut, "桌面快捷方式", "把这本书放在桌面，随手翻开");
            DrawOption(g, 370, 416, "optAssoc", _associateFiles, "关联 .ssscore 乐谱", "双击乐谱直接打开，不再选择程序");
            Theme.Text(g, "约 20 MB  ·  可随时在“设置 → 应用”中卸载", Theme.Sans(8f, FontStyle.Regular), Theme.Muted, 370, 466, 320, 20, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "安装即表示同意《书笙乐谱Pro 许可协议》", Theme.Sans(8f, FontStyle.Regular), _hover == "license" ? Theme.Vermilion : Theme.Green, 370, 492, 330, 20, StringAlignment.Near, StringAlignment.Center);
            if (_hover == "license") Theme.DottedLine(g, 370, 509, 590, 509, Theme.Vermilion);
            // The install seal looks pressed or hovered when _sealPress is non-zero as well as on
            // hover.
            DrawSeal(g, RF(714, 446, 132, 132), "落印", "安 装", -4, Theme.Vermilion, _hover == "install" || _sealPress > 0);
            Theme.Text(g, "先不装，合上这本书", Theme.Sans(8.5f, FontStyle.Regular), _hover == "cancel" ? Theme.Vermilion : Theme.Muted, 370, 540, 280, 24, StringAlignment.Near, StringAlignment.Center);
            if (_hover == "cancel") Theme.DottedLine(g, 370, 558, 500, 558, Theme.Vermilion);
            Theme.Text(g, "—  01  —", Theme.Sans(7.5f, FontStyle.Regular), Theme.Muted, 370, 574, 470, 16, StringAlignment.Center, StringAlignment.Center);
        }

        /// <summary>
        /// Draws one toggle. When on, it is a filled circle with a check; when off, it is an empty
        /// ring that turns gold while hovered. The id argument must match the HitTest id so the
        /// highlight follows the pointer.
        /// </summary>
        void DrawOption(Graphics g, float x, float y, string id, bool on, string title, string sub)
        {
            float cy = y + 11;
            if (on)
            {
                using (SolidBrush fill = new SolidBrush(Theme.Green))
                    g.FillEllipse(fill, x, cy - 11, 22, 22);
                using (Pen check = new Pen(Color.FromArgb(248, 243, 230), 2f))
                {
                    check.StartCap = LineCap.Round;
                    check.EndCap = LineCap.Round;
                    g.DrawLines(check, new PointF[] { new PointF(x + 5.2f, cy), new PointF(x + 9.3f, cy + 4.2f), new PointF(x + 16.2f, cy - 4f) });
                }
            }
            else
            {
                using (Pen empty = new Pen(_hover == id ? Theme.Gold : Color.FromArgb(190, 174, 150), 1.3f))
                    g.DrawEllipse(empty, x, cy - 11, 22, 22);
            }
            Theme.Text(g, title, Theme.Sans(9.5f, FontStyle.Bold), _hover == id ? Theme.Green : Theme.Ink, x + 32, y - 2, 320, 24, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, sub, Theme.Sans(8f, FontStyle.Regular), Theme.Muted, x + 32, y + 20, 360, 18, StringAlignment.Near, StringAlignment.Center);
        }

        /// <summary>
        /// Progress page: a metronome on the left, binding threads at the spine, a five-line staff
        /// that fills as progress rises, notes that appear at set points, and three step markers
        /// keyed to the same percentages as the status text.
        /// </summary>
        void DrawInstalling(Graphics g)
        {
            if (_paper != null) g.DrawImage(_paper, 0, 0, W, H);
            DrawInstallingLeft(g);
            DrawMetronome(g);
            DrawBinding(g);
            Theme.Spaced(g, "BOOKBINDING  ·  装订中", Theme.Sans(8f, FontStyle.Bold), Theme.Gold, 370, 52, 1.6f);
            Theme.Text(g, "把声音，", Theme.Serif(30f, FontStyle.Bold), Theme.Ink, 368, 78, 460, 44, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "装进书页。", Theme.Serif(30f, FontStyle.Bold), Theme.Ink, 368, 116, 460, 44, StringAlignment.Near, StringAlignment.Center);
            int percent = (int)Math.Round(_progress);
            Theme.Text(g, percent.ToString() + "%", Theme.Serif(42f, FontStyle.Bold), Theme.Green, 700, 62, 148, 56, StringAlignment.Far, StringAlignment.Center);
            Theme.Text(g, "装订进度", Theme.Sans(7.5f, FontStyle.Regular), Theme.Muted, 700, 112, 148, 16, StringAlignment.Far, StringAlignment.Center);
            // Staff geometry in design units: lines from x 370 to 846, starting at y 214 and 13
            // apart.
            float x0 = 370, x1 = 846, top = 214, gap = 13;
            for (int i = 0; i < 5; i++)
            {
                float y = top + i * gap;
                using (Pen p = new Pen(Color.FromArgb(75, 108, 106, 102), 1f))
                    g.DrawLine(p, x0, y, x1, y);
            }
            // The filled length grows in proportion to _progress. At 50% the cursor lands at 370 +
            // 476×0.5 = 608.
            float cursor = x0 + (x1 - x0) * (float)(_progress / 100.0);
            // Nothing is stroked until the cursor is more than one unit past the start, which
            // avoids a bare dot from the round caps.
            if (cursor > x0 + 1)
            {
                using (Pen p = new Pen(Theme.Green, 2.2f))
                {
                    p.StartCap = LineCap.Round;
                    p.EndCap = LineCap.Round;
                    for (int i = 0; i < 5; i++)
                    {
                        float y = top + i * gap;
                        g.DrawLine(p, x0, y, cursor, y);
                    }
                }
            }
            // Horizontal positions of the four notes as fractions of the staff width. The lines
            // array picks the staff line each note sits on.
            float[] marks = { 0.18f, 0.40f, 0.62f, 0.84f };
            int[] lines = { 2, 0, 3, 1 };
            for (int i = 0; i < marks.Length; i++)
            {
                float mx = x0 + (x1 - x0) * marks[i];
                // Each note shows up 2 points before the cursor reaches it, e.g. the first at 16%
                // for its 18% mark.
                if (_progress >= marks[i] * 100 - 2)
                    DrawNote(g, mx, top + lines[i] * gap, i % 2 == 0);
            }
            // The vermilion cursor diamond sits on the middle staff line, with a dotted needle
            // spanning the staff.
            if (_progress > 2)
            {
                Theme.Diamond(g, cursor, top + 2 * gap, 5f, Theme.Vermilion);
                using (Pen needle = new Pen(Color.FromArgb(90, Theme.Vermilion), 1f))
                {
                    needle.DashStyle = DashStyle.Dot;
                    g.DrawLine(needle, cursor, top - 22, cursor, top + 5 * gap + 16);
                }
            }
            Theme.Text(g, _status, Theme.Sans(10f, FontStyle.Regular), Theme.Ink, 370, 292, 476, 24, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "安装过程不联网，也不会改动你的乐谱文件。", Theme.Sans(8f, FontStyle.Regular), Theme.Muted, 370, 318, 476, 18, StringAlignment.Near, StringAlignment.Center);
            // Step states use thresholds 36, 70 and 92. The last step completes only when the
            // simulated progress reaches its 92 cap.
            DrawStep(g, 370, 352, "写入程序文件", _progress >= 36, _progress < 36, "01");
            DrawStep(g, 370, 392, "登记 .ssscore 乐谱关联", _progress >= 70, _progress >= 36 && _progress < 70, "02");
            DrawStep(g, 370, 432, "压上书脊，创建快捷方式", _progress >= 92, _progress >= 70 && _progress < 92, "03");
            Theme.Text(g, "每一根线，都落在它该在的位置。", Theme.Serif(9f, FontStyle.Italic), Color.FromArgb(150, Theme.Muted), 556, 500, 290, 22, StringAlignment.Far, StringAlignment.Center);
            Theme.Text(g, "—  02  —", Theme.Sans(7.5f, FontStyle.Regular), Theme.Muted, 370, 574, 470, 16, StringAlignment.Center, StringAlignment.Center);
            DrawWindowControls(g);
        }

        /// <summary>
        /// Left half of the progress page: a soft panel, a gold frame, labels, and the same fold
        /// and spine shading as the inside cover.
        /// </summary>
        void DrawInstallingLeft(Graphics g)
        {
            using (LinearGradientBrush back = new LinearGradientBrush(new RectangleF(24, 54, 276, 456), Color.FromArgb(90, 255, 252, 242), Color.FromArgb(0, 255, 252, 242), LinearGradientMode.Vertical))
                g.FillRectangle(back, 24, 54, 276, 456);
            using (Pen frame = new Pen(Color.FromArgb(110, Theme.Gold), 1f))
                g.DrawRectangle(frame, 34, 64, 256, 436);
            Theme.Spaced(g, "BINDING", Theme.Sans(7f, FontStyle.Bold), Theme.Gold, 54, 82, 1.8f);
            Theme.Text(g, "装订中", Theme.Serif(18f, FontStyle.Bold), Theme.Ink, 54, 100, 180, 30, StringAlignment.Near, StringAlignment.Center);
            Theme.DottedLine(g, 38, 438, 286, 438, Theme.Line);
            Theme.Text(g, "SSScore Pro", Theme.Sans(9f, FontStyle.Bold), Theme.Green, 38, 450, 244, 20, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "以谱会友 · valnevex", Theme.Sans(8f, FontStyle.Regular), Theme.Muted, 38, 470, 244, 18, StringAlignment.Near, StringAlignment.Center);
            using (LinearGradientBrush fold = new LinearGradientBrush(new Rectangle(300, 0, 70, H), Color.FromArgb(0, 80, 60, 38), Color.FromArgb(42, 80, 60, 38), LinearGradientMode.Horizontal))
                g.FillRectangle(fold, 300, 0, 70, H);
            using (Pen spine = new Pen(Color.FromArgb(35, 90, 64, 38), 1f))
                g.DrawLine(spine, 330, 24, 330, 576);
        }

        /// <summary>
        /// Draws a trapezoid metronome whose arm pivots at (160, 334). Eleven scale ticks sit every
        /// 5° from −25° to +25° around straight up.
        /// </summary>
        void DrawMetronome(Graphics g)
        {
            float cx = 160, topY = 118, bottomY = 360;
            PointF[] body = { new PointF(cx - 58, topY + 26), new PointF(cx + 58, topY + 26), new PointF(cx + 80, bottomY), new PointF(cx - 80, bottomY) };
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(238, 228, 208)))
                g.FillPolygon(fill, body);
            using (Pen outline = new Pen(Theme.Green, 2f))
                g.DrawPolygon(outline, body);
            using (Pen inner = new Pen(Color.FromArgb(120, Theme.Gold), 1f))
                g.DrawPolygon(inner, new PointF[] { new PointF(cx - 50, topY + 38), new PointF(cx + 50, topY + 38), new PointF(cx + 70, bottomY - 12), new PointF(cx - 70, bottomY - 12) });
            float px = cx, py = bottomY - 26;
            using (Pen tick = new Pen(Color.FromArgb(120, 110, 92, 70), 1f))
                for (int k = -5; k <= 5; k++)
                {
                    double a = (-90 + k * 5) * Math.PI / 180.0;
                    float x1 = px + (float)(Math.Cos(a) * 72);
                    float y1 = py + (float)(Math.Sin(a) * 72);
                    float x2 = px + (float)(Math.Cos(a) * 84);
                    float y2 = py + (float)(Math.Sin(a) * 84);
                    g.DrawLine(tick, x1, y1, x2, y2);
                }
            // The arm swings ±22° around vertical, following sin of the phase. The phase gains
            // 0.10 per 50 ms tick, so one full swing cycle takes about 63 ticks, roughly 3.1 s.
            double sway = Math.Sin(_metronomePhase) * 22.0;
            double theta = (-90 + sway) * Math.PI / 180.0;
            // Angles are measured from +x with y pointing down, so −90° points straight up. The
            // arm is 158 units long, and the gold weight is centred on its tip.
            float ex = px + (float)(Math.Cos(theta) * 158);
            float ey = py + (float)(Math.Sin(theta) * 158);
            using (Pen arm = new Pen(Theme.Ink, 2.4f))
            {
                arm.StartCap = LineCap.Round;
                arm.EndCap = LineCap.Round;
                g.DrawLine(arm, px, py, ex, ey);
            }
            using (SolidBrush w = new SolidBrush(Theme.Gold))
                g.FillRectangle(w, ex - 7, ey - 11, 14, 22);
            using (SolidBrush c = new SolidBrush(Theme.Green))
                g.FillEllipse(c, px - 5, py - 5, 10, 10);
            using (Pen baseLine = new Pen(Theme.Green, 2f))
                g.DrawLine(baseLine, 104, bottomY, 216, bottomY);
            Theme.Text(g, "♩ = 62", Theme.Serif(15f, FontStyle.Bold), Theme.Green, 78, 374, 164, 28, StringAlignment.Center, StringAlignment.Center);
            Theme.Text(g, "书笙乐谱 · 装订中", Theme.Sans(8.5f, FontStyle.Regular), Theme.Muted, 64, 404, 192, 20, StringAlignment.Center, StringAlignment.Center);
        }

        /// <summary>
        /// Draws three spine pins at fixed heights, each with a faint needle line; a green thread
        /// loop is drawn over each one as progress passes it.
        /// </summary>
        void DrawBinding(Graphics g)
        {
            float x = 314;
            float[] ys = { 150, 250, 350 };
            for (int i = 0; i < ys.Length; i++)
            {
                using (SolidBrush pin = new SolidBrush(Color.FromArgb(205, 178, 138)))
                    g.FillEllipse(pin, x - 3, ys[i] - 3, 6, 6);
                using (Pen needle = new Pen(Color.FromArgb(150, 178, 138), 1.2f))
                    g.DrawLine(needle, x, ys[i], x + 18, ys[i] - 12);
                // Thresholds are 28, 56 and 84. All three threads are showing while progress holds
                // at its 92 cap.
                if (_progress >= (i + 1) * 28)
                    using (Pen thread = new Pen(Theme.Green, 2f))
                    {
                        g.DrawLine(thread, x, ys[i], x + 18, ys[i] - 12);
                        g.DrawLine(thread, x + 18, ys[i] - 12, x + 6, ys[i] + 8);
                    }
            }
        }

        /// <summary>
        /// Filled oval note head with a 28-unit stem, on the right side going up or on the left
        /// side going down.
        /// </summary>
        void DrawNote(Graphics g, float x, float y, bool stemUp)
        {
            using (SolidBrush fill = new SolidBrush(Theme.Green))
                g.FillEllipse(fill, x - 5.5f, y - 4, 11, 8);
            using (Pen stem = new Pen(Theme.Green, 1.6f))
            {
                stem.StartCap = LineCap.Round;
                stem.EndCap = LineCap.Round;
                if (stemUp)
                    g.DrawLine(stem, x + 5, y, x + 5, y - 28);
                else
                    g.DrawLine(stem, x - 5, y, x - 5, y + 28);
            }
        }

        /// <summary>
        /// Step marker in one of three forms. Done is a green disc with a check, a muted label and
        /// a "complete" tag; active is a soft disc with a gold ring and dot; pending is an empty
        /// ring with its number. Done wins when both flags are true.
        /// </summary>
        void DrawStep(Graphics g, float x, float y, string text, bool done, bool active, string num)
        {
            float cy = y + 9;
            if (done)
            {
                using (SolidBrush fill = new SolidBrush(Theme.Green))
                    g.FillEllipse(fill, x, cy - 10, 20, 20);
                using (Pen check = new Pen(Color.FromArgb(248, 243, 230), 1.8f))
                {
                    check.StartCap = LineCap.Round;
                    check.EndCap = LineCap.Round;
                    g.DrawLines(check, new PointF[] { new PointF(x + 4.6f, cy), new PointF(x + 8.4f, cy + 3.8f), new PointF(x + 15f, cy - 3.6f) });
                }
            }
            else if (active)
            {
                using (SolidBrush fill = new SolidBrush(Theme.GreenSoft))
                    g.FillEllipse(fill, x, cy - 10, 20, 20);
                using (Pen ring = new Pen(Theme.Gold, 1.4f))
                    g.DrawEllipse(ring, x + 1, cy - 9, 18, 18);
                using (SolidBrush dot = new SolidBrush(Theme.Gold))
                    g.FillEllipse(dot, x + 7, cy - 3, 6, 6);
            }
            else
            {
                using (Pen empty = new Pen(Color.FromArgb(190, 174, 150), 1.1f))
                    g.DrawEllipse(empty, x, cy - 10, 20, 20);
                Theme.Text(g, num, Theme.Sans(6.5f, FontStyle.Bold), Theme.Muted, x, cy - 10, 20, 20, StringAlignment.Center, StringAlignment.Center);
            }
            Theme.Text(g, text, Theme.Sans(9.5f, FontStyle.Regular), done ? Theme.Muted : Theme.Ink, x + 32, y - 1, 390, 22, StringAlignment.Near, StringAlignment.Center);
            if (done)
                Theme.Text(g, "完成", Theme.Sans(7.5f, FontStyle.Regular), Theme.Green, x + 400, y - 1, 40, 22, StringAlignment.Far, StringAlignment.Center);
        }

        /// <summary>
        /// Finish page, drawn as a bookplate panel beside the inside cover. It shows the final
        /// install path, the large green seal that launches the app, and the open-folder and close
        /// links.
        /// </summary>
        void DrawFinish(Graphics g)
        {
            if (_paper != null) g.DrawImage(_paper, 0, 0, W, H);
            DrawInsideCover(g);
            Theme.FillRounded(g, RF(356, 42, 506, 486), 4, Color.FromArgb(100, 255, 253, 246));
            using (Pen frame = new Pen(Color.FromArgb(150, Theme.Gold), 1f))
                g.DrawRectangle(frame, 366, 52, 486, 466);
            using (Pen inner = new Pen(Color.FromArgb(80, Theme.Gold), 1f))
                g.DrawRectangle(inner, 373, 59, 472, 452);
            Theme.Diamond(g, 366, 52, 4, Theme.Gold);
            Theme.Diamond(g, 852, 52, 4, Theme.Gold);
            Theme.Diamond(g, 366, 518, 4, Theme.Gold);
            Theme.Diamond(g, 852, 518, 4, Theme.Gold);
            Theme.Spaced(g, "EX LIBRIS  ·  藏书票", Theme.Sans(7.5f, FontStyle.Bold), Theme.Gold, 396, 72, 1.7f);
            Theme.Text(g, "No. 0062", Theme.Serif(8.5f, FontStyle.Italic), Theme.Muted, 700, 72, 120, 18, StringAlignment.Far, StringAlignment.Center);
            DrawSeal(g, RF(394, 108, 92, 92), "已", "入藏", -6, Theme.Vermilion, false);
            Theme.Text(g, "这一本，", Theme.Serif(31f, FontStyle.Bold), Theme.Ink, 506, 112, 320, 44, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "归你了。", Theme.Serif(31f, FontStyle.Bold), Theme.Ink, 506, 152, 320, 44, StringAlignment.Near, StringAlignment.Center);
            Theme.TextWrap(g, "双击乐谱文件，就能直接翻开。\n也可以在“运行”里输入 ssscore。", Theme.Sans(10f, FontStyle.Regular), Theme.Muted, 506, 206, 310, 50);
            Theme.Text(g, "安放在", Theme.Sans(8.5f, FontStyle.Bold), Theme.Green, 396, 258, 80, 20, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, _installDir, Theme.Sans(9f, FontStyle.Regular), Theme.Ink, 396, 280, 430, 24, StringAlignment.Near, StringAlignment.Center);
            Theme.DottedLine(g, 396, 306, 826, 306, Theme.Line);
            Theme.Text(g, "这一版，为 Windows 64 位装订。", Theme.Sans(8.5f, FontStyle.Regular), Theme.Muted, 396, 322, 300, 20, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "乐谱格式  .ssscore", Theme.Sans(9f, FontStyle.Bold), Theme.Green, 396, 348, 300, 20, StringAlignment.Near, StringAlignment.Center);
            // The launch seal is drawn at 128 units, while its HitTest rectangle is 140 units,
            // starting a few units up and to the right.
            DrawSeal(g, RF(704, 336, 128, 128), "翻开", "乐 谱", -4, Theme.Green, _hover == "finish" || _sealPress > 0);
            Theme.Text(g, "打开安装位置", Theme.Sans(9f, FontStyle.Regular), _hover == "folder" ? Theme.Vermilion : Theme.Green, 396, 440, 200, 24, StringAlignment.Near, StringAlignment.Center);
            if (_hover == "folder") Theme.DottedLine(g, 396, 458, 500, 458, Theme.Vermilion);
            Theme.Text(g, "合上", Theme.Sans(8.5f, FontStyle.Regular), _hover == "closeLink" ? Theme.Vermilion : Theme.Muted, 396, 474, 100, 22, StringAlignment.Near, StringAlignment.Center);
            if (_hover == "closeLink") Theme.DottedLine(g, 396, 492, 430, 492, Theme.Vermilion);
            Theme.Text(g, "书笙乐谱Pro  ·  " + _version + "  ·  valnevex", Theme.Sans(7.5f, FontStyle.Regular), Theme.Muted, 396, 568, 430, 16, StringAlignment.Center, StringAlignment.Center);
            DrawWindowControls(g);
        }

        /// <summary>
        /// Error page: the stored message wrapped over up to 84 units of height, the log path when
        /// one was set, and a retry seal that returns to the options page through ResetOptions.
        /// </summary>
        void DrawError(Graphics g)
        {
            if (_paper != null) g.DrawImage(_paper, 0, 0, W, H);
            DrawInsideCover(g);
            Theme.Spaced(g, "SOMETHING WENT WRONG  ·  未成", Theme.Sans(8f, FontStyle.Bold), Theme.Error, 370, 62, 1.4f);
            DrawSeal(g, RF(720, 96, 92, 92), "未", "成", -7, Theme.Vermilion, false);
            Theme.Text(g, "这一页，", Theme.Serif(30f, FontStyle.Bold), Theme.Ink, 368, 86, 330, 44, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "没有装订好。", Theme.Serif(30f, FontStyle.Bold), Theme.Ink, 368, 126, 420, 44, StringAlignment.Near, StringAlignment.Center);
            Theme.TextWrap(g, _error, Theme.Sans(10f, FontStyle.Regular), Theme.Muted, 370, 190, 450, 84);
            // _logPath is empty in demo mode or when the failure happened before extraction set
            // it, and then the log line is omitted.
            if (!String.IsNullOrEmpty(_logPath))
                Theme.Text(g, "日志：" + _logPath, Theme.Sans(7.5f, FontStyle.Regular), Theme.Muted, 370, 282, 460, 40, StringAlignment.Near, StringAlignment.Center);
            Theme.Text(g, "可以先返回重试，或检查权限与磁盘空间。", Theme.Sans(8.5f, FontStyle.Regular), Theme.Muted, 370, 330, 460, 20, StringAlignment.Near, StringAlignment.Center);
            DrawSeal(g, RF(708, 386, 128, 128), "重试", "再 来", -4, Theme.Green, _hover == "retry" || _sealPress > 0);
            Theme.Text(g, "合上", Theme.Sans(8.5f, FontStyle.Regular), _hover == "closeLink" ? Theme.Vermilion : Theme.Muted, 370, 500, 100, 22, StringAlignment.Near, StringAlignment.Center);
            DrawWindowControls(g);
        }

        /// <summary>
        /// Draws a rotated, irregular stamp with one or two lines of text inside the given
        /// rectangle. The graphics state is saved and restored so its rotation and scaling do not
        /// affect later drawing.
        /// </summary>
        void DrawSeal(Graphics g, RectangleF r, string line1, string line2, float angle, Color color, bool hover)
        {
            float scale = hover ? 1.035f : 1f;
            // Hover enlarges the seal by 3.5%, and a running press shrinks it by up to 3.5% more.
            // _sealPress is not tied to one seal, so the close seal also reacts to the press
            // animation.
            if (_sealPress > 0) scale *= (float)(1 - _sealPress * 0.035f);
            GraphicsState st = g.Save();
            // Moves the origin to the rectangle's centre, rotates by angle degrees and scales
            // there, then moves back by half the size. This lets the outline be described in local
            // 0..w, 0..h coordinates while turning about the centre.
            g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2);
            g.RotateTransform(angle);
            g.ScaleTransform(scale, scale);
            g.TranslateTransform(-r.Width / 2, -r.Height / 2);
            float w = r.Width, h = r.Height;
            // A ten-point outline, slightly off-square, so the stamp looks hand-pressed rather
            // than a perfect square.
            PointF[] blob = {
                new PointF(3, 1), new PointF(w * 0.42f, 0), new PointF(w * 0.78f, 2),
                new PointF(w - 1, h * 0.06f), new PointF(w, h * 0.46f), new PointF(w - 2, h * 0.86f),
                new PointF(w * 0.62f, h), new PointF(w * 0.24f, h - 2), new PointF(1, h * 0.90f), new PointF(0, h * 0.5f)
            };
            // A hovered seal gets a translucent shadow: the same outline shifted 4 right and 5
            // down, filled before the body.
            if (hover)
                using (SolidBrush sh = new SolidBrush(Color.FromArgb(55, 0, 0, 0)))
                {
                    PointF[] sp = new PointF[blob.Length];
                    for (int i = 0; i < blob.Length; i++) sp[i] = new PointF(blob[i].X + 4, blob[i].Y + 5);
                    g.FillPolygon(sh, sp);
                }
            using (SolidBrush fill = new SolidBrush(color))
                g.FillPolygon(fill, blob);
            using (Pen p = new Pen(Color.FromArgb(215, 248, 236, 214), 1.4f))
                g.DrawPolygon(p, blob);
            // The inner frame inset is 8% of the width but never less than 6 units; a 38-unit seal
            // therefore uses 6 and a 132-unit seal uses about 10.6.
            float m = Math.Max(6f, w * 0.08f);
            using (Pen frame = new Pen(Color.FromArgb(180, 248, 236, 214), 1f))
                g.DrawRectangle(frame, m, m, w - m * 2, h - m * 2);
            // Font sizes follow the seal width, so the same call works for both the small close
            // seal and the large action seals.
            Font big = Theme.Serif(w * 0.28f, FontStyle.Bold);
            Theme.Text(g, line1, big, Color.FromArgb(252, 244, 226), 0, h * 0.18f, w, h * 0.32f, StringAlignment.Center, StringAlignment.Center);
            if (!String.IsNullOrEmpty(line2))
            {
                Font small = Theme.Sans(w * 0.105f, FontStyle.Bold);
                Theme.Text(g, line2, small, Color.FromArgb(235, 244, 226), 0, h * 0.56f, w, h * 0.18f, StringAlignment.Center, StringAlignment.Center);
            }
            g.Restore(st);
        }

        /// <summary>
        /// Fills dest with the image, keeping its aspect ratio, by cropping the centre of the
        /// source rather than stretching it.
        /// </summary>
        static void DrawImageCover(Graphics g, Image img, RectangleF dest)
        {
            float iw = img.Width, ih = img.Height;
            float srcRatio = iw / ih, dstRatio = dest.Width / dest.Height;
            RectangleF src;
            // A source wider than the destination keeps its full height and trims both sides. A
            // 1000×800 image into a 330×440 arch gives ratio 1.25 > 0.75, so the crop is 600 wide
            // starting at x=200.
            if (srcRatio > dstRatio)
            {
                float w = ih * dstRatio;
                src = new RectangleF((iw - w) / 2, 0, w, ih);
            }
            else
            {
                // Otherwise it keeps the full width and trims top and bottom equally to match the
                // destination ratio.
                float h = iw / dstRatio;
                src = new RectangleF(0, (ih - h) / 2, iw, h);
            }
            // The source rectangle is given in pixels of the image, and the destination rectangle
            // in the current transformed units.
            g.DrawImage(img, dest, src, GraphicsUnit.Pixel);
        }
    }
}
