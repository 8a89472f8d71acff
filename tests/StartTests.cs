/*
 * Launches the built executable with the mod from a fresh temporary folder, types key names and
 * commands into its standard input, and reads back the log file the mod wrote. Each test writes
 * its own config, so the checks depend only on that config and the typed lines.
 */
using System.Diagnostics;

namespace Sydania.Bills.Tests;

// Starts the game stand-in with the mod in a copy of its folder, as a player would.
public class StartTests
{
    private static string Run(string config, params string[] typed)
    {
        // Maps the test build's output path onto the stubs project, so the configuration and
        // framework subfolders match.
        string built = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("stubs", "ShredABillion", "bin"));
        string game = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(game, "ShredABillion_Data", "il2cpp_data"));
        Directory.CreateDirectory(Path.Combine(game, "UserData", "ValvoDex"));
        foreach (string file in Directory.GetFiles(built)) File.Copy(file, Path.Combine(game, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(game, "UserData", "ValvoDex", "sydania-bills.cfg"), config);
        using Process process = Process.Start(new ProcessStartInfo(Path.Combine(game, "ShredABillion.exe"))
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        foreach (string line in typed) process.StandardInput.WriteLine(line);
        // Closing standard input ends the typed session, which lets the process quit within the
        // 20-second wait.
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(20_000));
        return File.ReadAllText(Path.Combine(game, "UserData", "ValvoDex", "sydania-bills.log"));
    }

    [Fact]
    public void StartsWithTheConfigAndRunsTheTestKey()
    {
        // F2 runs the configured test key at 3 bills, F9 is the default panic key, and load Main
        // changes the scene.
        string log = Run("gift_name=Lion\nbills=3\ntest_key=F2\nurl=ws://localhost:9/\n", "F2", "F9", "load Main");
        Assert.Contains("TT Interactive ready. Gift=Lion, bills=3, test=F2, panic=F9.", log);
        Assert.Contains("Action (test key, 3 bills): Skipped: The full Windows x64 game is required.", log);
        Assert.Contains("Panic: cancelled 0 queued action(s).", log);
        // The scene load and the quit each drop the queue.
        Assert.Equal(2, log.Split("Session change: cancelled 0 queued action(s).").Length - 1);
    }

    [Fact]
    public void StopsWhenDisabled()
    {
        Assert.Contains("Disabled in config.", Run("enabled=false\n", "F8"));
    }
}
