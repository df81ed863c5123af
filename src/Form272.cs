using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

// The launcher's main window: the feed, the install or update, and the start.
// Every step runs on a worker thread with the same steps and log lines as Headless.
internal sealed class Form272 : Form
{
    // The launcher's cream/brown colours, as in ModeForm272.
    private static readonly Color Back = Color.FromArgb(0xFA, 0xF4, 0xE9);
    private static readonly Color Fore = Color.FromArgb(0x43, 0x2F, 0x26);
    private static readonly Color Muted = Color.FromArgb(0x7C, 0x63, 0x4F);
    private static readonly Color Field = Color.FromArgb(0xFF, 0xFB, 0xF5);
    private static readonly Color Accent = Color.FromArgb(215, 112, 48);
    private static readonly Color Soft = Color.FromArgb(241, 226, 205);

    private readonly string feedUrl, shot, dirArg;
    private string dir, mode, seed;
    private Feed feed;
    private CancellationTokenSource cts;
    private EventWaitHandle showEvent;
    private bool startAllowed, shotTaken;
    private int lastProgress;

    private readonly Label lTitle = new Label(), lVersion = new Label(), lStatus = new Label(), lFolder = new Label(),
                           lUser = new Label(), lPass = new Label();
    private readonly ProgressBar bar = new ProgressBar { Maximum = 1000 };
    private readonly TextBox tUser = new TextBox(), tPass = new TextBox { UseSystemPasswordChar = true };
    private readonly Button bAction = Art272.NewButton(), bPause = Art272.NewButton(), bStart = Art272.NewButton(), bLang = Art272.NewButton();
    // the status line and the action button in both languages, so the language button can relabel them
    private string stTh = "", stEn = "", actTh, actEn;
    private Action action;

    public Form272(string feedUrl, string dir, string mode, string seed, string screenshot)
    {
        this.feedUrl = feedUrl;
        this.dir = dirArg = dir == null ? null : Path.GetFullPath(dir).TrimEnd('\\');
        this.mode = mode;
        this.seed = seed;
        shot = screenshot;
        ClientSize = new Size(640, 380);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Tahoma", 9.5f);
        BackColor = Back; ForeColor = Fore;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { /* no embedded icon: keep the default */ }

        Controls.Add(new BrandMark { Bounds = new Rectangle(12, 8, 115, 100) });
        lTitle.Text = "TortaTor v272"; lTitle.Font = new Font("Tahoma", 18f, FontStyle.Bold); lTitle.AutoSize = true; lTitle.Location = new Point(140, 26);
        lVersion.SetBounds(142, 64, 360, 26); lVersion.ForeColor = Muted;
        lStatus.SetBounds(20, 118, 600, 42); lStatus.Font = new Font("Tahoma", 10f, FontStyle.Bold);
        bar.SetBounds(20, 164, 600, 16);
        lFolder.SetBounds(20, 184, 600, 26); lFolder.ForeColor = Muted;
        Controls.AddRange(new Control[] { lTitle, lVersion, lStatus, bar, lFolder });

        Func<Button, Color, Color, Rectangle, Button> style = (b, bg, fg, r) =>
        {
            b.BackColor = bg; b.ForeColor = fg; b.Bounds = r; ((RoundButton)b).Under = Back; Controls.Add(b); return b;
        };
        style(bLang, Soft, Fore, new Rectangle(520, 16, 104, 30));
        style(bAction, Accent, Color.White, new Rectangle(20, 214, 180, 36)).Font = new Font("Tahoma", 10.5f, FontStyle.Bold);
        style(bPause, Soft, Fore, new Rectangle(20, 214, 126, 36));
        style(bStart, Accent, Color.White, new Rectangle(356, 278, 150, 64)).Font = new Font("Tahoma", 12f, FontStyle.Bold);
        lUser.SetBounds(20, 282, 110, 22); lPass.SetBounds(20, 316, 110, 22);
        foreach (var t in new[] { tUser, tPass }) { t.BackColor = Field; t.ForeColor = Fore; t.BorderStyle = BorderStyle.FixedSingle; }
        tUser.SetBounds(132, 280, 200, 26); tPass.SetBounds(132, 314, 200, 26);
        Controls.AddRange(new Control[] { lUser, lPass, tUser, tPass });
        AcceptButton = bStart;

        bLang.Click += (s, e) => { T2.Lang = T2.Lang == "th" ? "en" : "th"; Settings272.Set("lang", T2.Lang); Relabel(); };
        bAction.Click += (s, e) => { var a = action; if (a != null) a(); };
        bPause.Click += (s, e) => { var c = cts; if (c != null) c.Cancel(); };
        bStart.Click += (s, e) => StartGame();
        Act(null, null, null);
        Busy(false);
        Relabel();

        // A second start sets this event: the window comes back to the front.
        try
        {
            showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\BraviNor.Show");
            ThreadPool.RegisterWaitForSingleObject(showEvent, (o, t) => Ui(Raise), null, -1, false);
        }
        catch (Exception ex) { Log("show event unavailable: " + ex.Message); }
        Shown += (s, e) => { Program272.Confirm(); LoadFeed(); };
        FormClosing += (s, e) => { var c = cts; if (c != null) c.Cancel(); };
    }

