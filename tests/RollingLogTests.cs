/*
 * Checks RollingLog's level filter, its one-line entries and its rollover into a .1 backup, with
 * each test writing under a fresh temporary folder.
 */
namespace Sydania.Bills.Tests;

public class RollingLogTests
{
    private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sydania-bills.log");

    [Fact]
    public void DebugLinesOnlyAtDebugLevelAndOneLinePerEntry()
    {
        new RollingLog(path, "info").Debug("hidden");
        var log = new RollingLog(path, "debug");
        log.Debug("shown");
        // CR and LF each become a space, which is why the entry has two spaces.
        log.Write("two\r\nlines");
        string[] lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" DEBUG shown", lines[0]);
        Assert.EndsWith(" two  lines", lines[1]);
    }

    [Fact]
    public void RollsOverToBackupPastOneMebibyte()
    {
        var log = new RollingLog(path, "info");
        string entry = new('x', 4000);
        // 300 entries of 4000 characters pass 1 MiB and force a rollover; the backup ends just
        // below 1 MiB, and no entry is lost between the two files.
        for (int index = 0; index < 300; index++) log.Write(entry);
        long rolled = new FileInfo(path + ".1").Length;
        Assert.InRange(rolled, 1024 * 1024 - 4100, 1024 * 1024);
        Assert.Equal(300, File.ReadLines(path + ".1").Count() + File.ReadLines(path).Count());
    }
}
