/*
 * Hooks the mod into the MelonLoader lifecycle. Initialization checks the host executable and game
 * layout, reads settings, opens the log, builds the Bridge and starts the event socket on a
 * background task. Each frame then refreshes the Steam online check at most once a second, polls
 * the two hotkeys and drains queued actions on the game thread. Scene changes cancel queued
 * actions, and shutdown cancels them too and stops the socket task.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MelonLoader;

[assembly: MelonInfo(typeof(Sydania.Bills.BillsMod), "TT Interactive", "1.0.0", "Sydania")]

namespace Sydania.Bills;

public sealed class BillsMod : MelonMod
{
    private Bridge? bridge;
    private CancellationTokenSource? stop;
    private Task? connection;
    private RollingLog? log;
    /// <summary>
    /// Windows virtual-key codes for the two hotkeys; the two bools below hold each key's state
    /// from the previous frame so Pressed can detect edges.
    /// </summary>
    private int testKey;
    private int panicKey;
    private bool testWasDown;
    private bool panicWasDown;
    /// <summary>
    /// Tick count at or after which OnUpdate polls Steam again; it starts at zero, so the first
    /// frame always polls.
    /// </summary>
    private long nextConnectionCheck;

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    public override void OnInitializeMelon()
    {
        string process = Environment.ProcessPath ?? "";
        // Any other host process leaves bridge null, which makes OnUpdate return at once.
        if (!string.Equals(Path.GetFileName(process), "ShredABillion.exe", StringComparison.OrdinalIgnoreCase)) return;
        string gameDirectory = Path.GetDirectoryName(process)!;
        string dataDirectory = Path.Combine(gameDirectory, "UserData", "ValvoDex");
        string configPath = Path.Combine(dataDirectory, "sydania-bills.cfg");
        // A missing config parses an empty line list, so every setting keeps its default.
        Settings initialSettings = Settings.Parse(File.Exists(configPath) ? File.ReadAllLines(configPath) : []);
        log = new RollingLog(Path.Combine(dataDirectory, "sydania-bills.log"), initialSettings.LogLevel);
        if (!initialSettings.Enabled) { log.Write("Disabled in config."); return; }
        if (!File.Exists(Path.Combine(gameDirectory, "GameAssembly.dll"))
            || !Directory.Exists(Path.Combine(gameDirectory, "ShredABillion_Data", "il2cpp_data")))
        {
            log.Write("Unsupported game layout. This build requires the full Windows IL2CPP player.");
            return;
        }
        if (!File.Exists(configPath)) log.Write("Config missing. Using built-in defaults.");
        var game = new GameWallet(log.Debug);
        // Runs before the bridge exists, so an online session already present at load is recorded
        // before any gift can arrive.
        SteamSolo.ObserveConnection();
        bridge = new Bridge(initialSettings, game, log.Write);
        testKey = FunctionKey(initialSettings.TestKey);
        panicKey = FunctionKey(initialSettings.PanicKey);
        var socket = new EventSocket(initialSettings.Url, bridge.Receive, log.Write);
        stop = new CancellationTokenSource();
        CancellationToken token = stop.Token;
        // The socket loop runs off the game thread and only queues work through Bridge.Receive;
        // game changes wait for Drain in OnUpdate.
        connection = Task.Run(() => socket.RunAsync(token));
        log.Write($"TT Interactive ready. Gift={initialSettings.GiftName}, bills={initialSettings.Bills}, " +
                  $"test={initialSettings.TestKey}, panic={initialSettings.PanicKey}.");
    }

    public override void OnUpdate()
    {
        if (bridge is null) return;
        long now = Environment.TickCount64;
        if (now >= nextConnectionCheck)
        {
            SteamSolo.ObserveConnection();
            nextConnectionCheck = now + 1000;
        }
        bool test = Pressed(testKey, ref testWasDown);
        bool panic = Pressed(panicKey, ref panicWasDown);
        if (test || panic)
        {
            // Key state is read globally, so a press only counts while this process owns the
            // foreground window.
            GetWindowThreadProcessId(GetForegroundWindow(), out uint foreground);
            if (foreground == Environment.ProcessId)
            {
                // Panic wins over Test on the same frame and skips the drain, since the queue has
                // just been emptied.
                if (panic) { bridge.Panic(); return; }
                if (test) bridge.Test();
            }
        }
        // Runs every frame, even when no key was pressed, to execute whatever gifts or the test
        // key queued.
        bridge.Drain();
    }

    public override void OnSceneWasLoaded(int index, string name) => SceneChanged(name);
    public override void OnSceneWasUnloaded(int index, string name) => SceneChanged(name);

    private void SceneChanged(string scene)
    {
        log?.Debug("Scene change: " + scene);
        bridge?.ClearPending();
    }

    public override void OnDeinitializeMelon()
    {
        bridge?.ClearPending();
        bridge = null;
        if (stop is null) return;
        // The local copy lets the continuation dispose the source after the socket task finishes,
        // even though the field is cleared below.
        CancellationTokenSource source = stop;
        source.Cancel();
        if (connection is not null)
            _ = connection.ContinueWith(_ => source.Dispose(), TaskScheduler.Default);
        stop = null;
    }

    /// <summary>
    /// 0x70 is the Windows virtual-key code for F1, so "F8" gives 0x70 + 8 - 1 = 0x77. Settings
    /// only let F1 to F12 through.
    /// </summary>
    private static int FunctionKey(string name) =>
        0x70 + int.Parse(name[1..], CultureInfo.InvariantCulture) - 1;

    private static bool Pressed(int key, ref bool wasDown)
    {
        // The high bit of GetAsyncKeyState means the key is down now. The result is true only on
        // the up-to-down transition, so holding a key fires once.
        bool down = (GetAsyncKeyState(key) & 0x8000) != 0;
        bool pressed = down && !wasDown;
        wasDown = down;
        return pressed;
    }
}
