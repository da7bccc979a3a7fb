// Part of the selector API stand-in: a plain duct-coil model. Air state from the reference air,
// required capacity from the target, coil capacity from an epsilon-NTU counter-flow model whose
// UA grows with rows and face velocity, medium flow from the medium temperatures (or solved so that
// the coil just meets the target), plain pressure-drop correlations and the limits of the request.
using System.Globalization;
using System.Text.Json.Nodes;

static class Coil
{
    const double CpAir = 1.006, Latent = 2501, TubeDiameter = 0.0095, TubePitchMm = 25;
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    sealed record Medium(double Cp, double Density, double Viscosity);
    sealed class Duty
    {
        public double AirIn, RhIn, MediumIn; public double? MediumOut; public JsonObject Target, Limits;
        public double Required, Sensible, WaterIn;
    }
    sealed class Outcome
    {
        public double Capacity, Sensible, AirOut, RhOut, MediumOut, Flow, AirDrop, MediumDrop, Condensate, Reserve, Margin, Velocity, Reynolds, MediumRate;
        public bool Meets;
    }

    static double Number(JsonNode node, string name, double? fallback = null) =>
        node?[name] is JsonValue v && v.TryGetValue(out double d) ? d : fallback ?? throw new ArgumentException("veld ontbreekt: " + name);
    static double Saturation(double t) => 610.94 * Math.Exp(17.625 * t / (t + 243.04));
    static double Ratio(double pv, double p) => 0.622 * pv / (p - pv);
    static Medium Fluid(string preset)
    {
        if (preset == "water") return new(4.19, 1000, 0.0010);
        if (preset.StartsWith("ethylene_glycol_")) { double x = double.Parse(preset[16..], Invariant); return new(4.19 - 0.016 * x, 1000 + 1.5 * x, 0.001 + 0.00006 * x); }
        if (preset.StartsWith("propylene_glycol_")) { double x = double.Parse(preset[17..], Invariant); return new(4.19 - 0.012 * x, 1000 + 1.0 * x, 0.001 + 0.00009 * x); }
        if (preset.StartsWith("temper_")) return new(3.1, 1200, 0.003);
        throw new ArgumentException("onbekend medium: " + preset);
    }

