/*
 * Builds a two-column form for one coil duty point: air inlet, medium temperatures, a target and
 * selection limits. It turns the current values into anonymous objects for JSON and loads them
 * back from JSON elements. Point combines the air and medium inputs with Aim and Limits. Read
 * resets the limits, then sets TargetKind before Target so the target's range matches its kind
 * before the value is assigned. The heating flag only changes the starting values.
 */
using System.Text.Json;

namespace CalroRo.RevitSelector;

public sealed class DutyControls
{
    public readonly TableLayoutPanel Panel;
    public readonly NumericUpDown Air, Rh, WaterIn, WaterOut, Target, AirDrop, WaterDrop, VelocityMin, VelocityMax, Reynolds, Reserve;
    public readonly ComboBox TargetKind;
    public readonly CheckBox Solve;

    public DutyControls(bool heating)
    {
        Panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        Air = SelectorWindow.Number(28, -50, 100, 2);
        Rh = SelectorWindow.Number(60, 0, 100, 2);
        WaterIn = SelectorWindow.Number(6, -60, 200, 2);
        WaterOut = SelectorWindow.Number(12, -60, 200, 2);
        Target = SelectorWindow.Number(16, -50, 100, 3);
        AirDrop = SelectorWindow.Number(50, 0.01M, 10000, 2);
        WaterDrop = SelectorWindow.Number(30, 0.01M, 1000, 2);
        VelocityMin = SelectorWindow.Number(0.5M, 0, 30, 2);
        VelocityMax = SelectorWindow.Number(5, 0.01M, 30, 2);
        Reynolds = SelectorWindow.Number(0, 0, 10000000, 0);
        Reserve = SelectorWindow.Number(0, 0, 1000, 2);
        TargetKind = new ComboBox(); Solve = new CheckBox { Text = "Medium uittrede berekenen", Checked = false, AutoSize = true };
        // The first column holds labels at a fixed 210 pixels, and the second column takes the
        // remaining width.
        Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        Panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        SelectorWindow.Combo(TargetKind, new[] { "Lucht uittrede (°C)", "Vermogen (kW)" });
        SelectorWindow.Row(Panel, "Lucht intrede (°C)", Air);
        SelectorWindow.Row(Panel, "Vochtigheid intrede (%)", Rh);
        SelectorWindow.Row(Panel, "Medium intrede (°C)", WaterIn);
        SelectorWindow.Row(Panel, "Medium uittrede (°C)", WaterOut);
        SelectorWindow.Row(Panel, "", Solve);
        SelectorWindow.Row(Panel, "Doel", TargetKind);
        SelectorWindow.Row(Panel, "Doelwaarde", Target);
        SelectorWindow.Row(Panel, "Max. luchtverlies (Pa)", AirDrop);
        SelectorWindow.Row(Panel, "Max. mediumverlies (kPa)", WaterDrop);
        SelectorWindow.Row(Panel, "Min. luchtsnelheid (m/s)", VelocityMin);
        SelectorWindow.Row(Panel, "Max. luchtsnelheid (m/s)", VelocityMax);
        SelectorWindow.Row(Panel, "Min. Reynolds", Reynolds);
        SelectorWindow.Row(Panel, "Min. oppervlaktereserve (%)", Reserve);
        if (heating)
        {
            // Heating starts with Solve checked, so the medium outlet is computed rather than
            // entered.
            Air.Value = 10; Rh.Value = 35; WaterIn.Value = 60; WaterOut.Value = 40; Target.Value = 24; Solve.Checked = true;
        }
        // While Solve is checked, the outlet input is disabled, because Point then sends no outlet
        // value.
        Solve.CheckedChanged += (_, _) => WaterOut.Enabled = !Solve.Checked;
        TargetKind.SelectedIndexChanged += (_, _) =>
        {
            // Index 1 is power in kW, otherwise outlet temperature in °C. NumericUpDown clamps
            // Value into the new range, so -5 °C becomes 0.001 kW. The range only changes on a
            // selection change after this handler is attached.
            Target.Minimum = TargetKind.SelectedIndex == 1 ? 0.001M : -50;
            Target.Maximum = TargetKind.SelectedIndex == 1 ? 10000 : 100;
        };
        // The handler only runs on later changes, so the enabled state is set once here. For
        // heating this disables WaterOut from the start.
        WaterOut.Enabled = !Solve.Checked;
    }

