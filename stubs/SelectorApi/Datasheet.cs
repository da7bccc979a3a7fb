// Part of the selector API stand-in: a one-page PDF datasheet written from the selection and product.
using System.Text;
using System.Text.Json.Nodes;

static class Datasheet
{
    public static byte[] Make(JsonObject selection, JsonObject product, bool dutch)
    {
        var lines = new List<string>
        {
            (dutch ? "GP Technics kanaalbatterij " : "GP Technics duct coil ") + (string)product["product_code"],
            (dutch ? "Selectie: " : "Selection: ") + (string)selection["selection_id"],
            (dutch ? "Berekend: " : "Calculated: ") + (string)selection["source"]["calculated_at"],
            (dutch ? "Rijen / circuits: " : "Rows / circuits: ") + product["rows"] + " / " + product["circuits"]
        };
        var performance = product["performance"] ?? product["duties"]?[(string)selection["inputs"]["primary_duty"]]?["performance"];
        foreach (var item in performance?.AsObject() ?? new JsonObject()) lines.Add(item.Key + ": " + item.Value);
        var content = new StringBuilder("BT /F1 10 Tf 50 800 Td 14 TL\n");
        foreach (var line in lines) content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        content.Append("ET");
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Length " + Encoding.ASCII.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++) { offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString())); pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
        int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
        pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