    public static JsonObject Select(JsonObject inputs, IReadOnlyDictionary<string, Family> families, string basePath)
    {
        string mode = (string)inputs["mode"], side = (string)inputs["connection_side"] ?? "right";
        if (mode != "cooler" && mode != "heater" && mode != "changeover") throw new ArgumentException("onbekende toepassing");
        var duct = inputs["duct"].AsObject();
        bool round = (string)duct["shape"] == "round";
        double width = round ? Number(duct, "diameter_mm") : Number(duct, "width_mm"), height = round ? width : Number(duct, "height_mm");
        double face = round ? Math.PI * width * width / 4e6 : width * height / 1e6;
        double flow = Number(inputs["air"], "flow_m3_h");
        // Air density at the reference air; the flow is given at that state.
        var reference = inputs["reference_air"];
        double pressure = 101325 * Math.Pow(1 - 2.25577e-5 * Number(reference, "altitude_m", 0), 5.25588);
        double refT = Number(reference, "temperature_c", 20), refPv = Number(reference, "relative_humidity_percent", 0) / 100 * Saturation(refT);
        double density = (pressure - 0.378 * refPv) / (287.05 * (refT + 273.15));
        double mass = density * flow / 3600, cAir = mass * CpAir;
        var fouling = inputs["fouling"];
        double resistance = Number(fouling, "inside_m2_k_w", 0) + Number(fouling, "outside_m2_k_w", 0);
        var fluid = Fluid((string)inputs["medium"]["preset"] ?? "water");
        string series = round ? (mode == "heater" ? "CH-W" : "CC-W") : (mode == "heater" ? "AHK" : "ACK");
        var rowChoices = inputs["rows"] is JsonArray requested ? requested.Select(r => (int)r).ToArray() : mode == "heater" ? new[] { 1, 2, 3, 4 } : new[] { 2, 3, 4, 5, 6, 8 };
        int maximum = (int)Number(inputs, "max_results", 10);
        string primary = mode == "changeover" ? (string)inputs["primary_duty"] : mode == "heater" ? "heating" : "cooling";
        Duty Read(JsonNode air, JsonNode medium, JsonObject target, JsonObject limits)
        {
            var d = new Duty { AirIn = Number(air, "inlet_temperature_c"), RhIn = Number(air, "inlet_relative_humidity_percent"), MediumIn = Number(medium, "inlet_temperature_c"), Target = target, Limits = limits };
            d.MediumOut = medium["outlet_temperature_c"] is JsonValue o && o.TryGetValue(out double mo) ? mo : null;
            Require(d, pressure, mass, cAir);
            return d;
        }
        var duties = new Dictionary<string, Duty>();
        if (mode == "changeover")
            foreach (var name in new[] { "cooling", "heating" })
            {
                var d = inputs["duties"][name];
                duties[name] = Read(d["air"], d["medium"], d["target"].AsObject(), d["limits"] as JsonObject);
            }
        else duties[primary] = Read(inputs["air"], inputs["medium"], inputs["target"].AsObject(), inputs["limits"] as JsonObject);

        var selectionId = Guid.NewGuid().ToString();
        var results = new JsonArray();
        foreach (int rows in rowChoices.Distinct())
        {
            if (results.Count >= maximum) break;
            int tubes = Math.Max(2, (int)(height / TubePitchMm));
            double ua = Ua(face, flow, rows, resistance);
            var first = Solve(duties[primary], rows, tubes, width, face, flow, cAir, ua, fluid, null);
            var outcomes = new Dictionary<string, Outcome> { [primary] = first };
            // Changeover: both duties share the air flow and the medium flow of the primary duty.
            if (mode == "changeover") { var other = primary == "cooling" ? "heating" : "cooling"; outcomes[other] = Solve(duties[other], rows, tubes, width, face, flow, cAir, ua, fluid, first.MediumRate); }
            int circuits = Circuits(first.Flow, tubes);
            var product = Product(series, mode, side, round, width, height, rows, circuits, flow, face, first, duties, outcomes, primary, families[series], selectionId, basePath, inputs);
            if (mode == "changeover" && (string)inputs["selection_policy"] == "require_both" && !(bool)product["meets_both_duties"]) continue;
            results.Add(product);
        }
        return new JsonObject
        {
            ["schema_version"] = "1.1", ["selection_id"] = selectionId, ["status"] = results.Count > 0 ? "matched" : "no_match",
            ["inputs"] = inputs.DeepClone(),
            ["source"] = new JsonObject { ["calculated_at"] = DateTimeOffset.UtcNow.ToString("o"), ["api_version"] = "1.3-stand-in" },
            ["results"] = results
        };
    }

    static double OutletRatio(double t, double p) => Ratio(0.95 * Saturation(t), p);

    /// <summary>The capacity the target asks for, with the sensible part for cooling.</summary>
    static void Require(Duty d, double p, double mass, double cAir)
    {
        bool heating = d.MediumIn > d.AirIn;
        d.WaterIn = Ratio(d.RhIn / 100 * Saturation(d.AirIn), p);
        double Total(double outlet, out double sensible)
        {
            sensible = cAir * Math.Abs(outlet - d.AirIn);
            return heating ? sensible : sensible + mass * Math.Max(0, d.WaterIn - OutletRatio(outlet, p)) * Latent;
        }
        if ((string)d.Target["kind"] == "power")
        {
            double power = Number(d.Target, "value_kw");
            if (heating) { d.Required = d.Sensible = power; return; }
            // The outlet temperature whose total cooling equals the asked power, by bisection.
            double low = d.MediumIn, high = d.AirIn;
            for (int i = 0; i < 60; i++) { double mid = (low + high) / 2; if (Total(mid, out _) > power) low = mid; else high = mid; }
            d.Required = Total((low + high) / 2, out d.Sensible);
            return;
        }
        double target = Number(d.Target, "value_c");
        if (heating ? target <= d.AirIn : target >= d.AirIn) throw new ArgumentException("doeltemperatuur ligt aan de verkeerde kant van de intrede");
        d.Required = Total(target, out d.Sensible);
    }

    static double Ua(double face, double flow, int rows, double resistance)
    {
        double velocity = flow / 3600 / face, air = 60 * Math.Pow(Math.Max(velocity, 0.1) / 2.5, 0.6);
        return face * 30 * rows / (1 / air + resistance) / 1000;
    }

    static double Effectiveness(double ua, double cMin, double cMax)
    {
        double ntu = ua / cMin, cr = cMin / cMax;
        return Math.Abs(1 - cr) < 1e-9 ? ntu / (1 + ntu) : (1 - Math.Exp(-ntu * (1 - cr))) / (1 - cr * Math.Exp(-ntu * (1 - cr)));
    }