    /// <summary>
    /// Any index other than 1 is sent as an outlet temperature, including -1 when nothing is
    /// selected. For example, index 1 with value 150 gives kind "power" and value_kw 150.
    /// </summary>
    public object Aim() => TargetKind.SelectedIndex == 1 ? new { kind = "power", value_kw = (double)Target.Value }
        : new { kind = "outlet_temperature", value_c = (double)Target.Value };
    public object Limits() => new
    {
        air_pressure_drop_max_pa = (double)AirDrop.Value,
        medium_pressure_drop_max_kpa = (double)WaterDrop.Value,
        air_velocity_min_m_s = (double)VelocityMin.Value,
        air_velocity_max_m_s = (double)VelocityMax.Value,
        reynolds_min = (double)Reynolds.Value,
        surface_reserve_min_percent = (double)Reserve.Value
    };
    /// <summary>
    /// The outlet temperature is sent only when primary is true and Solve is unchecked, and it is
    /// null otherwise. For example, primary true, Solve off and WaterOut 12 give 12, while primary
    /// false gives null whatever the checkbox shows.
    /// </summary>
    public object Point(bool primary) => new
    {
        air = new
        {
            inlet_temperature_c = (double)Air.Value,
            inlet_relative_humidity_percent = (double)Rh.Value
        },
        medium = new
        {
            inlet_temperature_c = (double)WaterIn.Value,
            outlet_temperature_c = primary && !Solve.Checked ? (double?)WaterOut.Value : null
        },
        target = Aim(),
        limits = Limits()
    };
    /// <summary>
    /// Limits are reset to their defaults first, so keys absent from limits fall back to defaults
    /// rather than keep earlier values. The air, medium and target keys are required, and
    /// GetProperty throws without them.
    /// </summary>
    public void Read(JsonElement air, JsonElement medium, JsonElement target, JsonElement limits)
    {
        // These match the constructor's limit values, so a limits element without keys restores
        // the starting state.
        AirDrop.Value = 50; WaterDrop.Value = 30; VelocityMin.Value = 0.5M; VelocityMax.Value = 5; Reynolds.Value = 0; Reserve.Value = 0;
        SelectorWindow.Assign(Air, air.GetProperty("inlet_temperature_c").GetDouble());
        SelectorWindow.Assign(Rh, air.GetProperty("inlet_relative_humidity_percent").GetDouble());
        SelectorWindow.Assign(WaterIn, medium.GetProperty("inlet_temperature_c").GetDouble());
        // A null or string outlet is treated as absent, the same as a missing key.
        var hasOutlet = medium.TryGetProperty("outlet_temperature_c", out var outlet) && outlet.ValueKind == JsonValueKind.Number;
        // A missing or non-numeric outlet turns Solve on.
        Solve.Checked = !hasOutlet;
        if (hasOutlet) SelectorWindow.Assign(WaterOut, outlet.GetDouble());
        // Set before Target so the range matches the kind first. Otherwise 150 kW would be clamped
        // to the 100 °C maximum.
        TargetKind.SelectedIndex = ApiClient.Text(target, "kind") == "power" ? 1 : 0;
        // The key is chosen from the index just set, so "power" reads value_kw and any other kind
        // reads value_c.
        SelectorWindow.Assign(Target, target.GetProperty(TargetKind.SelectedIndex == 1 ? "value_kw" : "value_c").GetDouble());
        // When limits is not an object, such as a JSON null, every limit keeps its default. A key
        // that is present but not a number makes GetDouble throw.
        foreach (var item in new (NumericUpDown input, string name)[]
        {
            (AirDrop, "air_pressure_drop_max_pa"), (WaterDrop, "medium_pressure_drop_max_kpa"),
            (VelocityMin, "air_velocity_min_m_s"), (VelocityMax, "air_velocity_max_m_s"),
            (Reynolds, "reynolds_min"), (Reserve, "surface_reserve_min_percent")
        })
            if (limits.ValueKind == JsonValueKind.Object && limits.TryGetProperty(item.name, out var value)) SelectorWindow.Assign(item.input, value.GetDouble());
    }
}
