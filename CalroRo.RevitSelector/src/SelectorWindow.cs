/*
 * Windows Forms window that collects the design conditions for a duct coil, sends them to a
 * selection API, lists the products it returns and hands the chosen one to a Revit external event
 * for placement. Input controls feed Inputs, which builds the request; Calculate sends it, and
 * ShowSelection and ShowProduct turn the JSON results into the list and the detail text.
 * ReadElement, ReadInputs and Restore fill the controls from a duct, a snapshot stored on a unit
 * or a saved selection, with the reading flag set so that InvalidateSelection does not wipe
 * results during the load. After the load, any manual edit clears the results. Async actions go
 * through Run, which runs one at a time and shares a single cancellation source with the Cancel
 * button. Apply and the read button hand work to Revit through Raise, which stores an action name
 * on the shared SelectorHandler and raises the ExternalEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Color = System.Drawing.Color;
using WinForms = System.Windows.Forms;

namespace CalroRo.RevitSelector;

public sealed class SelectorWindow : WinForms.Form
{
    private readonly SelectorHandler handler;
    private readonly ExternalEvent externalEvent;
    private readonly ApiClient api;
    private readonly WinForms.TableLayoutPanel inputPanel;
    /// <summary>
    /// The constructor fixes the item order of these combos, and the code reads them only by index.
    /// Mode 0/1/2 means cooler, heater and changeover. Shape 0/1 means rectangular and round, side
    /// 0/1 means right and left, and primary 0/1 means cooling and heating. Policy 0/1 means
    /// require_both and primary_only, and language 0/1 means nl_NL and en_US.
    /// </summary>
    private readonly WinForms.ComboBox mode = new();
    private readonly WinForms.ComboBox shape = new();
    private readonly WinForms.ComboBox side = new();
    private readonly WinForms.ComboBox medium = new();
    private readonly WinForms.ComboBox primary = new();
    private readonly WinForms.ComboBox policy = new();
    private readonly WinForms.ComboBox language = new();
    /// <summary>
    /// Arguments are start value, minimum, maximum and decimal places. ReadInputs resets maximum
    /// and the reference-air fields to these same start values (10, 20, 0, 0) before it applies a
    /// snapshot.
    /// </summary>
    private readonly WinForms.NumericUpDown width = Number(500, 1, 3000, 0);
    private readonly WinForms.NumericUpDown height = Number(300, 1, 3000, 0);
    private readonly WinForms.NumericUpDown diameter = Number(315, 1, 3000, 0);
    private readonly WinForms.NumericUpDown flow = Number(1000, .01M, 200000, 2);
    private readonly WinForms.NumericUpDown referenceTemp = Number(20, -50, 60, 2);
    private readonly WinForms.NumericUpDown referenceRh = Number(0, 0, 100, 2);
    private readonly WinForms.NumericUpDown altitude = Number(0, 0, 5000, 0);
    private readonly WinForms.NumericUpDown maximum = Number(10, 1, 50, 0);
    private readonly FoulingSelector foulingIn = new(true);
    private readonly FoulingSelector foulingOut = new(false);
    /// <summary>
    /// Comma-separated row numbers typed by the user. Leaving it blank makes Inputs send a null
    /// rows value.
    /// </summary>
    private readonly WinForms.TextBox rows = new() { Dock = WinForms.DockStyle.Fill };
    /// <summary>
    /// Both duty editors always exist. ConfigureDuties decides which panels are placed in the duty
    /// tabs and, in changeover, which of the two may be edited.
    /// </summary>
    private readonly DutyControls cooling = new(false);
    private readonly DutyControls heating = new(true);
    private readonly WinForms.TabControl duties = new() { Dock = WinForms.DockStyle.Fill };
    private readonly WinForms.Button reconnect = new() { Text = "Verbinding controleren", AutoSize = true };
    private readonly WinForms.Button calculate = new() { Text = "Berekenen", AutoSize = true };
    private readonly WinForms.Button apply = new() { Text = "Plaatsen / toepassen", AutoSize = true };
    private readonly WinForms.Button read = new() { Text = "Lees Revit-selectie", AutoSize = true };
    private readonly WinForms.Button restore = new() { Text = "Open opgeslagen selectie", AutoSize = true };
    private readonly WinForms.Button pdfOpen = new() { Text = "Datasheet openen", AutoSize = true };
    private readonly WinForms.Button pdfSave = new() { Text = "Datasheet opslaan", AutoSize = true };
    private readonly WinForms.Button cancel = new() { Text = "Annuleren", AutoSize = true };
    private readonly WinForms.ListBox products = new() { Dock = WinForms.DockStyle.Fill };
    private readonly WinForms.TextBox details = new() { Multiline = true, ReadOnly = true, Dock = WinForms.DockStyle.Fill, ScrollBars = WinForms.ScrollBars.Vertical };
    private readonly WinForms.Label status = new() { Dock = WinForms.DockStyle.Fill, AutoEllipsis = true };
    private readonly WinForms.Label connection = new() { AutoSize = true, Text = "Verbinding wordt gemaakt…" };
    /// <summary>
    /// The selection response currently shown. Its inputs, source and selection_id feed the detail
    /// text, the datasheet request and the handler on Apply.
    /// </summary>
    private JsonElement selection;
    /// <summary>
    /// Product stored with the unit being edited, or default when there is none. Its product_code
    /// preselects the matching result, and it is the "existing" side of the review dialog.
    /// </summary>
    private JsonElement oldProduct;
    /// <summary>
    /// api.Identity captured when the current selection came from the server, passed to the handler
    /// on Apply. Showing a stored selection offline leaves it unchanged.
    /// </summary>
    private JsonElement selectionConnection;
    /// <summary>
    /// Cloned result objects in the same order as the products list items, so
    /// products.SelectedIndex indexes straight into this array.
    /// </summary>
    private JsonElement[] results = Array.Empty<JsonElement>();
    /// <summary>
    /// JSON snapshot read from the targeted unit, with inputs, product and an optional selection.
    /// It is null when no unit is targeted or the unit has none; Restore and ReviewChanges depend
    /// on it.
    /// </summary>
    private string? originalSnapshot;
    /// <summary>
    /// Serialized body of a calculation that has not yet succeeded. Calculate compares it with the
    /// new body to decide whether to reuse retryKey.
    /// </summary>
    private string? retryBody;
    /// <summary>
    /// Key sent with a calculation. A retry of an identical body after a failure or cancellation
    /// sends the same Guid. A success, a new element read or any input change clears retryBody, so
    /// the next request gets a fresh key.
    /// </summary>
    private Guid retryKey;
    /// <summary>
    /// Cancellation source of the latest Run. It is replaced on each Run and cancelled by the
    /// Cancel button and on close. Raise hands its token to the handler.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// True while a Run or a raised Revit action is in progress. It blocks a second Run and
    /// suppresses InvalidateSelection.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set while code fills the controls, so their change events do not clear the results being
    /// loaded.
    /// </summary>
    private bool reading;
    /// <summary>
    /// True when results come from the snapshot stored in the model rather than from the server. It
    /// blocks Apply and adds a note to the details.
    /// </summary>
    private bool offline;
    private bool Changeover => mode.SelectedIndex == 2;
    /// <summary>
    /// Outside changeover, the one duty editor in use: heating for mode index 1, cooling otherwise.
    /// </summary>
    private DutyControls Single => mode.SelectedIndex == 1 ? heating : cooling;

    /// <summary>
    /// Builds the layout, then wires events, then calls ConfigureDuties and SetBusy explicitly.
    /// Combo already selected index 0 before any SelectedIndexChanged handler was attached, so
    /// those handlers never ran for the initial state.
    /// </summary>
    public SelectorWindow(SelectorHandler h, ExternalEvent evt, Settings settings)
    {
        handler = h;
        externalEvent = evt;
        // The window creates and owns this client and disposes it in FormClosed.
        api = new ApiClient(settings);
        Text = "GP Technics · Kanaalbatterijen";
        Width = 1200;
        Height = 850;
        MinimumSize = new Size(1000, 720);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        string iconPath = Branding.PathFor("gp-technics.ico");
        // The icon file is optional; without it the default form icon stays.
        Icon? ownIcon = File.Exists(iconPath) ? new Icon(iconPath) : null;
        if (ownIcon != null) Icon = ownIcon;
        StartPosition = WinForms.FormStartPosition.CenterScreen;

        Combo(mode, new[] { "Nakoeler", "Naverwarmer", "Changeover" });
        Combo(shape, new[] { "Rechthoekig", "Rond" });
        Combo(side, new[] { "Rechts", "Links" });
        Combo(primary, new[] { "Koeling", "Verwarming" });
        Combo(policy, new[] { "Beide bedrijfspunten moeten voldoen", "Alleen primair · tweede punt mag afwijken" });
        Combo(language, new[] { "Nederlands", "English" });
        // Items are preset keys sent verbatim to the server: water, four concentrations for each
        // glycol and five temper grades, 14 entries in all.
        var mediumValues = new List<string> { "water" };
        foreach (string glycol in new[] { "ethylene", "propylene" })
            foreach (int percent in new[] { 20, 25, 30, 35 }) mediumValues.Add($"{glycol}_glycol_{percent}");
        mediumValues.AddRange(new[] { "temper_-10", "temper_-20", "temper_-30", "temper_-40", "temper_-55" });
        Combo(medium, mediumValues.ToArray());
        // Format shows a readable caption while SelectedItem stays the raw key, which Inputs sends
        // and ReadInputs matches.
        medium.FormattingEnabled = true;
        medium.Format += (_, e) => e.Value = MediumCaption(e.ListItem.ToString());

        // Rows are header, inputs with results, action buttons, secondary buttons and status line.
        // The left column is 440 px wide for inputs, and the right one takes the remaining width.
        var root = new WinForms.TableLayoutPanel { Dock = WinForms.DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new WinForms.Padding(16) };
        root.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 440F));
        root.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100F));
        root.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 64F));
        root.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Percent, 100F));
        root.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 44F));
        root.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 44F));
        root.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 42F));
        Controls.Add(root);

        var top = new WinForms.FlowLayoutPanel { Dock = WinForms.DockStyle.Fill };
        var brand = new WinForms.PictureBox
        {
            Image = Branding.DrawingLogo(),
            SizeMode = WinForms.PictureBoxSizeMode.Zoom,
            Width = 76,
            Height = 48,
            Margin = new WinForms.Padding(0, 0, 14, 0)
        };
        reconnect.Margin = new WinForms.Padding(0, 12, 10, 0);
        connection.Margin = new WinForms.Padding(0, 15, 0, 0);
        top.Controls.AddRange(new WinForms.Control[] { brand, reconnect, connection });
        root.Controls.Add(top, 0, 0);
        root.SetColumnSpan(top, 2);

        // Row 0 holds the shared tabs at a height set by sizeSharedInputs; row 1 gives the duty
        // tabs the remaining height.
        inputPanel = new WinForms.TableLayoutPanel { Dock = WinForms.DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        inputPanel.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 300F));
        inputPanel.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Percent, 100F));
        var inputs = new WinForms.TableLayoutPanel { Dock = WinForms.DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        inputs.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 210F));
        inputs.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100F));
        // Each pair becomes one 34 px row through Row, in the order listed here.
        foreach (var field in new (string Label, WinForms.Control Control)[]
        {
            ("Toepassing", mode), ("Kanaalvorm", shape), ("Breedte (mm)", width), ("Hoogte (mm)", height),
            ("Diameter (mm)", diameter), ("Luchtdebiet (m³/h)", flow), ("Medium", medium), ("Aansluitzijde", side),
            ("Primair bedrijfspunt", primary), ("Selectie-eis", policy), ("Rijen · leeg = automatisch", rows), ("Max. uitvoeringen", maximum)
        }) Row(inputs, field.Label, field.Control);
        var sharedTabs = new WinForms.TabControl { Dock = WinForms.DockStyle.Fill };
        var designPage = new WinForms.TabPage("Gegevens") { BackColor = Color.White };
        designPage.Controls.Add(inputs);
        sharedTabs.TabPages.Add(designPage);
        var settingsPage = new WinForms.TabPage("Aanvullende instellingen") { BackColor = Color.White };
        var accessoryPanel = new WinForms.Panel { Dock = WinForms.DockStyle.Fill, AutoScroll = true };
        // A height of 338 equals the sum of the five row heights 28+66+28+108+108, so the panel
        // scrolls instead of squeezing rows.
        var accessories = new WinForms.TableLayoutPanel { Dock = WinForms.DockStyle.Top, Height = 338, ColumnCount = 1, RowCount = 5 };
        accessories.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100F));
        foreach (int rowHeight in new[] { 28, 66, 28, 108, 108 })
            accessories.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, rowHeight));
        var sectionFont = new Font(Font, FontStyle.Bold);
        accessories.Controls.Add(new WinForms.Label { Text = "Referentielucht", Font = sectionFont, Dock = WinForms.DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        var reference = new WinForms.TableLayoutPanel { Dock = WinForms.DockStyle.Fill, ColumnCount = 3, RowCount = 2, Margin = WinForms.Padding.Empty };
        // Three equal columns hold temperature, humidity and altitude.
        foreach (int _ in new[] { 0, 1, 2 }) reference.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100F / 3F));
        reference.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 28));
        reference.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 38));
        foreach (var (label, control, column) in new[]
        {
            ("Temperatuur (°C)", referenceTemp, 0), ("Vochtigheid (%)", referenceRh, 1), ("Hoogte (m)", altitude, 2)
        })
        {
            reference.Controls.Add(new WinForms.Label { Text = label, Dock = WinForms.DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, column, 0);
            control.Dock = WinForms.DockStyle.Fill;
            reference.Controls.Add(control, column, 1);
        }
        accessories.Controls.Add(reference, 0, 1);
        accessories.Controls.Add(new WinForms.Label { Text = "Vervuiling", Font = sectionFont, Dock = WinForms.DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
        accessories.Controls.Add(foulingIn.CreatePanel("Medium · binnenzijde"), 0, 3);
        accessories.Controls.Add(foulingOut.CreatePanel("Lucht · buitenzijde"), 0, 4);
        accessoryPanel.Controls.Add(accessories);
        settingsPage.Controls.Add(accessoryPanel);
        sharedTabs.TabPages.Add(settingsPage);
        // Caps the shared tabs at 300 px, or 370 px on the settings tab, leaving at least 180 px
        // for the duty tabs but never going below 200. At a panel height of 600 on the settings
        // tab the height is min(370, 420) = 370. At 400 it is min(370, 220) = 220, and at 300 it
        // is 200.
        void sizeSharedInputs() =>
            inputPanel.RowStyles[0].Height = Math.Min(sharedTabs.SelectedIndex == 1 ? 370 : 300,
                Math.Max(200, inputPanel.Height - 180));
        sharedTabs.SelectedIndexChanged += (_, _) => sizeSharedInputs();
        inputPanel.SizeChanged += (_, _) => sizeSharedInputs();
        inputPanel.Controls.Add(sharedTabs, 0, 0);
        inputPanel.Controls.Add(duties, 0, 1);
        root.Controls.Add(inputPanel, 0, 1);

        var right = new WinForms.TableLayoutPanel { Dock = WinForms.DockStyle.Fill, RowCount = 2 };
        right.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Percent, 25F));
        right.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Percent, 75F));
        right.Controls.Add(products);
        right.Controls.Add(details);
        root.Controls.Add(right, 1, 1);

        var center = new WinForms.FlowLayoutPanel { Dock = WinForms.DockStyle.Fill };
        center.Controls.AddRange(new WinForms.Control[] { read, calculate, apply, cancel });
        root.Controls.Add(center, 0, 2);
        root.SetColumnSpan(center, 2);

        var bottom = new WinForms.FlowLayoutPanel { Dock = WinForms.DockStyle.Fill };
        language.Width = 130;
        language.Dock = WinForms.DockStyle.None;
        bottom.Controls.AddRange(new WinForms.Control[] { restore, language, pdfOpen, pdfSave });
        root.Controls.Add(bottom, 0, 3);
        root.SetColumnSpan(bottom, 2);
        root.Controls.Add(status, 0, 4);
        root.SetColumnSpan(status, 2);

        // These three also change layout: mode and primary rebuild the duty tabs, and shape
        // toggles the dimension fields. They also pick up the generic InvalidateSelection below.
        mode.SelectedIndexChanged += (_, _) => { ConfigureDuties(); InvalidateSelection(); };
        shape.SelectedIndexChanged += (_, _) => { SizeControls(); InvalidateSelection(); };
        primary.SelectedIndexChanged += (_, _) => { ConfigureDuties(); InvalidateSelection(); };
        // The duty panels are walked separately because at this point no duty tab exists yet;
        // ConfigureDuties puts the panels into duties only later.
        foreach (WinForms.Control control in Descendants(inputPanel).Concat(Descendants(cooling.Panel)).Concat(Descendants(heating.Panel)))
        {
            if (control is WinForms.NumericUpDown numeric) numeric.ValueChanged += (_, _) => InvalidateSelection();
            else if (control is WinForms.ComboBox combo) combo.SelectedIndexChanged += (_, _) => InvalidateSelection();
            else if (control is WinForms.CheckBox check) check.CheckedChanged += (_, _) => InvalidateSelection();
            else if (control is WinForms.TextBox text) text.TextChanged += (_, _) => InvalidateSelection();
        }
        // Showing a product also refreshes the Apply and datasheet buttons through SetBusy.
        products.SelectedIndexChanged += (_, _) => ShowProduct();
        // Long actions run through Run, which ignores clicks while another action is busy.
        calculate.Click += async (_, _) => await Run(Calculate);
        reconnect.Click += async (_, _) => await Run(async ct => { await api.RetryConnectionAsync(ct); UpdateConnection(); SetStatus("Verbonden met GP Technics. Controleer de condities en klik Berekenen."); });
        // This skips Run: Raise marks the window busy itself and queues "read" on the external
        // event.
        read.Click += (_, _) => Raise("read");
        apply.Click += async (_, _) => await Run(Apply);
        restore.Click += async (_, _) => await Run(Restore);
        pdfOpen.Click += async (_, _) => await Run(ct => Datasheet(false, ct));
        pdfSave.Click += async (_, _) => await Run(ct => Datasheet(true, ct));
        // Cancels the token of the running action. That includes a raised Revit action, because
        // Raise passed this same token to the handler.
        cancel.Click += (_, _) => operation?.Cancel();
        // Connects once the window is visible. A failure only sets the status text and shows the
        // no-connection label, leaving the window usable with stored data.
        Shown += async (_, _) => await Run(async ct => { await api.ConnectAsync(ct); UpdateConnection(); });
        // Cancels any pending operation and releases the event, the client, the logo image and the
        // icon loaded in this constructor.
        FormClosed += (_, _) => { operation?.Cancel(); externalEvent?.Dispose(); api.Dispose(); brand.Image?.Dispose(); ownIcon?.Dispose(); };
        ConfigureDuties();
        SetBusy(false);
        SetStatus("Selecteer een kanaal of voer de ontwerpcondities in.");
    }

    /// <summary>
    /// Yields every control below root depth-first, each parent before its children.
    /// </summary>
    private static IEnumerable<WinForms.Control> Descendants(WinForms.Control root)
    {
        foreach (WinForms.Control control in root.Controls)
        {
            yield return control;
            foreach (var child in Descendants(control)) yield return child;
        }
    }

    /// <summary>
    /// The initializer sets Minimum and Maximum before Value, so the start value is checked against
    /// the intended range rather than the default 0–100.
    /// </summary>
    public static WinForms.NumericUpDown Number(decimal value, decimal min, decimal max, int decimals) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = value,
        DecimalPlaces = decimals,
        Dock = WinForms.DockStyle.Fill
    };

    /// <summary>
    /// DropDownList limits choices to the listed items. Selecting index 0 here fires
    /// SelectedIndexChanged before any handler of the caller is attached.
    /// </summary>
    public static void Combo(WinForms.ComboBox combo, string[] values)
    {
        combo.DropDownStyle = WinForms.ComboBoxStyle.DropDownList;
        combo.Dock = WinForms.DockStyle.Fill;
        combo.Items.AddRange(values);
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Turns a preset key into a caption. "ethylene_glycol_25" becomes "Ethyleenglycol 25%",
    /// "temper_-20" becomes "Temper -20 °C", and an unknown key is shown as is.
    /// </summary>
    private static string MediumCaption(string preset) => preset == "water"
        ? "Water"
        : preset.StartsWith("ethylene_glycol_")
            ? "Ethyleenglycol " + preset["ethylene_glycol_".Length..] + "%"
            : preset.StartsWith("propylene_glycol_")
                ? "Propyleenglycol " + preset["propylene_glycol_".Length..] + "%"
                : preset.StartsWith("temper_")
                    ? "Temper " + preset["temper_".Length..] + " °C"
                    : preset;

    /// <summary>
    /// RowCount++ returns the old count, so the first call on an empty panel fills row 0 and leaves
    /// RowCount at 1.
    /// </summary>
    public static void Row(WinForms.TableLayoutPanel panel, string label, WinForms.Control control)
    {
        int row = panel.RowCount++;
        panel.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 34F));
        panel.Controls.Add(new WinForms.Label { Text = label, Dock = WinForms.DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        panel.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Checks the range first, so a stored value outside the control's limits fails with a readable
    /// message instead of the control's own out-of-range exception.
    /// </summary>
    public static void Assign(WinForms.NumericUpDown n, double value)
    {
        if (value < (double)n.Minimum || value > (double)n.Maximum) throw new InvalidOperationException("Opgeslagen waarde valt buiten de ondersteunde grens.");
        n.Value = (decimal)value;
    }

    /// <summary>
    /// Only the fields that fit the chosen shape stay editable; the others keep their values.
    /// </summary>
    private void SizeControls()
    {
        width.Enabled = height.Enabled = shape.SelectedIndex == 0;
        diameter.Enabled = shape.SelectedIndex == 1;
    }

    /// <summary>
    /// Puts the right duty editors into the duty tabs and sets which duty fields may be edited,
    /// then refreshes the dimension fields.
    /// </summary>
    private void ConfigureDuties()
    {
        string preferred = mode.SelectedIndex == 1 ? "Verwarming" : "Koeling";
        // Tabs are rebuilt only when they don't match the mode: two pages for changeover,
        // otherwise one page titled after the single duty. Unchanged tabs keep their current page.
        if ((Changeover && duties.TabPages.Count != 2) || (!Changeover && (duties.TabPages.Count != 1 || duties.TabPages[0].Text != preferred)))
        {
            duties.TabPages.Clear();
            if (Changeover)
            {
                var coolingPage = new WinForms.TabPage("Koeling");
                coolingPage.Controls.Add(cooling.Panel);
                duties.TabPages.Add(coolingPage);
                var heatingPage = new WinForms.TabPage("Verwarming");
                heatingPage.Controls.Add(heating.Panel);
                duties.TabPages.Add(heatingPage);
            }
            else
            {
                var page = new WinForms.TabPage(mode.SelectedIndex == 1 ? "Verwarming" : "Koeling");
                page.Controls.Add(Single.Panel);
                duties.TabPages.Add(page);
            }
        }
        // Primary duty and selection policy only matter for changeover.
        primary.Enabled = policy.Enabled = Changeover;
        foreach (var d in new[] { cooling, heating })
        {
            // Outside changeover both editors are editable. In changeover only the primary one is:
            // with primary index 1 (heating), heating is editable and cooling is locked.
            bool allowed = !Changeover || (d == cooling ? primary.SelectedIndex == 0 : primary.SelectedIndex == 1);
            d.Solve.Enabled = allowed;
            // A fixed outlet temperature can only be typed when Solve is unchecked.
            d.WaterOut.Enabled = allowed && !d.Solve.Checked;
            d.Reserve.Enabled = allowed;
            // A locked duty is forced to Solve with zero reserve, so values loaded into it are
            // overridden.
            if (!allowed) { d.Solve.Checked = true; d.Reserve.Value = 0; }
        }
        SizeControls();
    }

    /// <summary>
    /// Drops all results after a manual input change, so Apply cannot act on a product computed
    /// from other conditions.
    /// </summary>
    private void InvalidateSelection()
    {
        // Loads and running actions change the controls themselves and must not clear what they
        // are building.
        if (reading || busy) return;
        retryBody = null;
        results = Array.Empty<JsonElement>();
        products.Items.Clear();
        details.Clear();
        // Refreshes button states now that no product is selected.
        SetBusy(false);
    }

    public void SetStatus(string text)
    {
        // Guards against calls that arrive after the form has been disposed, such as the status
        // update after an awaited action.
        if (!IsDisposed) status.Text = text;
    }

    /// <summary>
    /// After Items.Clear the index is -1. The upper bound also guards against the list and results
    /// drifting apart.
    /// </summary>
    private bool HasProduct => products.SelectedIndex >= 0 && products.SelectedIndex < results.Length;

    /// <summary>
    /// Apart from the flag, this recomputes every button from current state. Callers use
    /// SetBusy(busy) just to refresh buttons after the selection changes.
    /// </summary>
    public void SetBusy(bool value)
    {
        if (IsDisposed) return;
        busy = value;
        inputPanel.Enabled = !value;
        calculate.Enabled = read.Enabled = reconnect.Enabled = restore.Enabled = !value;
        cancel.Enabled = value;
        products.Enabled = !value;
        pdfOpen.Enabled = pdfSave.Enabled = !value && HasProduct;
        // Apply needs a live connection, server results (not offline data) and a product whose bim
        // status is accepted_geometry.
        apply.Enabled = !value && HasProduct && !offline && api.Connected && ApiClient.Text(results[products.SelectedIndex].GetProperty("bim"), "status") == "accepted_geometry";
        // Reapplies tab layout and duty locks once input is possible again.
        if (!value) ConfigureDuties();
    }

    /// <summary>
    /// The connected text reads company.name from api.Identity.
    /// </summary>
    private void UpdateConnection() => connection.Text = api.Connected
        ? "Verbonden · " + ApiClient.Text(api.Identity.GetProperty("company"), "name")
        : "Geen verbinding · opgeslagen modelgegevens blijven beschikbaar";

    /// <summary>
    /// Runs one async action at a time with a fresh cancellation source and turns any failure into
    /// status text.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        // A click during a running action is silently ignored.
        if (busy) return;
        operation?.Dispose();
        operation = new CancellationTokenSource();
        SetBusy(true);
        try { await action(operation.Token); }
        catch (OperationCanceledException) { SetStatus("Actie geannuleerd."); }
        catch (Exception ex) { SetStatus(ex.Message); UpdateConnection(); }
        finally { if (handler?.Action == null) SetBusy(false); }
    }

    /// <summary>
    /// Makes the unit just written the new baseline: its snapshot and the handler's product become
    /// what later reviews compare against.
    /// </summary>
    public void Applied(FamilyInstance unit)
    {
        originalSnapshot = RevitWriter.ReadSnapshot(unit);
        oldProduct = handler.Product;
        offline = false;
    }

    /// <summary>
    /// Fills the inputs from a picked duct or stored unit, or only sets the status for anything
    /// else.
    /// </summary>
    public void ReadElement(Element element)
    {
        reading = true;
        try
        {
            // Clears the previous target and baseline first, so a duct pick afterwards places a
            // new unit instead of changing the old one.
            handler.TargetUniqueId = null;
            originalSnapshot = null;
            oldProduct = default;
            offline = false;
            results = Array.Empty<JsonElement>();
            products.Items.Clear();
            details.Clear();
            if (element is Duct duct)
            {
                Parameter? diameterParam = duct.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                // A duct counts as round only when its diameter parameter has a positive value;
                // otherwise width and height are read.
                bool round = diameterParam != null && diameterParam.HasValue && diameterParam.AsDouble() > 0;
                shape.SelectedIndex = round ? 1 : 0;
                // Assign throws if the duct size lies outside the control range; the finally below
                // still resets the reading flag.
                if (round) Assign(diameter, RevitWriter.Millimetres(diameterParam));
                else
                {
                    Assign(width, RevitWriter.Millimetres(duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM)));
                    Assign(height, RevitWriter.Millimetres(duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM)));
                }
                Parameter? flowParam = duct.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                // Revit stores flow in internal units, so it is converted to m³/h. A missing or
                // zero flow leaves the previous value in place.
                if (flowParam != null && flowParam.AsDouble() > 0) Assign(flow, UnitUtils.ConvertFromInternalUnits(flowParam.AsDouble(), UnitTypeId.CubicMetersPerHour));
                SetStatus("Kanaalmaat en beschikbaar debiet ingelezen. Handmatige aanpassingen worden gebruikt bij Berekenen.");
            }
            else if (element is FamilyInstance unit && RevitWriter.IsGpUnit(unit))
            {
                // A set target id makes Apply open the review dialog before replacing this unit.
                handler.TargetUniqueId = unit.UniqueId;
                originalSnapshot = RevitWriter.ReadSnapshot(unit);
                if (originalSnapshot != null)
                {
                    using JsonDocument document = JsonDocument.Parse(originalSnapshot);
                    ReadInputs(document.RootElement.GetProperty("inputs"));
                    oldProduct = document.RootElement.GetProperty("product").Clone();
                    if (document.RootElement.TryGetProperty("selection", out JsonElement savedSelection))
                    {
                        // Stored results can be viewed and their datasheets fetched, but Apply
                        // stays off until a new calculation or Restore.
                        offline = true;
                        ShowSelection(savedSelection.Clone(), ApiClient.Text(oldProduct, "product_code"));
                    }
                    SetStatus("Opgeslagen condities ingelezen. Bereken opnieuw en controleer de verschillen vóór Toepassen.");
                }
                else SetStatus("Deze batterij heeft geen opgeslagen berekening. Vul de condities handmatig in.");
            }
            else SetStatus("Selecteer een kanaal of GP Technics batterij.");
        }
        finally { reading = false; retryBody = null; SetBusy(false); }
    }

    /// <summary>
    /// Sets every input from a saved inputs object. Keys that are optional fall back to defaults,
    /// and required ones throw when missing.
    /// </summary>
    private void ReadInputs(JsonElement i)
    {
        // Mode is set first because it fires ConfigureDuties and decides below whether two duties
        // or one are read.
        mode.SelectedIndex = ApiClient.Text(i, "mode") == "changeover" ? 2 :
            ApiClient.Text(i, "mode") == "heater" ? 1 : 0;
        JsonElement duct = i.GetProperty("duct");
        // Shape is set before the dimensions so the right fields are filled: a round duct reads
        // diameter_mm, otherwise width_mm and height_mm.
        shape.SelectedIndex = ApiClient.Text(duct, "shape") == "round" ? 1 : 0;
        if (shape.SelectedIndex == 1) Assign(diameter, duct.GetProperty("diameter_mm").GetDouble());
        else { Assign(width, duct.GetProperty("width_mm").GetDouble()); Assign(height, duct.GetProperty("height_mm").GetDouble()); }
        Assign(flow, i.GetProperty("air").GetProperty("flow_m3_h").GetDouble());
        // Matches the raw preset key against the combo items; a null preset selects water.
        medium.SelectedItem = ApiClient.Text(i.GetProperty("medium"), "preset") ?? "water";
        side.SelectedIndex = ApiClient.Text(i, "connection_side") == "left" ? 1 : 0;
        if (Changeover)
        {
            primary.SelectedIndex = ApiClient.Text(i, "primary_duty") == "heating" ? 1 : 0;
            policy.SelectedIndex = ApiClient.Text(i, "selection_policy") == "primary_only" ? 1 : 0;
            foreach (var item in new[] { (cooling, "cooling"), (heating, "heating") })
            {
                JsonElement d = i.GetProperty("duties").GetProperty(item.Item2);
                item.Item1.Read(d.GetProperty("air"), d.GetProperty("medium"), d.GetProperty("target"), Optional(d, "limits"));
            }
        }
        else Single.Read(i.GetProperty("air"), i.GetProperty("medium"), i.GetProperty("target"), Optional(i, "limits"));
        // A saved array [4, 6] becomes "4,6". A missing rows key or a non-array value leaves the
        // field blank.
        rows.Text = i.TryGetProperty("rows", out JsonElement saved) && saved.ValueKind == JsonValueKind.Array
            ? string.Join(",", saved.EnumerateArray().Select(v => v.GetInt32()))
            : "";
        // Resets to the start values so settings from a previously read unit don't carry over when
        // this snapshot lacks them.
        maximum.Value = 10;
        referenceTemp.Value = 20;
        referenceRh.Value = 0;
        altitude.Value = 0;
        foulingIn.Value = 0;
        foulingOut.Value = 0;
        if (i.TryGetProperty("max_results", out JsonElement savedMaximum)) Assign(maximum, savedMaximum.GetDouble());
        if (i.TryGetProperty("reference_air", out JsonElement reference))
        {
            if (reference.TryGetProperty("temperature_c", out JsonElement temp)) Assign(referenceTemp, temp.GetDouble());
            if (reference.TryGetProperty("relative_humidity_percent", out JsonElement rh)) Assign(referenceRh, rh.GetDouble());
            if (reference.TryGetProperty("altitude_m", out JsonElement alt)) Assign(altitude, alt.GetDouble());
        }
        if (i.TryGetProperty("fouling", out JsonElement fouling))
        {
            if (fouling.TryGetProperty("inside_m2_k_w", out JsonElement inside)) foulingIn.Value = inside.GetDouble();
            if (fouling.TryGetProperty("outside_m2_k_w", out JsonElement outside)) foulingOut.Value = outside.GetDouble();
        }
        // Runs again after the duty values are loaded, so the locks on a non-primary changeover
        // duty win over what Read loaded.
        ConfigureDuties();
    }

    /// <summary>
    /// A missing key gives a default element whose ValueKind is Undefined. Value renders that as
    /// "—".
    /// </summary>
    private static JsonElement Optional(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out JsonElement child))
            return default;
        return child;
    }

    /// <summary>
    /// Builds the calculation request as a dictionary, so only the keys for the current mode are
    /// added and serialized.
    /// </summary>
    private object Inputs()
    {
        // "4, 6, 6" gives [4, 6]. An entry that is not an integer, such as "4;6" or a trailing
        // comma, throws FormatException, which Run shows as status.
        int[]? targetRows = string.IsNullOrWhiteSpace(rows.Text) ? null : rows.Text.Split(',')
            .Select(s => int.Parse(s.Trim(), CultureInfo.InvariantCulture)).Distinct().ToArray();
        // Rejects more than 30 numbers or any number outside 1..30.
        if (targetRows != null && (targetRows.Length > 30 || targetRows.Any(n => n < 1 || n > 30)))
            throw new InvalidOperationException("Voer maximaal 30 rijnummers van 1 t/m 30 in.");
        // The casts to int truncate any fraction in the control values.
        object ductDimensions = shape.SelectedIndex == 1
            ? new { shape = "round", diameter_mm = (int)diameter.Value }
            : new { shape = "rectangular", width_mm = (int)width.Value, height_mm = (int)height.Value };
        Dictionary<string, object?> request = new()
        {
            ["mode"] = Changeover ? "changeover" : mode.SelectedIndex == 1 ? "heater" : "cooler",
            ["duct"] = ductDimensions,
            ["connection_side"] = side.SelectedIndex == 0 ? "right" : "left",
            ["rows"] = targetRows,
            ["max_results"] = (int)maximum.Value,
            ["reference_air"] = new
            {
                temperature_c = (double)referenceTemp.Value,
                relative_humidity_percent = (double)referenceRh.Value,
                altitude_m = (double)altitude.Value
            },
            ["fouling"] = new
            {
                inside_m2_k_w = (double)foulingIn.Value,
                outside_m2_k_w = (double)foulingOut.Value
            }
        };
        // In changeover the flow and medium preset are shared at the top level, while each duty's
        // conditions sit under duties. Point gets true for the primary duty.
        if (Changeover)
        {
            request["air"] = new { flow_m3_h = (double)flow.Value };
            request["medium"] = new { preset = medium.SelectedItem!.ToString() };
            request["duties"] = new
            {
                cooling = cooling.Point(primary.SelectedIndex == 0),
                heating = heating.Point(primary.SelectedIndex == 1)
            };
            request["primary_duty"] = primary.SelectedIndex == 0 ? "cooling" : "heating";
            request["selection_policy"] = policy.SelectedIndex == 0 ? "require_both" : "primary_only";
            // Changeover always sends the same flow policy, matching the shared flow field.
            request["flow_policy"] = "shared";
        }
        else
        {
            DutyControls d = Single;
            request["air"] = new { flow_m3_h = (double)flow.Value, inlet_temperature_c = (double)d.Air.Value, inlet_relative_humidity_percent = (double)d.Rh.Value };
            // The outlet temperature is null when Solve is checked; Design later renders such a
            // missing outlet as "berekenen".
            request["medium"] = new { preset = medium.SelectedItem!.ToString(), inlet_temperature_c = (double)d.WaterIn.Value, outlet_temperature_c = d.Solve.Checked ? null : (double?)d.WaterOut.Value };
            request["target"] = d.Aim();
            request["limits"] = d.Limits();
        }
        return request;
    }

    /// <summary>
    /// Connects if needed, checks that the server offers changeover, sends the request and shows
    /// the results.
    /// </summary>
    private async Task Calculate(CancellationToken ct)
    {
        if (!api.Connected) { await api.ConnectAsync(ct); UpdateConnection(); }
        // supported_modes comes from the capabilities the client holds after connecting.
        if (Changeover && !api.Capabilities.GetProperty("supported_modes").EnumerateArray().Any(v => v.GetString() == "changeover"))
            throw new InvalidOperationException("Deze server ondersteunt changeover nog niet.");
        object input = Inputs();
        string body = JsonSerializer.Serialize(input);
        // Compares the serialized body so that only an unchanged request reuses the key of the
        // earlier attempt.
        if (retryBody != body) { retryKey = Guid.NewGuid(); retryBody = body; }
        SetStatus("Berekening uitvoeren…");
        JsonElement value = await api.CalculateAsync(input, retryKey, ct);
        // A result that arrives after Cancel was pressed is thrown away instead of replacing the
        // view.
        ct.ThrowIfCancellationRequested();
        retryBody = null;
        offline = false;
        // The identity is captured now so Apply later passes along the connection this selection
        // came from.
        selectionConnection = api.Identity;
        // Prefers the stored product's code, so recalculating an existing unit preselects the same
        // product when it is still offered.
        ShowSelection(value, ApiClient.Text(oldProduct, "product_code"));
        SetStatus(results.Length == 0
            ? "Geen passende uitvoering voor deze maat, condities en grenzen. Pas de invoer aan."
            : Changeover
                ? "Berekening voltooid. Controleer de uitvoering en beide bedrijfspunten vóór Toepassen."
                : "Berekening voltooid. Controleer de uitvoering en het bedrijfspunt vóór Toepassen.");
    }

    /// <summary>
    /// Stores the response, rebuilds the list from results and selects the preferred product or the
    /// first one.
    /// </summary>
    private void ShowSelection(JsonElement value, string? preferred)
    {
        selection = value;
        // Each result is cloned so the array does not depend on the lifetime of the document it
        // came from.
        results = value.GetProperty("results").EnumerateArray().Select(p => p.Clone()).ToArray();
        products.Items.Clear();
        foreach (JsonElement p in results)
        {
            string display = ApiClient.Text(p, "product_code");
            // Changeover entries show both capacities, such as "code · K 12,34 / V 8,50 kW" under
            // a Dutch culture; single-duty entries show one capacity.
            if (p.TryGetProperty("duties", out JsonElement duties))
                display += " · K " + duties.GetProperty("cooling").GetProperty("performance").GetProperty("capacity_kw").GetDouble().ToString("0.00")
                    + " / V " + duties.GetProperty("heating").GetProperty("performance").GetProperty("capacity_kw").GetDouble().ToString("0.00") + " kW";
            else display += " · " + p.GetProperty("performance").GetProperty("capacity_kw").GetDouble().ToString("0.00") + " kW";
            products.Items.Add(display);
        }
        if (results.Length > 0)
        {
            // With no preferred code the first result is taken. Otherwise FindIndex gives -1 when
            // the code is absent from this result set.
            int index = preferred == null ? 0 : Array.FindIndex(results, p => ApiClient.Text(p, "product_code") == preferred);
            products.SelectedIndex = index;
            // Index -1 leaves nothing selected, and ShowProduct returns early below, so this hint
            // stays in the details box.
            if (index < 0) details.Text = "De bestaande artikelcode is niet teruggekomen in deze zoekopdracht. Kies zelf een nieuwe uitvoering om te vergelijken.";
        }
        else
        {
            details.Clear();
        }
        // Called directly as well because setting the same index again does not raise
        // SelectedIndexChanged.
        ShowProduct();
    }

    /// <summary>
    /// A missing or null value, or no object to read it from, gives "—". Numbers get up to three
    /// decimals in the current culture; 2.5 shows as "2,5 kW" under a Dutch culture.
    /// </summary>
    private static string Value(JsonElement p, string key, string unit) =>
        p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(key, out var v) || v.ValueKind == JsonValueKind.Null ? "—" :
        v.ValueKind == JsonValueKind.Number ? v.GetDouble().ToString("0.###", CultureInfo.CurrentCulture) + " " + unit : v.ToString();

    /// <summary>
    /// Every figure goes through Value, so a missing key shows "—" instead of throwing. Lines end
    /// in CRLF because the multiline TextBox breaks lines only on that sequence.
    /// </summary>
    private static string Performance(JsonElement p) =>
        "Vermogen: " + Value(p, "capacity_kw", "kW") + "   (voelbaar " + Value(p, "sensible_capacity_kw", "kW") + ", latent " + Value(p, "latent_capacity_kw", "kW") + ")\r\n" +
        "Lucht: " + Value(p, "air_inlet_temperature_c", "°C") + " → " + Value(p, "air_outlet_temperature_c", "°C") + " · RV " + Value(p, "air_inlet_relative_humidity_percent", "%") + " → " + Value(p, "air_outlet_relative_humidity_percent", "%") + "\r\n" +
        "Luchtdebiet: " + Value(p, "air_flow_m3_h", "m³/h") + " · totaal verlies " + Value(p, "total_air_pressure_drop_pa", "Pa") + "\r\n" +
        "Medium: " + Value(p, "medium_inlet_temperature_c", "°C") + " → " + Value(p, "medium_outlet_temperature_c", "°C") + "\r\n" +
        "Mediumdebiet: " + Value(p, "medium_flow_l_h", "l/h") + " · verlies " + Value(p, "medium_pressure_drop_kpa", "kPa") + "\r\n" +
        "Condensaat: " + Value(p, "condensate_kg_h", "kg/h") + " · reserve " + Value(p, "surface_reserve_percent", "%");

    /// <summary>
    /// Gives an empty string when there are no usable warnings, so callers can always concatenate
    /// the result.
    /// </summary>
    private static string WarningText(JsonElement product)
    {
        if (!product.TryGetProperty("warnings", out JsonElement warnings) || warnings.ValueKind != JsonValueKind.Array)
            return "";
        var messages = new List<string>();
        foreach (JsonElement value in warnings.EnumerateArray())
            if (value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
                messages.Add(WarningMessage(value.GetString()!));
        // The block starts with a blank line and a heading so it stands apart from the lines
        // before it.
        return messages.Count == 0 ? "" :
            "\r\n\r\nWAARSCHUWING\r\n" + string.Join("\r\n", messages) + "\r\n";
    }

    /// <summary>
    /// Recognises one known English warning with a velocity between a fixed prefix and suffix and
    /// rewrites it in Dutch; any other text passes through unchanged.
    /// </summary>
    private static string WarningMessage(string message)
    {
        const string prefix = "High coil face air velocity: ";
        const string suffix = " m/s; recommended maximum 2.5 m/s. Condensate may be carried into the duct during wet cooling. Reduce airflow or choose a larger unit.";
        // The number is parsed invariantly, matching the server's dot decimal. A velocity of 3.1
        // comes out as "3,1" under a Dutch culture.
        if (message.StartsWith(prefix, StringComparison.Ordinal) && message.EndsWith(suffix, StringComparison.Ordinal)
            && double.TryParse(message[prefix.Length..^suffix.Length], NumberStyles.Float, CultureInfo.InvariantCulture, out double velocity))
            return "Luchtsnelheid over de batterij: " + velocity.ToString("0.##", CultureInfo.CurrentCulture)
                + " m/s. Aanbevolen maximum: 2,5 m/s. Bij natte koeling kan condensaat in het kanaal worden meegevoerd. Verlaag het luchtdebiet of kies een grotere batterij.";
        return message;
    }

    /// <summary>
    /// Builds the detail text for the selected result and then refreshes the buttons that depend on
    /// it.
    /// </summary>
    private void ShowProduct()
    {
        // With nothing selected only the buttons are refreshed; the details text stays as it is.
        if (!HasProduct) { SetBusy(busy); return; }
        JsonElement p = results[products.SelectedIndex];
        string text = ApiClient.Text(p, "product_code") + "\r\nRijen: " + p.GetProperty("rows").ToString() + " · circuits: " + p.GetProperty("circuits").ToString() + "\r\n";
        text += WarningText(p);
        if (p.TryGetProperty("duties", out JsonElement duties))
        {
            // The primary duty comes from the request inputs of the selection, not from the
            // current combo, which may have changed since.
            text += "Gedeeld lucht- en mediumdebiet · primair: " + (ApiClient.Text(selection.GetProperty("inputs"), "primary_duty") == "heating" ? "Verwarming" : "Koeling") + "\r\n";
            foreach (string name in new[] { "cooling", "heating" })
            {
                JsonElement d = duties.GetProperty(name);
                text += "\r\n" + (name == "cooling" ? "KOELING" : "VERWARMING") + " · " + (d.GetProperty("meets_requirements").GetBoolean() ? "voldoet" : "VOLDOET NIET") + "\r\n"
                    + Performance(d.GetProperty("performance")) + "\r\nDoelmarge: " + Value(d, "target_margin_percent", "%") + "\r\n";
            }
            // Shown when only the primary point passed, which primary_only allows.
            if (!p.GetProperty("meets_both_duties").GetBoolean()) text += "\r\nAlleen het primaire punt voldoet aan de gekozen eisen.\r\n";
        }
        else text += Performance(p.GetProperty("performance")) + "\r\n";
        text += "\r\nWateraansluiting: " + ApiClient.Text(p.GetProperty("connections"), "water") + " · " + ApiClient.Text(p.GetProperty("connections"), "material") + " · " + ApiClient.Text(p.GetProperty("connections"), "thread_standard") +
                "\r\nGewicht: " + p.GetProperty("weight").ToString() + "\r\nAfmetingen (dwars × luchtstroom × hoogte): " + Dimensions(p.GetProperty("dimensions"), false) +
                "\r\nModelrelease: " + ApiClient.Text(p.GetProperty("bim"), "release") + " · " + ApiClient.Text(p.GetProperty("bim"), "license") +
                "\r\nSelectie: " + ApiClient.Text(selection, "selection_id") +
                "\r\nBerekening: " + ApiClient.Text(selection.GetProperty("source"), "calculated_at") +
                "\r\nAPI-versie: " + ApiClient.Text(selection.GetProperty("source"), "api_version");
        // Explains why Apply stays disabled for this result: a missing family release, or a size
        // or configuration outside the model.
        if (ApiClient.Text(p.GetProperty("bim"), "status") != "accepted_geometry")
            text += "\r\nPlaatsen niet beschikbaar: " + (ApiClient.Text(p.GetProperty("bim"), "unavailable_reason") == "family_release_unavailable" ? "er is nog geen modelrelease beschikbaar voor deze uitvoering." : "de maat of configuratie valt buiten het beschikbare Revit-model.");
        // For changeover, velocity and Reynolds come from the primary duty, which the inputs'
        // primary_duty string ("cooling" or "heating") selects.
        JsonElement performance = p.TryGetProperty("duties", out JsonElement duty)
            ? duty.GetProperty(ApiClient.Text(selection.GetProperty("inputs"), "primary_duty")).GetProperty("performance")
            : p.GetProperty("performance");
        text += "\r\nLuchtsnelheid: " + Value(performance, "air_velocity_m_s", "m/s") + " · Reynolds: " + Value(performance, "reynolds", "");
        if (p.TryGetProperty("technical_conditions", out JsonElement conditions))
            text += "\r\nMax. werkdruk: " + Value(conditions, "max_working_pressure_bar", "bar") + " · testdruk: " + Value(conditions, "test_pressure_bar", "bar") +
                "\r\nBedrijfstemperatuur: " + Value(conditions, "operating_temperature_min_c", "°C") + " – " + Value(conditions, "operating_temperature_max_c", "°C");
        // Formatted with the current culture, like the other figures.
        if (p.TryGetProperty("internal_volume_l", out JsonElement volume)) text += "\r\nIntern volume: " + volume.GetDouble().ToString("0.##") + " l";
        if (offline) text += "\r\nOpgeslagen modelgegevens; geen nieuwe berekening.";
        details.Text = text;
        // Re-evaluates Apply and the datasheet buttons for the newly shown product without
        // changing busy.
        SetBusy(busy);
    }

    /// <summary>
    /// Fetches the exact selection whose id the targeted unit stored and shows it without
    /// calculating again.
    /// </summary>
    private async Task Restore(CancellationToken ct)
    {
        if (originalSnapshot == null) throw new InvalidOperationException("Lees eerst een bestaande GP Technics batterij.");
        if (!api.Connected) { await api.ConnectAsync(ct); UpdateConnection(); }
        using JsonDocument json = JsonDocument.Parse(originalSnapshot);
        string id = ApiClient.Text(json.RootElement, "selection_id");
        JsonElement saved;
        try { saved = await api.SelectionAsync(id, ct); }
        catch (ApiException error) when (error.Status == 404)
        {
            throw new InvalidOperationException("Deze selectie is niet beschikbaar voor deze installatie. De opgeslagen modelgegevens blijven leesbaar. Bereken opnieuw om een eigen selectie te maken.");
        }
        ct.ThrowIfCancellationRequested();
        // Suppresses InvalidateSelection while the saved inputs are loaded back into the controls.
        reading = true;
        // Server data clears offline, so Apply can be enabled again.
        try { ReadInputs(saved.GetProperty("inputs")); offline = false; selectionConnection = api.Identity; ShowSelection(saved, ApiClient.Text(oldProduct, "product_code")); }
        finally { reading = false; }
        SetStatus("De exacte opgeslagen selectie is geopend; er is niets opnieuw berekend.");
    }

    /// <summary>
    /// Confirms changes to an existing unit, downloads the family file and queues the "apply"
    /// action for Revit.
    /// </summary>
    private async Task Apply(CancellationToken ct)
    {
        if (!HasProduct) return;
        JsonElement product = results[products.SelectedIndex];
        // Only an existing target needs review. Declining the dialog ends here without
        // downloading.
        if (handler.TargetUniqueId != null && !ReviewChanges(product)) return;
        SetStatus("Revit-model ophalen en bestand controleren…");
        string file = await api.DownloadFamilyAsync(product, ct);
        ct.ThrowIfCancellationRequested();
        // The handler fields are filled before Raise, because the queued Revit action reads them.
        handler.Product = product;
        handler.Selection = selection;
        handler.Connection = selectionConnection;
        handler.FamilyPath = file;
        Raise("apply");
    }

    /// <summary>
    /// Lists the old and new product side by side for the review dialog. The old one may be default
    /// when the unit had no stored product.
    /// </summary>
    private static string Comparison(JsonElement old, JsonElement current)
    {
        string text = "Bestaand: " + ApiClient.Text(old, "product_code") + "\r\nNieuw: " + ApiClient.Text(current, "product_code") + "\r\n\r\n";
        foreach (var item in new[] { ("Bestaand", old), ("Nieuw", current) })
        {
            text += item.Item1 + "\r\n";
            // A default old product gets only its heading, with no figures.
            if (item.Item2.ValueKind != JsonValueKind.Object) continue;
            if (item.Item2.TryGetProperty("duties", out JsonElement duties))
            {
                foreach (string name in new[] { "cooling", "heating" })
                {
                    JsonElement d = duties.GetProperty(name);
                    text += (name == "heating" ? "Verwarming" : "Koeling") + ": " + (d.GetProperty("meets_requirements").GetBoolean() ? "voldoet" : "voldoet niet") + "\r\n" + Performance(d.GetProperty("performance")) + "\r\n";
                }
            }
            else text += Performance(item.Item2.GetProperty("performance")) + "\r\n";
            text += "Kanaal: " + DuctDescription(item.Item2.GetProperty("duct")) + " · rijen " + item.Item2.GetProperty("rows").ToString() + " · circuits " + item.Item2.GetProperty("circuits").ToString() + "\r\n";
        }
        return text + "\r\nPas alleen deze batterij aan. Controleer daarna eventuele kanaal- en leidingverbindingen.";
    }

    /// <summary>
    /// Downloads the datasheet for the selected result in the chosen language, then saves a copy or
    /// opens it.
    /// </summary>
    private async Task Datasheet(bool save, CancellationToken ct)
    {
        if (!HasProduct) return;
        string lang = language.SelectedIndex == 0 ? "nl_NL" : "en_US";
        JsonElement product = results[products.SelectedIndex];
        string file = await api.DownloadDatasheetAsync(selection, product, lang, ct);
        ct.ThrowIfCancellationRequested();
        if (save)
        {
            using var dialog = new WinForms.SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = ApiClient.Text(product, "product_code") + ".pdf" };
            // Copies the downloaded file to the chosen path, overwriting an existing file;
            // cancelling the dialog keeps nothing.
            if (dialog.ShowDialog(this) == WinForms.DialogResult.OK) File.Copy(file, dialog.FileName, true);
        }
        else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
        SetStatus("Datasheet van selectie " + ApiClient.Text(selection, "selection_id"));
    }

    /// <summary>
    /// The flag picks between two sets of dimension keys: the Revit set (transverse width, airflow
    /// depth) and the product set (length, width). Height is read either way.
    /// </summary>
    private static string Dimensions(JsonElement d, bool revit) => d.ValueKind != JsonValueKind.Object ? "niet beschikbaar" :
        Value(d, revit ? "transverse_width_mm" : "length_mm", "mm") + " × " + Value(d, revit ? "airflow_depth_mm" : "width_mm", "mm") + " × " + Value(d, "height_mm", "mm");

    /// <summary>
    /// Renders a saved or current inputs object as readable design conditions for the review
    /// dialog. A non-object gives an empty string.
    /// </summary>
    private static string Design(JsonElement i)
    {
        if (i.ValueKind != JsonValueKind.Object) return "";
        string selectedMode = ApiClient.Text(i, "mode");
        // Any mode other than heater or cooler is labelled as changeover.
        string text = "Toepassing: " + (selectedMode == "heater" ? "Verwarming" : selectedMode == "cooler" ? "Koeling" : "Changeover") +
            " · aansluitzijde: " + (ApiClient.Text(i, "connection_side") == "left" ? "links" : "rechts") + "\r\n";
        text += "Kanaal: " + DuctDescription(i.GetProperty("duct")) + " · luchtdebiet " + Value(i.GetProperty("air"), "flow_m3_h", "m³/h") + "\r\nMedium: " + ApiClient.Text(i.GetProperty("medium"), "preset") + "\r\n";
        if (ApiClient.Text(i, "mode") == "changeover")
        {
            text += "Primair: " + (ApiClient.Text(i, "primary_duty") == "heating" ? "Verwarming" : "Koeling") + " · eis: " + (ApiClient.Text(i, "selection_policy") == "primary_only" ? "alleen primair bedrijfspunt" : "beide bedrijfspunten") + " · gelijk lucht- en mediumdebiet\r\n";
            foreach (string name in new[] { "cooling", "heating" })
            {
                JsonElement d = i.GetProperty("duties").GetProperty(name);
                text += (name == "cooling" ? "Koeling" : "Verwarming") + "\r\n" + DutyDesign(d.GetProperty("air"), d.GetProperty("medium"), d.GetProperty("target"), Optional(d, "limits"));
            }
        }
        else text += DutyDesign(i.GetProperty("air"), i.GetProperty("medium"), i.GetProperty("target"), Optional(i, "limits"));
        return text;
    }

    /// <summary>
    /// A round duct shows "Ø 315 mm"; any other shape shows width × height.
    /// </summary>
    private static string DuctDescription(JsonElement d) =>
        ApiClient.Text(d, "shape") == "round" ? "Ø " + Value(d, "diameter_mm", "mm") : Value(d, "width_mm", "mm") + " × " + Value(d, "height_mm", "mm");

    /// <summary>
    /// Renders one duty's conditions. Absent limits come through as an Undefined element, and Value
    /// shows each of them as "—".
    /// </summary>
    private static string DutyDesign(JsonElement air, JsonElement medium, JsonElement target, JsonElement limits)
    {
        // An outlet that is absent or not a number is shown as "berekenen".
        string text = "Lucht intrede: " + Value(air, "inlet_temperature_c", "°C") + " · RV " + Value(air, "inlet_relative_humidity_percent", "%") + "\r\nMedium: " + Value(medium, "inlet_temperature_c", "°C") + " → " + (medium.TryGetProperty("outlet_temperature_c", out var outlet) && outlet.ValueKind == JsonValueKind.Number ? Value(medium, "outlet_temperature_c", "°C") : "berekenen") + "\r\n";
        text += "Doel: " + (ApiClient.Text(target, "kind") == "power" ? Value(target, "value_kw", "kW") : "lucht uittrede " + Value(target, "value_c", "°C")) + "\r\n";
        return text + "Max. drukverlies: lucht " + Value(limits, "air_pressure_drop_max_pa", "Pa") + " · medium " + Value(limits, "medium_pressure_drop_max_kpa", "kPa") + "\r\nLuchtsnelheid: " + Value(limits, "air_velocity_min_m_s", "m/s") + " – " + Value(limits, "air_velocity_max_m_s", "m/s") + " · min. Reynolds " + Value(limits, "reynolds_min", "") + " · min. reserve " + Value(limits, "surface_reserve_min_percent", "%") + "\r\n";
    }

    /// <summary>
    /// Shows old and new design conditions with the product comparison in a modal dialog and
    /// returns whether the user accepted.
    /// </summary>
    private bool ReviewChanges(JsonElement product)
    {
        // Stays empty when the unit had no stored snapshot, so only the new conditions appear.
        string before = "";
        if (originalSnapshot != null)
        {
            using JsonDocument oldDocument = JsonDocument.Parse(originalSnapshot);
            before = Design(oldDocument.RootElement.GetProperty("inputs"));
        }
        string design = WarningText(product) + "BESTAANDE ONTWERPCONDITIES\r\n" + before + "\r\nNIEUWE ONTWERPCONDITIES\r\n" +
            Design(selection.GetProperty("inputs")) + "\r\n" +
            Comparison(oldProduct, product);
        using var form = new WinForms.Form { Text = "Controleer en pas wijziging toe", Width = 900, Height = 740, StartPosition = WinForms.FormStartPosition.CenterParent, Font = Font };
        var text = new WinForms.TextBox { Multiline = true, ReadOnly = true, Dock = WinForms.DockStyle.Fill, ScrollBars = WinForms.ScrollBars.Vertical, Text = design };
        var buttons = new WinForms.FlowLayoutPanel { Dock = WinForms.DockStyle.Bottom, Height = 50, Padding = new WinForms.Padding(10) };
        var accept = new WinForms.Button { Text = "Wijziging toepassen", AutoSize = true, DialogResult = WinForms.DialogResult.OK };
        var decline = new WinForms.Button { Text = "Annuleren", AutoSize = true, DialogResult = WinForms.DialogResult.Cancel };
        buttons.Controls.AddRange(new WinForms.Control[] { accept, decline });
        // AcceptButton and CancelButton map Enter and Escape to the two results.
        form.Controls.Add(text); form.Controls.Add(buttons); form.AcceptButton = accept; form.CancelButton = decline;
        // Closing the dialog any other way gives a non-OK result, which counts as declined.
        return form.ShowDialog(this) == WinForms.DialogResult.OK;
    }

    /// <summary>
    /// Queues one named action for the Revit external event and keeps the window busy until it is
    /// handled.
    /// </summary>
    private void Raise(string action)
    {
        // A second request is ignored while an earlier action is still pending.
        if (handler.Action != null) return;
        handler.Action = action;
        // Lets the queued action observe the Cancel button through the current operation's token.
        handler.Cancellation = operation?.Token ?? CancellationToken.None;
        SetBusy(true);
        ExternalEventRequest request = externalEvent.Raise();
        // Accepted and Pending mean the request is queued. Any other result resets the action and
        // the busy state so the user can try again.
        if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
        {
            handler.Action = null;
            SetBusy(false);
            SetStatus("Revit kan deze actie nu niet uitvoeren. Rond de actieve opdracht af en probeer opnieuw.");
        }
    }
}
