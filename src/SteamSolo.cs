/*
 * Gates bill delivery on Steam reporting this process as the expected app running offline. It
 * finds the game's already-loaded Steamworks library, binds flat API exports by name, checks that
 * a Steam user exists and the app id matches, and then asks whether the user is logged on. An
 * online result is kept in a static flag for the rest of the process, so later checks refuse even
 * after the session goes offline.
 */
using System.Runtime.InteropServices;

namespace Sydania.Bills;

internal static class SteamSolo
{
    private const uint FullGame = 5472080;
    /// <summary>
    /// Once set it is never cleared in this process.
    /// </summary>
    private static bool observedOnline;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint ApplicationId(IntPtr utils);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Interface();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] private delegate bool LoggedOn(IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int UserHandle();
    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr GetModuleHandleW(string fileName);

    /// <summary>
    /// Called periodically only to update observedOnline; the reason text is discarded.
    /// </summary>
    internal static void ObserveConnection() => CanDeliver(out _);

    internal static bool CanDeliver(out string reason)
    {
        if (observedOnline) { reason = "Steam was online in this process. Restart the game in Steam Offline Mode for solo play."; return false; }
        string? gameDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        if (string.IsNullOrEmpty(gameDirectory) || !OperatingSystem.IsWindows() || !Environment.Is64BitProcess)
        { reason = "The full Windows x64 game is required."; return false; }
        // GetModuleHandleW only finds a module that is already loaded, so zero means the game has
        // not loaded its Steam library yet.
        IntPtr module = GetModuleHandleW(Path.Combine(gameDirectory, "ShredABillion_Data", "Plugins", "x86_64", "steam_api64.dll"));
        if (module == IntPtr.Zero) { reason = "The game's Steamworks library is not loaded."; return false; }
        // Tries two utils interface versions; any missing export rejects delivery.
        Interface? utilities = Export<Interface>(module, "SteamAPI_SteamUtils_v011")
            ?? Export<Interface>(module, "SteamAPI_SteamUtils_v010");
        Interface? user = Export<Interface>(module, "SteamAPI_SteamUser_v023");
        ApplicationId? applicationId = Export<ApplicationId>(module, "SteamAPI_ISteamUtils_GetAppID");
        LoggedOn? loggedOn = Export<LoggedOn>(module, "SteamAPI_ISteamUser_BLoggedOn");
        UserHandle? userHandle = Export<UserHandle>(module, "SteamAPI_GetHSteamUser");
        if (utilities is null || user is null || applicationId is null || loggedOn is null || userHandle is null)
        { reason = "Unsupported Steamworks interface version."; return false; }
        // A zero user handle means Steam has not set up a user for the game yet.
        if (userHandle() == 0) { reason = "The game has not initialised its Steam user."; return false; }
        IntPtr utils = utilities();
        IntPtr steamUser = user();
        if (utils == IntPtr.Zero || steamUser == IntPtr.Zero) { reason = "Steam has not provided the game's user and app interfaces."; return false; }
        if (applicationId(utils) != FullGame) { reason = "Steam did not identify the full game as app 5472080."; return false; }
        observedOnline = loggedOn(steamUser);
        if (observedOnline) { reason = "Online session ownership cannot be verified. Start a solo run in Steam Offline Mode."; return false; }
        reason = "";
        return true;
    }

    /// <summary>
    /// Returns null when the export is absent instead of throwing.
    /// </summary>
    private static T? Export<T>(IntPtr module, string name) where T : Delegate =>
        NativeLibrary.TryGetExport(module, name, out IntPtr pointer)
            ? Marshal.GetDelegateForFunctionPointer<T>(pointer) : null;
}