    static int Circuits(double litresPerHour, int tubes) =>
        Math.Clamp((int)Math.Round(litresPerHour / 1000 / 3600 / (Math.PI * TubeDiameter * TubeDiameter / 4)), 1, tubes);

    static Outcome Solve(Duty d, int rows, int tubes, double widthMm, double face, double flow, double cAir, double ua, Medium fluid, double? sharedRate)
    {
        var o = new Outcome { Velocity = flow / 3600 / face };
        double span = Math.Abs(d.AirIn - d.MediumIn), shr = d.Required > 0 ? d.Sensible / d.Required : 1;
        // The wet coil carries latent heat too: the air side's capacity rate grows by 1/SHR.
        double cAirEffective = cAir / shr;
        double Capacity(double rate, double surface) => Effectiveness(surface, Math.Min(cAirEffective, rate), Math.Max(cAirEffective, rate)) * Math.Min(cAirEffective, rate) * span;
        double rateFound;
        if (sharedRate is double shared) rateFound = shared;
        else if (d.MediumOut is double outlet)
        {
            if ((d.MediumIn > d.AirIn) == (outlet >= d.MediumIn)) throw new ArgumentException("mediumuittrede ligt aan de verkeerde kant van de intrede");
            rateFound = d.Required / Math.Abs(d.MediumIn - outlet);
        }
        else
        {
            // Solved outlet: the smallest medium flow with which the coil meets the target while
            // keeping the asked surface reserve.
            double reserved = 1 + Number(d.Limits, "surface_reserve_min_percent", 0) / 100, low = 1e-4, high = cAirEffective * 50;
            if (Capacity(high, ua / reserved) < d.Required) rateFound = cAirEffective * 4;
            else { for (int i = 0; i < 80; i++) { double mid = (low + high) / 2; if (Capacity(mid, ua / reserved) >= d.Required) high = mid; else low = mid; } rateFound = high; }
        }
        double available = Capacity(rateFound, ua);
        o.MediumRate = rateFound;
        o.Capacity = sharedRate != null ? available : Math.Min(available, d.Required);
        o.Meets = available >= d.Required * 0.999;
        o.Margin = d.Required > 0 ? (available / d.Required - 1) * 100 : 0;
        double cMin = Math.Min(cAirEffective, rateFound), cMax = Math.Max(cAirEffective, rateFound), needed = d.Required / (cMin * span);
        double cr = cMin / cMax, ntu = needed >= 1 ? double.PositiveInfinity : Math.Abs(1 - cr) < 1e-9 ? needed / (1 - needed) : Math.Log((1 - needed * cr) / (1 - needed)) / (1 - cr);
        o.Reserve = (ua / (ntu * cMin) - 1) * 100;
        bool heating = d.MediumIn > d.AirIn;
        o.Sensible = o.Capacity * shr;
        o.AirOut = d.AirIn + (heating ? 1 : -1) * o.Sensible / cAir;
        double pressure = 101325, waterOut = heating ? d.WaterIn : d.WaterIn - (o.Capacity - o.Sensible) / Latent / (cAir / CpAir);
        o.RhOut = Math.Min(100, waterOut * pressure / (0.622 + waterOut) / Saturation(o.AirOut) * 100);
        o.Condensate = (o.Capacity - o.Sensible) / Latent * 3600;
        o.MediumOut = d.MediumIn + (heating ? -1 : 1) * o.Capacity / rateFound;
        o.Flow = rateFound / (fluid.Density * fluid.Cp) * 1000 * 3600;
        int circuits = Circuits(o.Flow, tubes);
        double tubeVelocity = o.Flow / 1000 / 3600 / circuits / (Math.PI * TubeDiameter * TubeDiameter / 4);
        o.Reynolds = fluid.Density * tubeVelocity * TubeDiameter / fluid.Viscosity;
        double friction = o.Reynolds < 2300 ? 64 / Math.Max(o.Reynolds, 1) : 0.316 * Math.Pow(o.Reynolds, -0.25);
        double length = Math.Max(1.0, tubes * rows / (double)circuits) * widthMm / 1000;
        o.MediumDrop = friction * length / TubeDiameter * fluid.Density * tubeVelocity * tubeVelocity / 2 / 1000;
        o.AirDrop = rows * 2.2 * Math.Pow(o.Velocity, 1.5);
        var l = d.Limits;
        o.Meets &= o.AirDrop <= Number(l, "air_pressure_drop_max_pa", 50) && o.MediumDrop <= Number(l, "medium_pressure_drop_max_kpa", 30)
            && o.Velocity >= Number(l, "air_velocity_min_m_s", 0.5) && o.Velocity <= Number(l, "air_velocity_max_m_s", 5)
            && o.Reynolds >= Number(l, "reynolds_min", 0) && o.Reserve >= Number(l, "surface_reserve_min_percent", 0) - 0.01;
        return o;
    }

