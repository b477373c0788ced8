/*
 * Tests how the runner handles its command line and its start-up failures. Each test starts the
 * built runner under Mono in a fresh folder and checks the exit code it returns.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void WrongArgumentCountPrintsUsageAndWritesNothing()
    {
        Runner runner = new Runner();
        var result = runner.Start(runner.PathOf("request.json"), runner.PathOf("result.json"));
        // Only two of the three required arguments are passed, so the runner exits with code 2 and
        // writes no result file.
        Assert.Equal(2, result.Item1);
        Assert.Contains("usage: DwsimRunner request.json result.json DWSIM_HOME", result.Item2);
        Assert.False(File.Exists(runner.PathOf("result.json")));
    }

    [Fact]
    public void HomeWithoutAutomationAssemblyWritesFailure()
    {
        Runner runner = new Runner();
        // The test's own empty folder is used as DWSIM_HOME, so the automation assembly can't be
        // found there.
        var result = runner.Run(new { action = "catalog" }, runner.Folder);
        Assert.Equal(1, result.Item1);
        Assert.Equal(false, result.Item2["solved"]);
        Assert.Contains("DWSIM.Automation.dll", (string)result.Item2["error"]);
    }

    [Fact]
    public void RelativeRequestPathIsReadFromTheStartFolder()
    {
        Runner runner = new Runner();
        File.WriteAllText(runner.PathOf("request.json"), "{\"action\": \"catalog\"}");
        // Start sets the working folder to the test folder, so the relative request and result
        // paths are resolved there.
        Assert.Equal(0, runner.Start("request.json", "result.json", Runner.Home).Item1);
        Assert.True(File.Exists(runner.PathOf("result.json")));
    }
}
