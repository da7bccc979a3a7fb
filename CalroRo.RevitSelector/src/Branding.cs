using System.Drawing;

namespace CalroRo.RevitSelector;

/// <summary>
/// The GP Technics images ship in the assets folder beside the add-in assembly.
/// </summary>
public static class Branding
{
    public static string PathFor(string file) => Path.Combine(Path.GetDirectoryName(typeof(Branding).Assembly.Location)!, "assets", file);

    /// <summary>
    /// Copied into a new Bitmap so the file is not held open while Revit shows the image.
    /// </summary>
    public static Image RibbonImage(string file)
    {
        using var stream = new MemoryStream(File.ReadAllBytes(PathFor(file)));
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    public static Image DrawingLogo() => RibbonImage("gp-technics-logo.png");
}
