/*
 * Checks the input verifier against the add-in's example requests. Each test builds a fresh
 * temporary root with empty verification and examples folders and fills examples. It then runs
 * InputVerifier.Run on that root and inspects either the JSON report written under verification or
 * the exception thrown. Paths finds the repository by walking up from the test output directory
 * until a CalroRo.RevitSelector folder appears.
 */
using System.Text.Json;
using Xunit;

public class InputVerifierTests
{
    [Fact]
    public void EveryExampleRequestRoundTripsThroughTheSelectorWindow()
    {
        var root = Path.Combine(Path.GetTempPath(), "calroro-inputs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "verification"));
        Directory.CreateDirectory(Path.Combine(root, "examples"));
        // Only files ending in -request.json are copied, so the report's checked_examples must
        // equal exactly this count.
        var examples = Directory.GetFiles(Path.Combine(Paths.Addin, "examples"), "*-request.json");
        foreach (var file in examples) File.Copy(file, Path.Combine(root, "examples", Path.GetFileName(file)));

        InputVerifier.Run(root);

        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "verification", "input-test-report.json")));
        Assert.True(report.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(examples.Length, report.RootElement.GetProperty("checked_examples").GetInt32());
    }

    [Fact]
    public void AValueOutsideTheControlsRangeIsRefused()
    {
        var root = Path.Combine(Path.GetTempPath(), "calroro-inputs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "verification"));
        Directory.CreateDirectory(Path.Combine(root, "examples"));
        var text = File.ReadAllText(Path.Combine(Paths.Addin, "examples", "cooler-rectangular-left-request.json")).Replace("\"flow_m3_h\": 1500", "\"flow_m3_h\": 250000");
        File.WriteAllText(Path.Combine(root, "examples", "too-much-air-request.json"), text);
        // Assert.Throws requires exactly Exception, not a subclass, and the offending file name
        // must appear in the inner exception's message.
        var error = Assert.Throws<Exception>(() => InputVerifier.Run(root));
        Assert.Contains("too-much-air-request.json", error.InnerException.Message);
    }
}

static class Paths
{
    /// <summary>The repository root, found upwards from the test output.</summary>
    public static string Root
    {
        get
        {
            var directory = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "CalroRo.RevitSelector"))) directory = Path.GetDirectoryName(directory);
            return directory;
        }
    }
    public static string Addin => Path.Combine(Root, "CalroRo.RevitSelector");
}
