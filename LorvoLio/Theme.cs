/*
 * Holds the app's dark palette and the helpers that apply it to forms, labels, text boxes, combo
 * boxes, buttons and grids. Most helpers restyle a control the caller already created. MakeButton
 * creates a button but leaves its location and width to the caller. StyleGrid also sets behaviour,
 * not just colours.
 */
namespace LorvoLio;

/// <summary>App palette — charcoal + copper + steel.</summary>
internal static class Theme
{
    // Charcoal.
    public static readonly Color Bg = Color.FromArgb(0x0D, 0x0D, 0x0D);
    /// <summary>
    /// BgElevated backs text fields, combo boxes and grid cells. BgCard backs grid headers and
    /// secondary buttons.
    /// </summary>
    public static readonly Color BgElevated = Color.FromArgb(0x1A, 0x1A, 0x1A);
    public static readonly Color BgCard = Color.FromArgb(0x16, 0x16, 0x16);

    // Copper.
    public static readonly Color Copper = Color.FromArgb(0xB8, 0x73, 0x33);
    /// <summary>
    /// Serves as the primary button's border and hover colour, and as the text colour of stale rows
    /// in the source status grid.
    /// </summary>
    public static readonly Color CopperBright = Color.FromArgb(0xD0, 0x89, 0x4A);
    public static readonly Color CopperLink = Color.FromArgb(0xD4, 0xA0, 0x6A);
    public static readonly Color CopperPale = Color.FromArgb(0xE0, 0xB5, 0x88);
    public static readonly Color Bronze = Color.FromArgb(0x8C, 0x5A, 0x2B);

    // Steel ladder — primary text / labels / section captions.
    public static readonly Color Steel1 = Color.FromArgb(0xE8, 0xE8, 0xE4);
    public static readonly Color Steel2 = Color.FromArgb(0xC8, 0xC8, 0xC4);
    public static readonly Color Steel3 = Color.FromArgb(0x9A, 0x9A, 0x94);
    public static readonly Color Steel4 = Color.FromArgb(0x6E, 0x6E, 0x68);

    // Semantic.
    public static readonly Color Danger = Color.FromArgb(0xC4, 0x74, 0x4A);
    /// <summary>
    /// Used as the grid line colour in StyleGrid.
    /// </summary>
    public static readonly Color Line = Color.FromArgb(0x36, 0x32, 0x2C);

    /// <summary>
    /// Each read builds a new Font, so no instance is kept or shared by this class.
    /// </summary>
    public static Font UiFont => new("Segoe UI", 9F);
    public static Font TitleFont => new("Segoe UI Semibold", 16F, FontStyle.Bold);
    public static Font SubFont => new("Segoe UI", 9F);

    public static void StyleForm(Form f)
    {
        f.BackColor = Bg;
        f.ForeColor = Steel2;
        f.Font = UiFont;
    }

    /// <summary>
    /// pale: true with muted: true gives CopperPale, muted alone gives Steel3, and no flags gives
    /// Steel2.
    /// </summary>
    public static void StyleLabel(Label l, bool pale = false, bool title = false, bool muted = false, bool bold = false)
    {
        // A transparent background lets the parent's colour show through.
        l.BackColor = Color.Transparent;
        // Title (or bold) wins over pale, and pale over muted.
        l.ForeColor = title || bold ? Steel1 : (pale ? CopperPale : (muted ? Steel3 : Steel2));
        // With AutoSize off, the caller's Size decides where text wraps, as with the two-line
        // intro label in the source dialog.
        l.AutoSize = false;
    }

    public static void StyleField(TextBox t)
    {
        t.BackColor = BgElevated;
        t.ForeColor = Steel1;
        t.BorderStyle = BorderStyle.FixedSingle;
    }

    public static void StyleCombo(ComboBox c)
    {
        c.BackColor = BgElevated;
        c.ForeColor = Steel1;
        c.FlatStyle = FlatStyle.Flat;
    }

    /// <summary>
    /// primary and accent produce the same look. The caller sets Location and usually Size.
    /// </summary>
    public static Button MakeButton(string text, bool primary = false, bool accent = false)
    {
        var b = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Height = 28,
            AutoSize = false,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
        };
        // With UseVisualStyleBackColor off and a flat style, the BackColor and FlatAppearance
        // colours below actually show.
        b.FlatAppearance.BorderSize = 1;
        if (primary || accent)
        {
            b.BackColor = Copper;
            b.ForeColor = Bg;
            b.FlatAppearance.BorderColor = CopperBright;
            b.FlatAppearance.MouseOverBackColor = CopperBright;
            b.FlatAppearance.MouseDownBackColor = Bronze;
            b.Font = new Font("Segoe UI Semibold", 9F);
        }
        else
        {
            b.BackColor = BgCard;
            b.ForeColor = CopperPale;
            b.FlatAppearance.BorderColor = Copper;
            // This hover shade is a literal, not one of the palette fields.
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(0x2A, 0x22, 0x18);
            b.FlatAppearance.MouseDownBackColor = Bronze;
        }

        return b;
    }

    /// <summary>
    /// Also sets read-only, single full-row selection and no add, delete or row resizing. These
    /// override whatever the caller set before the call.
    /// </summary>
    public static void StyleGrid(DataGridView g)
    {
        g.BackgroundColor = Bg;
        g.BorderStyle = BorderStyle.None;
        // Header visual styles must be off, or Windows themes override the header colours set
        // next.
        g.EnableHeadersVisualStyles = false;
        // Selection colours equal the normal colours, so headers never look highlighted.
        g.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = BgCard,
            ForeColor = CopperPale,
            SelectionBackColor = BgCard,
            SelectionForeColor = CopperPale,
            Font = new Font("Segoe UI Semibold", 9F),
            Alignment = DataGridViewContentAlignment.MiddleLeft,
            Padding = new Padding(6, 4, 6, 4),
        };
        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        g.ColumnHeadersHeight = 32;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = BgElevated,
            ForeColor = Steel1,
            SelectionBackColor = Bronze,
            SelectionForeColor = Steel1,
            Font = UiFont,
            Padding = new Padding(6, 2, 6, 2),
        };
        // Only colours are set here. Font and padding for odd rows come from DefaultCellStyle.
        g.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(0x14, 0x14, 0x14),
            ForeColor = Steel1,
            SelectionBackColor = Bronze,
            SelectionForeColor = Steel1,
        };
        g.GridColor = Line;
        g.RowHeadersVisible = false;
        g.AllowUserToAddRows = false;
        g.AllowUserToDeleteRows = false;
        g.AllowUserToResizeRows = false;
        g.ReadOnly = true;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.MultiSelect = false;
        g.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        // With row auto-sizing off, every row stays 26 pixels tall.
        g.RowTemplate.Height = 26;
        g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        // This edits the header style object assigned above, so it must come after that
        // assignment.
        g.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
    }
}
