namespace CalroRo.RevitSelector;

/// <summary>
/// Fouling resistance in m²·K/W for one side of the coil: a preset for the medium (inside) or the
/// air (outside) side, or a value typed in. Choosing a preset fills in its value; Value is what
/// the request sends.
/// </summary>
public sealed class FoulingSelector
{
    private readonly ComboBox preset = new();
    private readonly NumericUpDown factor = SelectorWindow.Number(0, 0, 0.01M, 5);
    private readonly (string Caption, decimal Value)[] presets;

    public FoulingSelector(bool inside)
    {
        presets = inside
            ? new[] { ("Schoon", 0M), ("Gesloten watercircuit", 0.00009M), ("Glycolmengsel", 0.00018M), ("Open watercircuit", 0.00035M) }
            : new[] { ("Schoon", 0M), ("Gefilterde lucht", 0.0001M), ("Ongefilterde lucht", 0.0004M) };
        SelectorWindow.Combo(preset, presets.Select(p => p.Caption).Append("Handmatig").ToArray());
        preset.SelectedIndexChanged += (_, _) => { if (preset.SelectedIndex < presets.Length) factor.Value = presets[preset.SelectedIndex].Value; };
        // A typed or read value that equals no preset shows as manual.
        factor.ValueChanged += (_, _) => { int match = Array.FindIndex(presets, p => p.Value == factor.Value); preset.SelectedIndex = match < 0 ? presets.Length : match; };
    }

    public double Value
    {
        get => (double)factor.Value;
        set => SelectorWindow.Assign(factor, value);
    }

    public Control CreatePanel(string title)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        SelectorWindow.Row(panel, title, preset);
        SelectorWindow.Row(panel, "Weerstand (m²·K/W)", factor);
        return panel;
    }
}