    // The log lives in the install folder, or beside the launcher before there is one.
    private void Log(string line)
    {
        Program272.Log(dir ?? Path.GetDirectoryName(Application.ExecutablePath), line);
    }

    private void Ui(Action a)
    {
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }
        catch (InvalidOperationException) { /* closing */ }
    }

    private void Raise()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show(); Activate(); BringToFront();
    }

    private void Status(string th, string en) { stTh = th; stEn = en; lStatus.Text = T2.M(th, en); }
    private void Status(string text) { Status(text, text); }

    // The one action the window offers now (install, update, resume, retry), or none.
    private void Act(string th, string en, Action a)
    {
        actTh = th; actEn = en; action = a;
        bAction.Visible = a != null;
        bAction.Text = a == null ? "" : T2.M(th, en);
    }

    private void Busy(bool on)
    {
        bPause.Visible = on;
        bAction.Enabled = !on;
        bStart.Enabled = !on && startAllowed;
        tUser.Enabled = tPass.Enabled = startAllowed;
    }

    private void Relabel()
    {
        Text = "TortaTor v272 - " + T2.M("ตัวเปิดเกม", "Launcher");
        bLang.Text = T2.M("English", "ภาษาไทย");
        bPause.Text = T2.M("หยุดชั่วคราว", "Pause");
        bStart.Text = T2.M("เริ่มเกม", "Start");
        lUser.Text = T2.M("ชื่อผู้ใช้", "User name");
        lPass.Text = T2.M("รหัสผ่าน", "Password");
        lStatus.Text = T2.M(stTh, stEn);
        if (action != null) bAction.Text = T2.M(actTh, actEn);
        lFolder.Text = dir == null ? "" : T2.M("โฟลเดอร์เกม: ", "Game folder: ") + dir;
        lVersion.Text = feed == null ? "" : T2.M("เวอร์ชัน ", "Version ") + feed.Version + " · " + feed.Files.Count + T2.M(" ไฟล์ · ", " files · ") + T2.Gb(feed.TotalBytes);
        if (feed != null && !feed.Play) lVersion.Text += " · " + T2.M("เปิดเล่น ", "opens ") + (feed.PlayDate ?? "-");
    }

    // The window shows its state: time for the --screenshot picture.
    private void Settled()
    {
        if (shot == null || shotTaken) return;
        shotTaken = true;
        var t = new System.Windows.Forms.Timer { Interval = 800 };
        t.Tick += (s, e) =>
        {
            t.Stop();
            try
            {
                using (var b = new Bitmap(ClientSize.Width, ClientSize.Height))
                {
                    using (var g = Graphics.FromImage(b)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
                    b.Save(shot, ImageFormat.Png);
                }
                Log("screenshot " + shot);
            }
            catch (Exception ex) { Log("screenshot failed " + ex.Message); }
            Close();
        };
        t.Start();
    }

    // Runs a step on a worker thread; a pause or an error ends in the status line.
    private void Work(Action a, Action retry)
    {
        cts = new CancellationTokenSource();
        Busy(true);
        new Thread(() =>
        {
            try { a(); }
            catch (OperationCanceledException) { Log("PAUSED"); Ui(() => Paused(retry)); }
            catch (Exception ex) { Log("FAILED " + ex.Message); Ui(() => Fail(ex.Message, retry)); }
            finally { Ui(() => Busy(false)); }
        }) { IsBackground = true, Name = "work" }.Start();
    }

    private void Paused(Action resume)
    {
        Status("หยุดชั่วคราว", "Paused");
        Act("ดำเนินการต่อ", "Resume", resume);
    }

    private void Fail(string message, Action retry)
    {
        Status(message);
        if (retry != null) Act("ลองใหม่", "Retry", retry);
        Settled();
    }

    private void Progress(Progress272 p)
    {
        // at most five updates a second reach the window
        int now = Environment.TickCount;
        if (now - lastProgress < 200 && p.Done < p.Total) return;
        lastProgress = now;
        Ui(() =>
        {
            bar.Value = p.Total > 0 ? (int)Math.Min(1000, p.Done * 1000 / p.Total) : 0;
            string phase = p.Phase == "check" ? T2.M("ตรวจไฟล์", "Checking") : p.Phase == "seed" ? T2.M("คัดลอกจากเกมเดิม", "Copying")
                         : p.Phase == "build" ? T2.M("สร้างไฟล์", "Building") : p.Phase == "paused" ? T2.M("หยุดชั่วคราว", "Paused")
                         : T2.M("ดาวน์โหลด", "Downloading");
            lStatus.Text = String.Format("{0} {1:0.00}/{2:0.00} GB · {3:0.0} MB/s · {4} {5} s", phase, p.Done / 1e9, p.Total / 1e9, p.Speed / 1e6, T2.M("เหลือ", "ETA"), p.Eta);
        });
    }

    private Installer NewInstaller(string root, string chunkDir)
    {
        return new Installer(root, feed, chunkDir) { Log = Log, SpeedMode = 0, SelfPath = Application.ExecutablePath, OnProgress = Progress };
    }

    // ------------------------------------------------------------------ the feed

    private void LoadFeed()
    {
        Act(null, null, null);
        Status("กำลังโหลดรายการไฟล์...", "Loading the feed...");
        Work(() =>
        {
            var f = Feed272.Load(feedUrl, Log);
            Ui(() => OnFeed(f));
        }, LoadFeed);
    }

    private void OnFeed(Feed f)
    {
        feed = f;
        if (dir == null)
        {
            dir = Settings272.Get("dir", null);
            mode = mode ?? Settings272.Get("mode", null);
            seed = seed ?? Settings272.Get("seed", null);
            if (seed == "") seed = null;
        }
        Relabel();
        if (dir != null && Folder272.LooksComplete(dir)) QuickCheck();
        else
        {
            Log("not installed: waiting for the install choice");
            Status("ยังไม่ได้ติดตั้งเกม กด ติดตั้ง เพื่อเลือกวิธีติดตั้ง", "The game is not installed yet: press Install to choose how");
            Act("ติดตั้ง", "Install", ChooseInstall);
            Settled();
        }
    }

    private void ChooseInstall()
    {
        using (var m = new ModeForm272(feed, mode, dir, seed, Detect272.V270Candidates(), Detect272.GmsCandidates()))
        {
            if (m.ShowDialog(this) != DialogResult.OK) return;
            mode = m.Mode; dir = m.Dir; seed = m.Seed;
        }
        Settings272.Set("dir", dir);
        Settings272.Set("mode", mode);
        Settings272.Set("seed", seed ?? "");
        if (mode == "inplace") Settings272.Set("v270dir", dir);
        Log("install chosen: " + mode + " " + dir + (seed == null ? "" : " from " + seed));
        Relabel();
        Install();
    }

    // ------------------------------------------------------ install and update

    private void QuickCheck()
    {
        Act(null, null, null);
        string d = dir;
        Work(() =>
        {
            var need = NewInstaller(d, null).Check(false, false, cts.Token);
            Log("NEED " + need.Count + " files " + T2.Gb(need.Sum(x => x.Size)));
            Ui(() => { if (need.Count == 0) Ready(); else NeedUpdate(need.Count, need.Sum(x => x.Size)); });
        }, QuickCheck);
    }

    private void NeedUpdate(int files, long bytes)
    {
        startAllowed = false;
        Status("ต้องอัปเดต " + files + " ไฟล์ (" + T2.Gb(bytes) + ")", files + " file(s) to update (" + T2.Gb(bytes) + ")");
        Act("อัปเดต", "Update", Install);
        Settled();
    }

    private void Ready()
    {
        startAllowed = feed.Play;
        Act(null, null, null);
        bar.Value = 1000;
        if (feed.Play) Status("พร้อมเล่น ใส่ชื่อผู้ใช้และรหัสผ่าน แล้วกด เริ่มเกม", "Ready: enter your user name and password, then press Start");
        else Status("ยังไม่เปิดให้เล่น เปิดเล่น " + (feed.PlayDate ?? "-"), "Not open yet: play opens " + (feed.PlayDate ?? "-"));
        Busy(false);
        Settled();
    }

    // The same steps as Headless: in place first when chosen, then check, seed, download
    // and check again. A folder already ours takes the normal steps whatever mode was
    // remembered; the v270 steps only tidy it while the feed still carries the recipes.
    private void Install()
    {
        Act(null, null, null);
        startAllowed = false;
        string d = dir, m = mode, s = seed;
        Work(() =>
        {
            if (m == "inplace" && (!Folder272.IsOurs(d) || InPlace.Available(feed))) { if (!InPlaceSteps(d)) return; }
            else
            {
                string sug, refused = Folder272.Check(d, out sug);
                if (refused != null && !Folder272.IsOurs(d)) { Log("REFUSED " + refused); Ui(() => Fail(refused, ChooseInstall)); return; }
            }
            Directory.CreateDirectory(Path.Combine(d, "system"));
            var ct = cts.Token;
            var inst = NewInstaller(d, null);
            var need = inst.Check(false, false, ct);
            Log("NEED " + need.Count + " files " + T2.Gb(need.Sum(x => x.Size)));
            if (need.Count > 0 && m == "seed" && s != null)
            {
                long copied;
                need = inst.Seed(need, s, ct, out copied);
                Log("SEED copied " + T2.Gb(copied) + " from " + s + ", to download " + need.Count + " files " + T2.Gb(need.Sum(x => x.Size)));
            }
            if (need.Count > 0)
            {
                string err = inst.Download(need, ct);
                if (err != null)
                {
                    Log("DOWNLOAD FAILED " + err);
                    Stopped(err, ct);
                    return;
                }
                var still = inst.Check(false, false, ct);
                if (still.Count > 0)
                {
                    Log("DOWNLOAD FAILED still wrong: " + string.Join(", ", still.Take(5).Select(x => x.Path)));
                    Ui(() => NeedUpdate(still.Count, still.Sum(x => x.Size)));
                    return;
                }
            }
            Log("COMPLETE " + feed.Files.Count + " files " + T2.Gb(feed.TotalBytes) + " version " + feed.Version + " PLAY " + (feed.Play ? "true" : "false"));
            if (inst.SelfReplaced) { Ui(Restart); return; }
            Ui(Ready);
        }, Install);
    }

    // An Installer message ends the step: the pause button's "Paused" offers to go on, any
    // other message offers the install again.
    private void Stopped(string err, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) Ui(() => Paused(Install)); else Ui(() => Fail(err, Install));
    }

    // The v270 folder in place: cache the pieces, then patch it once the feed says play.
    // True when the folder is ours afterwards and the normal check goes on.
    private bool InPlaceSteps(string d)
    {
        var ct = cts.Token;
        if (!InPlace.Available(feed)) { Ui(() => Fail(T2.M("ยังไม่มีแพตช์จาก v270", "no v270 patch yet"), ChooseInstall)); return false; }
        var inst = NewInstaller(d, Path.Combine(d, "patch272cache"));
        inst.CleanDl = false;
        inst.WriteMarker = false;
        var ip = new InPlace(d, feed, inst) { Log = Log, OnProgress = Progress, SelfPath = Application.ExecutablePath };
        string err = ip.LoadRecipes(ct);
        if (err == null && ip.Updated) { ip.CleanV270(); return true; }
        if (err == null)
        {
            var items = ip.CacheList(ip.Forced(ip.Fwd, ip.CheckBase(ip.Fwd, ct)));
            Log("INPLACE plan: cache " + T2.Gb(ip.CacheBytes) + " (" + items.Count + " pieces)");
            err = inst.FetchChunks(items, Math.Max(0, ip.Fwd.PeakExtra - ip.CacheBytes), ct);
        }
        if (err != null)
        {
            Log("INPLACE FAILED " + err);
            Stopped(err, ct);
            return false;
        }
        Log("PREPARED v270 folder untouched, cache complete " + T2.Gb(ip.CacheBytes) + ", PLAY " + (feed.Play ? "true" : "false"));
        if (!feed.Play)
        {
            Ui(() => { Status("โฟลเดอร์ v270 พร้อมอัปเดตแล้ว จะอัปเดตเมื่อเปิดเล่น " + (feed.PlayDate ?? "") + " ระหว่างนี้ยังเล่น v270 ได้",
                              "The v270 folder is ready: it is updated when play opens " + (feed.PlayDate ?? "") + "; until then it stays v270"); Settled(); });
            return false;
        }
        var sw = Stopwatch.StartNew();
        err = ip.Update(ct);
        if (err != null) { Log("UPDATE FAILED " + err); Ui(() => Fail(err, Install)); return false; }
        Log(String.Format("UPDATED in place in {0:0} s", sw.Elapsed.TotalSeconds));
        return true;
    }

    // The download replaced the running launcher: the new one takes over, on the feed and
    // folder this start was given.
    private void Restart()
    {
        Log("launcher replaced, restarting");
        Process.Start(Application.ExecutablePath, "--updated" + (feedUrl == null ? "" : " --feed \"" + feedUrl + "\"")
            + (dirArg == null ? "" : " --dir \"" + dirArg + "\""));
        Close();
    }

    // ------------------------------------------------------------------- start

    private void StartGame()
    {
        string user = tUser.Text.Trim(), pass = tPass.Text, d = dir;
        tPass.Clear();
        if (user.Length == 0) { Status("กรุณาใส่ชื่อผู้ใช้", "Please enter your user name"); return; }
        Act(null, null, null);
        Status("กำลังตรวจไฟล์และเข้าสู่ระบบ...", "Checking the files and logging in...");
        Work(() =>
        {
            // the full re-hash: a file changed since the install stops the start
            var changed = NewInstaller(d, null).Check(false, true, cts.Token);
            if (changed.Count > 0)
            {
                Log("START FAILED files changed: " + changed[0].Path);
                Ui(() => NeedUpdate(changed.Count, changed.Sum(x => x.Size)));
                return;
            }
            string game = Launch272.Start(d, feed, user, pass, T2.Lang, x => Log("START " + x));
            Log("START OK " + game);
            Ui(() => { bar.Value = 1000; Status("เปิดเกมแล้ว ขอให้สนุก", "The game is starting: have fun"); });
        }, null);
    }
}
