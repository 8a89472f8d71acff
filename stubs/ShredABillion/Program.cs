// Stand-in for the game ShredABillion.exe with MelonLoader inside it: it creates the mod from its
// MelonInfo as the loader does, runs OnUpdate as frames about 60 times a second, and turns each
// typed line into a function key press (F1-F12), a scene event ("load NAME", "unload NAME") or
// "quit" (also at end of input).
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using MelonLoader;

var info = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Sydania.Bills.dll")).GetCustomAttribute<MelonInfoAttribute>()!;
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
Console.WriteLine($"Loading {info.Name}.");
mod.OnInitializeMelon();
var lines = new ConcurrentQueue<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) lines.Enqueue(line.Trim());
    lines.Enqueue("quit");
}) { IsBackground = true }.Start();
while (true)
{
    // One typed line per frame, as a player types between frames.
    if (lines.TryDequeue(out string? line))
    {
        string[] words = line.Split(' ', 2);
        if (line == "quit") { mod.OnDeinitializeMelon(); return; }
        if (words[0] == "load" && words.Length == 2) mod.OnSceneWasLoaded(-1, words[1]);
        else if (words[0] == "unload" && words.Length == 2) mod.OnSceneWasUnloaded(-1, words[1]);
        else if (line.Length > 1 && line[0] == 'F' && int.TryParse(line[1..], out int key) && key is >= 1 and <= 12)
            Native.PressKey(0x70 + key - 1);
        else Console.WriteLine("Type F1-F12, load NAME, unload NAME or quit.");
    }
    mod.OnUpdate();
    Thread.Sleep(16);
}

static class Native
{
    [DllImport("user32.dll")] internal static extern void PressKey(int key);
}