    static double R(double v, int digits = 2) => Math.Round(v, digits);
    static JsonObject Performance(Duty d, Outcome o, double flow) => new()
    {
        ["capacity_kw"] = R(o.Capacity, 3), ["sensible_capacity_kw"] = R(o.Sensible, 3), ["latent_capacity_kw"] = R(o.Capacity - o.Sensible, 3),
        ["air_inlet_temperature_c"] = d.AirIn, ["air_outlet_temperature_c"] = R(o.AirOut), ["air_inlet_relative_humidity_percent"] = d.RhIn,
        ["air_outlet_relative_humidity_percent"] = R(o.RhOut, 1), ["air_flow_m3_h"] = flow, ["total_air_pressure_drop_pa"] = R(o.AirDrop, 1),
        ["medium_inlet_temperature_c"] = d.MediumIn, ["medium_outlet_temperature_c"] = R(o.MediumOut), ["medium_flow_l_h"] = R(o.Flow, 1),
        ["medium_pressure_drop_kpa"] = R(o.MediumDrop), ["condensate_kg_h"] = R(o.Condensate), ["surface_reserve_percent"] = R(o.Reserve, 1),
        ["air_velocity_m_s"] = R(o.Velocity), ["reynolds"] = Math.Round(o.Reynolds)
    };

    static JsonObject Mapping(string name, string unit, JsonNode value) => new() { ["name"] = name, ["unit"] = unit, ["value"] = value };

