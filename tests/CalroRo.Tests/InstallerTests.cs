/*
 * Runs the built Setup.exe under mono with --self-test and a temporary result path, and requires
 * it to exit with code 0 within two minutes. It then reads the JSON it wrote and expects passed
 * true with exactly eight entries in checks.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void SelfTestPassesEveryCheckOnTheEmbeddedPayload()
    {
        var result = Path.Combine(Path.GetTempPath(), "calroro-setup-" + Guid.NewGuid().ToString("N") + ".json");
        var setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + setup + "\" --self-test \"" + result + "\"") { UseShellExecute = false }))
        {
            Assert.True(process.WaitForExit(120000));
            Assert.Equal(0, process.ExitCode);
        }
        using var report = JsonDocument.Parse(File.ReadAllText(result));
        Assert.True(report.RootElement.GetProperty("passed").GetBoolean());
        Assert.Equal(8, report.RootElement.GetProperty("checks").GetArrayLength());
    }
}
