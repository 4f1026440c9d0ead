/*
 * The launcher's self-painted controls: the gold play/folder buttons, the gold progress bar and the
 * patch-notes list. Each paints in MainForm's palette and scales its strokes and padding by the
 * factor MainForm hands it through SetDpiScale; text uses the control's Font, which MainForm sizes.
 */
using System.Drawing.Drawing2D;

namespace BylinaLauncher;

/// <summary>
/// What the three controls share: they paint themselves double-buffered and scale strokes and
/// padding by the factor MainForm's layout hands them.
/// </summary>
public abstract class ThemedControl : Control
{
    protected float DpiScaleFactor { get; private set; } = 1f;

    protected ThemedControl(Color backColor)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        BackColor = backColor;
    }

    public void SetDpiScale(float scale)
    {
        DpiScaleFactor = scale;
        Invalidate();
    }

    /// <summary>Scales a 96-DPI pixel length.</summary>
    protected int S(int px) => (int)Math.Round(px * DpiScaleFactor);

    /// <summary>Paints nothing at degenerate sizes, so a collapsed window never draws inverted shapes.</summary>
    protected sealed override void OnPaint(PaintEventArgs e)
    {
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        if (rect.Width > 1 && rect.Height > 1)
            PaintThemed(e.Graphics, rect);
    }

    /// <summary>Paints the control inside rect, its outer edge one pixel in from the right and bottom.</summary>
    protected abstract void PaintThemed(Graphics g, Rectangle rect);

    protected void DrawEdge(Graphics g, Rectangle rect, Color edge)
    {
        using var pen = new Pen(edge, Math.Max(1f, DpiScaleFactor));
        g.DrawRectangle(pen, rect);
    }
}

/// <summary>
/// Flat button: the primary one is filled gold with dark text, the secondary one is dark with a gold
/// edge, and a disabled one of either kind is drawn muted.
/// </summary>
public sealed class ThemedButton : ThemedControl
{
    private readonly bool _primary;

    public ThemedButton(bool primary)
        : base(MainForm.BgDark)
    {
        _primary = primary;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void PaintThemed(Graphics g, Rectangle rect)
    {
        Color top, bottom, edge, text;
        if (!Enabled)
        {
            (top, bottom, edge, text) = (Color.FromArgb(62, 50, 38), Color.FromArgb(46, 36, 27), Color.FromArgb(96, 82, 60), MainForm.BoneMuted);
        }
        else if (_primary)
        {
            (top, bottom, edge, text) = (MainForm.GoldBright, MainForm.GoldDeep, Color.FromArgb(255, 236, 170), MainForm.BgDark);
        }
        else
        {
            (top, bottom, edge, text) = (Color.FromArgb(44, 31, 20), Color.FromArgb(28, 19, 12), MainForm.GoldOuter, MainForm.Cream);
        }
        using (var fill = new LinearGradientBrush(rect, top, bottom, LinearGradientMode.Vertical))
            g.FillRectangle(fill, rect);
        DrawEdge(g, rect, edge);
        TextRenderer.DrawText(g, Text, Font, rect, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// Dark track with a gold edge, filled from the left in proportion to Value (0..1), with the
/// percentage in the middle.
/// </summary>
public sealed class GoldProgressBar : ThemedControl
{
    private double _value;

    public GoldProgressBar()
        : base(MainForm.BgDark)
    {
    }

    public double Value
    {
        get => _value;
        set
        {
            _value = Math.Clamp(value, 0, 1);
            Invalidate();
        }
    }

    protected override void PaintThemed(Graphics g, Rectangle rect)
    {
        using (var track = new SolidBrush(Color.FromArgb(30, 21, 14)))
            g.FillRectangle(track, rect);
        var inset = Math.Max(1, S(3));
        var inner = Rectangle.Inflate(rect, -inset, -inset);
        var fillW = (int)Math.Round(inner.Width * _value);
        if (fillW > 0 && inner.Height > 0)
        {
            var fillRect = new Rectangle(inner.X, inner.Y, fillW, inner.Height);
            using var fill = new LinearGradientBrush(fillRect, MainForm.GoldDeep, MainForm.GoldBright, LinearGradientMode.Horizontal);
            g.FillRectangle(fill, fillRect);
        }
        DrawEdge(g, rect, MainForm.GoldOuter);
        var label = (int)Math.Round(_value * 100) + " %";
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
        var shadow = rect;
        shadow.Offset(1, 1);
        TextRenderer.DrawText(g, label, Font, shadow, MainForm.BgDark, flags);
        TextRenderer.DrawText(g, label, Font, rect, MainForm.Cream, flags);
    }
}

/// <summary>
/// The patch notes as a bulleted list, each note wrapped to the panel's width; a note whose first
/// line does not fit above the bottom edge is left out, with those after it.
/// </summary>
public sealed class ThemedChangelogPanel : ThemedControl
{
    private List<string> _notes = [];

    public ThemedChangelogPanel()
        : base(Color.FromArgb(26, 18, 12))
    {
    }

    public void SetNotes(IEnumerable<string> notes)
    {
        _notes = notes.ToList();
        Invalidate();
    }

    protected override void PaintThemed(Graphics g, Rectangle rect)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var fill = new SolidBrush(BackColor))
            g.FillRectangle(fill, rect);
        DrawEdge(g, rect, MainForm.GoldOuter);

        var pad = S(10);
        var bullet = Math.Max(2, S(5));
        var textLeft = pad + bullet + S(8);
        var textW = Width - textLeft - pad;
        if (textW <= 0)
            return;
        var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
        var lineH = TextRenderer.MeasureText(g, "Ag", Font, new Size(textW, int.MaxValue), flags).Height;
        using var bulletBrush = new SolidBrush(MainForm.Gold);
        var y = pad;
        foreach (var note in _notes)
        {
            if (y + lineH > Height - pad)
                break;
            var h = TextRenderer.MeasureText(g, note, Font, new Size(textW, int.MaxValue), flags).Height;
            g.FillEllipse(bulletBrush, pad, y + (lineH - bullet) / 2, bullet, bullet);
            TextRenderer.DrawText(g, note, Font, new Rectangle(textLeft, y, textW, Math.Min(h, Height - pad - y)),
                MainForm.Cream, flags);
            y += h + S(4);
        }
    }
}
