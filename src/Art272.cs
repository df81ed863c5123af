/*
 * Draws the launcher's custom controls and builds its first-run setup dialog. Art272 turns
 * embedded resources into caller-owned bitmaps and hands out flat RoundButtons. RoundButton paints
 * its whole surface itself, blending disabled colours into whatever sits behind it (Under, else
 * the parent's colour). BrandMark pulses a faint glow on a UI timer behind an optional embedded
 * logo. ModeForm272 lays out three radio options with folder boxes, prefills them from the
 * caller's previous choice and the detected folders, and refreshes its size hints as the boxes
 * change. On OK it validates the chosen option before writing Mode, Dir and Seed and closing with
 * DialogResult.OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// The launcher's drawing: one place for the art and the buttons.
internal static class Art272
{
    /// <summary>
    /// Reads an embedded resource by its manifest name and returns a Bitmap copy that the caller
    /// owns and must dispose. A missing resource or any failure while reading or decoding gives
    /// null instead of an exception.
    /// </summary>
    public static Image Load(string name)
    {
        try
        {
            using (var s = typeof(Art272).Assembly.GetManifestResourceStream(name))
            {
                // null (resource missing) is allowed: callers must fall back to the coded art.
                if (s == null) return null;
                // GDI+ needs the source stream kept open for the whole life of an image made by
                // FromStream. Copying it into a new Bitmap lets both the temporary image and the
                // stream be disposed here.
                using (var raw = Image.FromStream(s))
                return new Bitmap(raw); // own the pixels, not the stream
            }
        }
        catch { return null; }
    }

    // Flat, owner-drawn buttons everywhere.
    public static Button NewButton()
    {
        // The return type is Button, but the object is a RoundButton. ModeForm272's style helper
        // casts it back, so it depends on this.
        var b = new RoundButton();
        // Flat style with no border stops the framework from drawing its own frame around the
        // custom painting.
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.Cursor = Cursors.Hand;
        return b;
    }
}

// A rounded, hover/press-lit button. Plain Button: whoever builds the form assigns the colours.
internal sealed class RoundButton : Button
{
    public bool Quiet; // no pill, just the amber label: for 'back', 'not now'
    /// <summary>
    /// hot tracks the pointer over the button and down a press in progress. The mouse overrides
    /// below keep both current and repaint on each change.
    /// </summary>
    private bool hot, down;

    // OnPaint starts with Clear(Behind): the button has no background of its own,
    // so 'Behind' is what it blends every colour into. Under wins if the painter set it,
    // else the parent, else the button's own colour.
    private Color Behind
    {
        get
        {
            if (!Under.IsEmpty) return Under;
            return Parent == null ? BackColor : Parent.BackColor;
        }
    }
    /// <summary>
    /// Empty means no custom ring, and OnPaint then draws the faint amber rim instead.
    /// </summary>
    public Color Border = Color.Empty;
    /// <summary>
    /// Blends each channel in a straight line from a (t=0) to b (t=1) and drops alpha, so the
    /// result is opaque. Example: a=(215,112,48), b=(250,244,233), t=0.55 gives (234,184,149) after
    /// truncation, which is the disabled fill of the OK button over the dialog's cream.
    /// </summary>
    private static Color Mix(Color a, Color b, float t)
    {
        return Color.FromArgb((int)(a.R + (b.R - a.R) * t),
                              (int)(a.G + (b.G - a.G) * t),
                              (int)(a.B + (b.B - a.B) * t));
    }
    public Color Under = Color.Empty; // when the padding around it differs from the parent

    public RoundButton()
    {
        // Double buffering keeps the hover and press repaints from flickering, since every paint
        // starts by clearing the whole client area.
        DoubleBuffered = true;
    }

    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears down, so dragging out while the button is held does not leave it drawn
    /// pressed.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hot = false; down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Behind);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (Quiet)
        {
            // No fill and no ring at rest: the text is the button. Hover lights it.
            if (hot)
            using (var h = new SolidBrush(Color.FromArgb(24, 180, 150, 100)))
                e.Graphics.FillRectangle(h, ClientRectangle);
            // Text colour: a disabled button fades 55% toward the background, a hovered one uses a
            // fixed amber, and otherwise ForeColor is used.
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
                Enabled ? (hot ? Color.FromArgb(225, 158, 86) : ForeColor) : Mix(ForeColor, Behind, 0.55f),
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
            return;
        }
        // Disabled colours are pre-mixed against Behind.
        Color faded = Mix(BackColor, Behind, 0.55f);
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            // r is the width and height of each corner arc's ellipse, so the visible corner radius
            // is 6 pixels.
            int r = 12;
            // The rectangle is one pixel short on each side so an outline drawn on the path stays
            // inside the client area and is not clipped at the right and bottom edges.
            Rectangle rc = new Rectangle(0, 0, Width - 1, Height - 1);
            // The arcs go clockwise from the top-left corner, and AddArc joins each one to the
            // last with a straight edge. CloseFigure then adds the left side.
            path.AddArc(rc.Left, rc.Top, r, r, 180, 90);
            path.AddArc(rc.Right - r, rc.Top, r, r, 270, 90);
            path.AddArc(rc.Right - r, rc.Bottom - r, r, r, 0, 90);
            path.AddArc(rc.Left, rc.Bottom - r, r, r, 90, 90);
            path.CloseFigure();

            // Fill priority is disabled, then pressed, then hovered, then at rest. Pressed darkens
            // BackColor and hover lightens it by 0.18.
            Color fill = !Enabled ? Mix(BackColor, Behind, 0.55f)
                       : down ? ControlPaint.Dark(BackColor)
                       : hot ? ControlPaint.Light(BackColor, 0.18f)
                       : BackColor;
            // An angle of 90 runs the gradient from top to bottom: a slightly lighter top edge
            // fading into the chosen fill.
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                       rc, ControlPaint.Light(fill, 0.12f), fill, 90f))
                e.Graphics.FillPath(brush, path);

            // A custom Border uses a thicker pen on hover (2 against 1.5) and is faded like the
            // fill when disabled. Without one, the amber rim is almost transparent at rest (alpha
            // 45) and much stronger on hover (alpha 190).
            if (!Border.IsEmpty)
            using (var pen = new Pen(Enabled ? Border : Mix(Border, Behind, 0.55f), hot ? 2f : 1.5f))
                e.Graphics.DrawPath(pen, path);
            else
            using (var edge = new Pen(Color.FromArgb(hot ? 190 : 45, 0xFF, 0xB7, 0x67), 1f))
                e.Graphics.DrawPath(edge, path); // amber rim light, as on the site

            // Focus is shown as a solid 2-pixel outline in ForeColor over the shape, not the
            // dotted system rectangle that the Quiet style draws.
            if (Focused)
            using (var dash = new Pen(ForeColor, 2f))
                e.Graphics.DrawPath(dash, path);
        }

        // Disabled text is blended 35% toward the faded fill rather than the background, so it
        // stays close to the fill it sits on.
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
            Enabled ? ForeColor : Mix(ForeColor, faded, 0.35f),
            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

// The amber halo wordmark.
internal sealed class BrandMark : Control
{
    /// <summary>
    /// Angle for the sine pulse. It only grows, by 0.055 per tick that passes the visibility check.
    /// </summary>
    private float phase;
    /// <summary>
    /// This can be null when the resource is missing or unreadable; OnPaint then draws only the
    /// glow.
    /// </summary>
    private readonly Image logo = Art272.Load("tortator_logo.png");
    /// <summary>
    /// This is a Windows Forms timer, so Tick runs on the UI thread and can call Invalidate
    /// directly. 50 ms gives about 20 repaints a second.
    /// </summary>
    private readonly Timer pulse = new Timer { Interval = 50 };

    public BrandMark()
    {
        DoubleBuffered = true;
        pulse.Tick += (s, e) =>
        {
            // No animation while the window is not visible or minimized: every repaint of
            // the halo is a full glow composite, and a hidden form has no business doing it.
            var form = FindForm();
            // FindForm returns null until the control sits on a form, so the phase does not
            // advance before then. At 0.055 per tick a full cycle is 2π/0.055 ≈ 114 ticks, about
            // 5.7 seconds.
            if (Visible && form != null && form.WindowState != FormWindowState.Minimized)
            { phase += 0.055f; Invalidate(); }
        };
        pulse.Start();
        AccessibleName = "TortaTor";
    }
    /// <summary>
    /// The control owns both the timer and the logo bitmap, so both are released here along with
    /// the control.
    /// </summary>
    protected override void Dispose(bool disposing)
    { if (disposing) { pulse.Dispose(); if (logo != null) logo.Dispose(); } base.Dispose(disposing); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

        // Alpha swings between 8 and 22 out of 255 as the sine goes from -1 to 1, a faint
        // breathing wash. The ellipse is fixed in pixels and does not follow the control's size.
        using (var glow = new SolidBrush(Color.FromArgb((int)(15 + 7 * Math.Sin(phase)), 0xFF, 0xA3, 0x3B)))
            g.FillEllipse(glow, 8, 8, 99, 86);

        if (logo != null)
        {
            // This is a uniform fit: the smaller ratio wins, so the logo is neither cropped nor
            // stretched. Example: a 120x100 control and a 240x160 logo give k=min(0.5,0.625)=0.5,
            // drawing 120x80 at (0,10).
            float k = Math.Min((float)Width / logo.Width, (float)Height / logo.Height);
            int w = (int)(logo.Width * k), h = (int)(logo.Height * k);
            g.DrawImage(logo, (Width - w) / 2, (Height - h) / 2, w, h);
        }
    }
}

// The setup fork. Three ways in on the first screen:
//   1 fresh download                 -> a folder for the full download
//   2 you already have v270          -> download only the part that changed, in place
//   3 you have the ordinary MS / Steam -> reuse the unchanged part, download the rest
internal sealed class ModeForm272 : Form
{
    // The launcher's cream/brown colours.
    private static readonly Color Back = Color.FromArgb(0xFA, 0xF4, 0xE9);
    private static readonly Color Fore = Color.FromArgb(0x43, 0x2F, 0x26);
    private static readonly Color Muted = Color.FromArgb(0x7C, 0x63, 0x4F);
    private static readonly Color Field = Color.FromArgb(0xFF, 0xFB, 0xF5);

    /// <summary>
    /// The caller reads these results after DialogResult.OK. Mode is "inplace", "seed" or "full";
    /// Dir is the target folder with trailing backslashes trimmed; Seed is the reused folder in
    /// seed mode and null otherwise. They are written only when OK passes validation.
    /// </summary>
    public string Mode, Dir, Seed;
    private readonly Feed feed;
    private readonly RadioButton rFull = new RadioButton(), rIn = new RadioButton(), rSeed = new RadioButton();
    private readonly TextBox tIn = new TextBox(), tSeed = new TextBox(), tDir = new TextBox();
    private readonly Label gIn = new Label(), gSeed = new Label(), gFull = new Label();

    /// <summary>
    /// mode, dir and seed are the caller's previous choice, used to prefill the form. v270s and
    /// gmss are candidate folders whose first entries fill the boxes when no previous value
    /// applies.
    /// </summary>
    public ModeForm272(Feed feed, string mode, string dir, string seed,
                       System.Collections.Generic.List<string> v270s, System.Collections.Generic.List<string> gmss)
    {
        this.feed = feed;
        Text = "TortaTor - " + T2.M("ติดตั้งเกม", "Install the game");
        ClientSize = new Size(680, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Tahoma", 9.5f);
        BackColor = Back; ForeColor = Fore;
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { /* no embedded icon: keep the host's default */ }

        // y is a running top coordinate: each row adds its own height, so the controls stack down
        // the form.
        int y = 16;
        Controls.Add(new Label { Text = T2.M("คุณมีเกมอยู่ในเครื่องแล้วหรือยัง?", "Do you already have the game on this PC?"),
            Font = new Font("Tahoma", 14f, FontStyle.Bold), AutoSize = true, Location = new Point(18, y) });
        y += 34;
        Controls.Add(new Label { Text = T2.M("มีเกมอยู่แล้วไม่ต้องโหลดใหม่หมด: มี TortaTor v270 เลือกข้อ 2 · มี GMS / Steam หรือ v272 ของเซิร์ฟอื่น เลือกข้อ 3",
                                             "Have a game already? No need to download it all: TortaTor v270 = pick 2 · GMS / Steam or another server's v272 = pick 3"),
            ForeColor = Color.FromArgb(0xA6, 0x4D, 0x22), Font = new Font("Tahoma", 9f, FontStyle.Bold),
            AutoSize = false, Bounds = new Rectangle(20, y, 646, 36) });
        y += 44;

        // Each helper below sets up one control, adds it to Controls and returns it, so a row
        // takes a single call.
        Func<RadioButton, string, int, RadioButton> radio = (r, t, top) =>
        {
            r.Text = t; r.AutoSize = true; r.Location = new Point(18, top);
            r.Font = new Font("Tahoma", 10.5f, FontStyle.Bold); r.ForeColor = Fore; Controls.Add(r);
            return r;
        };
        Func<TextBox, int, TextBox> box = (b, top) =>
        {
            b.SetBounds(40, top, 486, 26); b.BackColor = Field; b.ForeColor = Fore; b.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(b); return b;
        };
        // Flat, not 3D: every button this launcher draws is flat.
        Func<Button, Color, Color, Button> style = (b, bg, fg) =>
        {
            // The cast needs a RoundButton, which Art272.NewButton returns; any other Button would
            // throw InvalidCastException. Setting Under to Back makes the rounded corners blend
            // into the dialog's cream.
            b.BackColor = bg; b.ForeColor = fg; ((RoundButton)b).Under = Back; Controls.Add(b); return b;
        };
        Func<TextBox, string, int, Button> browse = (b, d, top) =>
        {
            Button btn = style(Art272.NewButton(), Color.FromArgb(241, 226, 205), Fore);
            btn.Text = T2.M("เลือก", "Browse"); btn.Bounds = new Rectangle(534, top - 2, 126, 30);
            btn.Click += (s, e) =>
            {
                // The dialog opens at the box's folder when that exists, and at C:\ otherwise. On
                // OK the box is refilled and the hints are recalculated.
                using (var fb = new FolderBrowserDialog { Description = d,
                           SelectedPath = System.IO.Directory.Exists(b.Text) ? b.Text : "C:\\" })
                    if (fb.ShowDialog(this) == DialogResult.OK) { b.Text = fb.SelectedPath; UpdateHints(); }
            };
            return btn;
        };
        // Hint labels are fixed-size and start empty; UpdateHints writes their text.
        Func<Label, int, Label> hint = (l, top) => { l.SetBounds(40, top, 620, 20); l.ForeColor = Muted; Controls.Add(l); return l; };
        Func<string, int, Label> label = (t, top) =>
        {
            Label l = new Label { Text = t, AutoSize = true, Location = new Point(40, top), ForeColor = Muted, Font = new Font("Tahoma", 8.5f) };
            Controls.Add(l); return l;
        };

        radio(rFull, T2.M("1  ยังไม่มีเกม TortaTor - โหลดเกมเต็ม", "1  No TortaTor game yet - full download"), y); y += 28;
        hint(gFull, y); y += 22;
        label(T2.M("ติดตั้งที่ (ใช้กับข้อ 1 และ 3)", "Install to (for 1 and 3)"), y); y += 18;
        box(tDir, y); browse(tDir, T2.M("โฟลเดอร์ใหม่สำหรับเกม", "A NEW folder for the game"), y); y += 46;

        radio(rIn, T2.M("2  มีเกม TortaTor แล้ว - โหลดเฉพาะส่วนที่ขาด ลงโฟลเดอร์เกมเดิม", "2  I have TortaTor - download only the missing part into my game folder"), y); y += 28;
        label(T2.M("โฟลเดอร์เกม TortaTor ของคุณ (ที่มี TortaTor.exe)", "Your TortaTor game folder (with TortaTor.exe)"), y); y += 18;
        box(tIn, y); browse(tIn, T2.M("โฟลเดอร์เกม TortaTor ของคุณ", "Your TortaTor game folder"), y); y += 30;
        hint(gIn, y); y += 34;

        radio(rSeed, T2.M("3  มีเกม GMS / Steam หรือ v272 ของเซิร์ฟอื่น - ใช้ไฟล์จากเกมนั้น แล้วโหลดส่วนที่เหลือ",
                          "3  I have GMS / Steam or another server's v272 - reuse its files, download the rest"), y); y += 28;
        label(T2.M("โฟลเดอร์ MapleStory GMS / Steam หรือ v272 ของเซิร์ฟอื่น (ต้องมี MapleStory.exe + Data) อ่านอย่างเดียว ไม่แก้เกมเดิม",
                   "GMS / Steam or another server's v272 folder (needs MapleStory.exe + Data), read only, never changed"), y); y += 18;
        box(tSeed, y); browse(tSeed, T2.M("โฟลเดอร์ MapleStory GMS / Steam หรือ v272 ของเซิร์ฟอื่น (อ่านอย่างเดียว)",
                                          "GMS / Steam or another server's v272 MapleStory folder (read only)"), y); y += 30;
        hint(gSeed, y); y += 20;
        label(T2.M("คัดลอกเฉพาะไฟล์ที่ตรงกับ TortaTor ทุกไบต์ (เช็ค SHA-256) ไฟล์ที่เซิร์ฟอื่นแก้หรือเพิ่มเองจะไม่ถูกใช้ และโหลดของ TortaTor แทน",
                   "Only files that match TortaTor byte for byte (SHA-256) are copied; changed / extra files come from TortaTor"), y);
        var how = new LinkLabel
        {
            Text = T2.M("วิธีโหลดเวอร์ชันนี้ผ่าน Steam", "Steam how-to"),
            AutoSize = true, Location = new Point(40, y + 20),
            LinkColor = Color.FromArgb(0xA6, 0x4D, 0x22), ActiveLinkColor = Color.FromArgb(0xA6, 0x4D, 0x22),
        };
        how.Click += (s, e) => MessageBox.Show(this, SteamHowTo(), "Steam", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Controls.Add(how);
        y += 52;

        Button ok = style(Art272.NewButton(), Color.FromArgb(215, 112, 48), Color.White);
        ok.Text = T2.M("ตกลง", "OK");
        ok.Font = new Font("Tahoma", 10.5f, FontStyle.Bold); ok.Bounds = new Rectangle(400, y, 126, 36);
        Button cancel = style(Art272.NewButton(), Color.FromArgb(241, 226, 205), Fore);
        cancel.Text = T2.M("ยกเลิก", "Cancel");
        cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel; AcceptButton = ok;
        cancel.Bounds = new Rectangle(534, y, 126, 36);
        // The form is resized to fit the stacked rows. Tracing y from 16 puts the buttons at 466,
        // so the client area becomes 518 high instead of the 520 set earlier.
        ClientSize = new Size(680, y + 52);

        string exeDir = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
        string sug;
        // The in-place box reuses dir only when the previous mode was in place; otherwise it takes
        // the first detected folder, or stays empty.
        tIn.Text = mode == "inplace" && dir != null ? dir : (v270s.FirstOrDefault() ?? "");
        tSeed.Text = seed ?? gmss.FirstOrDefault() ?? "";
        // A launcher sitting inside a game folder must not be offered as a NEW folder there.
        tDir.Text = mode != "inplace" && dir != null ? dir
                  : (Folder272.Check(exeDir, out sug) != null ? "C:\\TortaTor_V272" : exeDir);
        // This is captured once for the radio state, the preselection and the tIn focus handler,
        // while UpdateHints asks InPlace.Available again on each call.
        bool canPatch = InPlace.Available(feed);
        // No v270 patch available: option 2 is not selectable.
        rIn.Enabled = canPatch;
        // Preselection order: an earlier choice wins (in place only when a patch exists). Next
        // comes in place when both a patch and a detected folder exist, then seed when a seed
        // folder was found, and last the full download.
        if (mode == "inplace" && canPatch) rIn.Checked = true;
        else if (mode == "seed") rSeed.Checked = true;
        else if (mode == "full") rFull.Checked = true;
        else if (canPatch && v270s.Count > 0) rIn.Checked = true;
        else if (gmss.Count > 0) rSeed.Checked = true;
        else rFull.Checked = true;

        tIn.TextChanged += (s, e) => UpdateHints();
        tSeed.TextChanged += (s, e) => UpdateHints();
        // Entering a box selects its option, but only when that option can be chosen. The
        // install-folder box has no such hook.
        tIn.Enter += (s, e) => { if (canPatch) rIn.Checked = true; };
        tSeed.Enter += (s, e) => { rSeed.Checked = true; };
        // This first call fills the hints before the form is shown; later calls come from the
        // text-change handlers.
        UpdateHints();

        ok.Click += (s, e) =>
        {
            if (rIn.Checked)
            {
                if (!Detect272.IsV270(tIn.Text)) { MessageBox.Show(this, T2.M("โฟลเดอร์นี้ไม่ใช่เกม TortaTor (ไม่พบ TortaTor.exe + MapleStory.exe)", "This is not a TortaTor game folder (no TortaTor.exe + MapleStory.exe)"), Text); return; }
                // Trimming turns a path such as D:\Game\ into D:\Game, so callers get one form
                // with no trailing backslash.
                Mode = "inplace"; Dir = tIn.Text.TrimEnd('\\'); Seed = null;
            }
            else
            {
                // The seed folder is checked only for option 3. Options 1 and 3 then both validate
                // the install folder.
                if (rSeed.Checked && !Detect272.IsGms(tSeed.Text)) { MessageBox.Show(this, T2.M("ไม่พบเกม MapleStory GMS / Steam หรือ v272 ในโฟลเดอร์นี้ (ต้องมี MapleStory.exe + โฟลเดอร์ Data)", "No GMS / Steam or v272 MapleStory in this folder (needs MapleStory.exe + a Data folder)"), Text); return; }
                string err = Folder272.Check(tDir.Text, out sug);
                // When the folder is refused but the suggested folder passes the check, a
                // TortaTor_V272 subfolder of the chosen path is used instead of showing an error.
                if (err != null && sug != null && Folder272.Check(sug, out sug) == null) { tDir.Text = System.IO.Path.Combine(tDir.Text, "TortaTor_V272"); err = null; }
                // A refusal that is still left shows the message and keeps the dialog open, with
                // Mode, Dir and Seed unchanged.
                if (err != null) { MessageBox.Show(this, err, Text); return; }
                Mode = rSeed.Checked ? "seed" : "full"; Dir = tDir.Text.TrimEnd('\\');
                Seed = rSeed.Checked ? tSeed.Text.TrimEnd('\\') : null;
            }
            DialogResult = DialogResult.OK; Close();
        };
    }

    private void UpdateHints()
    {
        // The in-place hint shows the download size and peak free space, and adds a note while the
        // folder is not recognised. Without a patch it says so instead.
        gIn.Text = InPlace.Available(feed)
              ? T2.M("โหลด ~" + T2.Gb(feed.P270Download) + " · ต้องว่าง ~" + T2.Gb(feed.P270Peak), "download ~" + T2.Gb(feed.P270Download) + " · free ~" + T2.Gb(feed.P270Peak))
                + (Detect272.IsV270(tIn.Text) ? "" : T2.M("  (ยังไม่พบเกม TortaTor ในโฟลเดอร์นี้)", "  (no TortaTor game here yet)"))
              : T2.M("ยังไม่มีแพตช์จาก v270", "no v270 patch yet");
        // reuse stays 0 unless the seed box holds a recognised game, and the download figure is
        // what remains of the total. Example: a 30 GB total with 25 GB matching shows about 25 GB
        // copied and 5 GB downloaded.
        long reuse = Detect272.IsGms(tSeed.Text) ? Detect272.SeedMatchBytes(feed, tSeed.Text) : 0;
        gSeed.Text = reuse > 0
               ? T2.M("คัดลอกจากเกมนั้น ~" + T2.Gb(reuse) + " · โหลด ~" + T2.Gb(feed.TotalBytes - reuse), "copy ~" + T2.Gb(reuse) + " from that game · download ~" + T2.Gb(feed.TotalBytes - reuse))
               : T2.M("ยังไม่พบเกม GMS / Steam / v272 ในช่องนี้", "no GMS / Steam / v272 game in this box yet");
        // The free space asked for is the total plus 10%, so a 20 GB total asks for about 22 GB.
        gFull.Text = T2.M("โหลด " + T2.Gb(feed.TotalBytes) + " · ต้องว่าง ~" + T2.Gb((long)(feed.TotalBytes * 1.1)),
                          "download " + T2.Gb(feed.TotalBytes) + " · free ~" + T2.Gb((long)(feed.TotalBytes * 1.1)));
    }

    // The exact console lines, so a Thai player never has to translate a subscription command.
    // Copied to the clipboard as well: paste it into Steam and it just runs.
    private string SteamHowTo()
    {
        // When the feed has no manifest, the command keeps a visible placeholder for the user to
        // replace before running it.
        string m = string.IsNullOrEmpty(feed.SteamManifest) ? "<manifest id>" : feed.SteamManifest;
        string cmd = "download_depot 216150 216151 " + m;
        try { Clipboard.SetText(cmd); } catch { /* clipboard can be locked by another app: the text is still shown */ }
        return
            "ไทย:\r\n"
          + "1. เปิด Steam (ล็อกอินเองในเครื่องคุณ) แล้วกด Win+R พิมพ์ steam://open/console\r\n"
          + "2. พิมพ์คำสั่งนี้ (คัดลอกไว้ให้แล้ว):\r\n   " + cmd + "\r\n"
          + "3. รอจน Steam บอกว่าเสร็จ ไฟล์อยู่ที่ steamapps\\content\\app_216150\\depot_216151\r\n"
          + "4. กลับมาเลือกโฟลเดอร์นั้นในข้อ 3\r\n\r\n"
          + "English:\r\n"
          + "1. Open Steam (sign in yourself) and press Win+R: steam://open/console\r\n"
          + "2. Type this command (already copied):\r\n   " + cmd + "\r\n"
          + "3. Wait until Steam says it is done; files are in steamapps\\content\\app_216150\\depot_216151\r\n"
          + "4. Pick that folder in option 3\r\n\r\n"
          + "(launcher ไม่ขอรหัส Steam / the launcher never asks for your Steam login)";
    }
}