    static JsonObject Product(string series, string mode, string side, bool round, double width, double height, int rows, int circuits, double flow, double face,
        Outcome first, Dictionary<string, Duty> duties, Dictionary<string, Outcome> outcomes, string primary, Family family, string selectionId, string basePath, JsonObject inputs)
    {
        bool cooler = mode != "heater", left = side == "left";
        string size = round ? width.ToString(Invariant) : width.ToString(Invariant) + "x" + height.ToString(Invariant);
        string code = series + "-" + size + "-" + rows + "R-" + circuits + "C-" + (left ? "L" : "R");
        double casing = (cooler ? 150 : 100) + 25 * rows, water = first.Flow < 500 ? 15 : first.Flow < 1500 ? 20 : first.Flow < 3500 ? 25 : 32;
        double transverse, depth, casingHeight;
        var mappings = new JsonArray();
        if (round)
        {
            transverse = width + 100 + (series == "CC-W" ? 45 : 0); casingHeight = width + 60; depth = casing + 90;
            mappings.Add(Mapping("GP_Duct_Used_Size", "mm", width)); mappings.Add(Mapping("GP_Plenum_B", "mm", width + 100)); mappings.Add(Mapping("GP_Plenum_H", "mm", width + 60));
        }
        else
        {
            transverse = width + 100 + 30 + (series == "ACK" ? 45 : 0); casingHeight = height + 60; depth = casing + 10;
            mappings.Add(Mapping("GP_Duct_Width", "mm", width)); mappings.Add(Mapping("GP_Duct_Height", "mm", height));
            mappings.Add(Mapping("GP_Flange_Height", "mm", 30)); mappings.Add(Mapping("GP_Length_Y", "mm", 100));
        }
        mappings.Add(Mapping("GP_Rows", "count", rows)); mappings.Add(Mapping("GP_Circuits", "count", circuits));
        mappings.Add(Mapping("GP_Plenum_L", "mm", casing)); mappings.Add(Mapping("NLRS_P_c01_diameter", "mm", water));
        mappings.Add(Mapping("GP_Connection_Left", "bool", left ? 1 : 0));
        mappings.Add(Mapping("GP_Use_Manual_Airflow", "bool", 1)); mappings.Add(Mapping("GP_Manual_Airflow", "m3_h", flow)); mappings.Add(Mapping("GP_Air_Flow", "m3_h", flow));
        mappings.Add(Mapping("GP_Selection_Id", "text", selectionId)); mappings.Add(Mapping("GP_Product_Code", "text", code));
        mappings.Add(Mapping("GP_Connection_Side", "text", side)); mappings.Add(Mapping("GP_Medium", "text", (string)inputs["medium"]["preset"]));
        mappings.Add(Mapping("GP_Capacity", "kW", R(first.Capacity, 3))); mappings.Add(Mapping("GP_Air_Outlet_Temperature", "C", R(first.AirOut)));
        mappings.Add(Mapping("GP_Medium_Flow", "l_h", R(first.Flow, 1))); mappings.Add(Mapping("GP_Air_Pressure_Drop", "Pa", R(first.AirDrop, 1)));
        mappings.Add(Mapping("GP_Medium_Pressure_Drop", "kPa", R(first.MediumDrop)));
        var product = new JsonObject
        {
            ["product_code"] = code, ["family"] = series, ["rows"] = rows, ["circuits"] = circuits,
            ["warnings"] = new JsonArray(),
            ["connections"] = new JsonObject { ["water"] = "DN" + water, ["material"] = "koper/aluminium", ["thread_standard"] = "ISO 228-1" },
            ["weight"] = R(5 + face * rows * 6, 1),
            ["dimensions"] = new JsonObject { ["length_mm"] = transverse, ["width_mm"] = depth, ["height_mm"] = casingHeight },
            ["duct"] = round ? new JsonObject { ["shape"] = "round", ["diameter_mm"] = width } : new JsonObject { ["shape"] = "rectangular", ["width_mm"] = width, ["height_mm"] = height },
            ["documents"] = new JsonObject { ["datasheet_url"] = basePath + "selections/" + selectionId + "/datasheet?product_code=" + Uri.EscapeDataString(code) }
        };
        if (cooler && first.Velocity > 2.5)
            product["warnings"].AsArray().Add("High coil face air velocity: " + first.Velocity.ToString("0.0#", Invariant) + " m/s; recommended maximum 2.5 m/s. Condensate may be carried into the duct during wet cooling. Reduce airflow or choose a larger unit.");
        if (mode == "changeover")
        {
            var judged = new JsonObject();
            foreach (var name in new[] { "cooling", "heating" })
            {
                judged[name] = new JsonObject { ["meets_requirements"] = outcomes[name].Meets, ["performance"] = Performance(duties[name], outcomes[name], flow), ["target_margin_percent"] = R(outcomes[name].Margin, 1) };
                string prefix = name == "cooling" ? "GP_Cooling_" : "GP_Heating_";
                mappings.Add(Mapping(prefix + "Capacity", "kW", R(outcomes[name].Capacity, 3))); mappings.Add(Mapping(prefix + "Air_Outlet_Temperature", "C", R(outcomes[name].AirOut)));
            }
            product["duties"] = judged;
            product["meets_both_duties"] = outcomes.Values.All(o => o.Meets);
            product["meets_requirements"] = outcomes[primary].Meets;
            mappings.Add(Mapping("GP_Selection_Mode", "text", "changeover")); mappings.Add(Mapping("GP_Performance_Duty", "text", primary)); mappings.Add(Mapping("GP_Primary_Duty", "text", primary));
        }
        else
        {
            product["performance"] = Performance(duties[primary], first, flow);
            product["meets_requirements"] = first.Meets;
            product["target_margin_percent"] = R(first.Margin, 1);
        }
        bool fits = round ? width >= 100 && width <= 800 : width >= 200 && width <= 2000 && height >= 150 && height <= 1200;
        product["bim"] = fits
            ? new JsonObject
            {
                ["status"] = "accepted_geometry", ["sha256"] = family.Sha256, ["release"] = family.Release, ["download_url"] = basePath + "families/" + family.Sha256,
                ["type_name"] = series + " " + size, ["license"] = "Evaluatiemodel", ["parameters"] = mappings,
                ["mechanical_dimensions"] = new JsonObject { ["water_dn_mm"] = water, ["casing_depth_mm"] = casing, ["flange_mm"] = round ? 0 : 30, ["transverse_width_mm"] = transverse, ["airflow_depth_mm"] = depth, ["height_mm"] = casingHeight }
            }
            : new JsonObject { ["status"] = "unavailable", ["unavailable_reason"] = "size_out_of_range", ["release"] = family.Release };
        return product;
    }
}
