/*
 * Resolves the folders the IC desktop uses: the bundled Payload folder beside the app, a per-user
 * data folder and its subfolders, and the shipped instance library.
 */
namespace VALNOTRA.Desktop.Ic;

public static class IcDesktopPaths
{
    public const string UserDirEnv = "YS_USER_DIR";
    public static readonly string BradetroUiRelative = Path.Combine("Scripts", "Bradetro", "EQ2", "UI");

    public static string DefaultPayloadDir => Path.Combine(AppContext.BaseDirectory, "Payload");

    public static string UserDataDir()
    {
        // Reads the override variable and the local application data folder on every call, so
        // changes to either take effect on the next lookup.
        return UserDataDir(Environment.GetEnvironmentVariable(UserDirEnv), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    /// <summary>
    /// The environment value wins: it is trimmed of whitespace and quotes, then made absolute. Next
    /// comes LocalApplicationData\GarteTro\UserData. Last comes Payload\UserData beside the app.
    /// </summary>
    public static string UserDataDir(string env, string local)
    {
        if (!string.IsNullOrWhiteSpace(env)) return Path.GetFullPath(env.Trim().Trim('"'));
        if (!string.IsNullOrWhiteSpace(local)) return Path.GetFullPath(Path.Combine(local, "GarteTro", "UserData"));
        return Path.Combine(DefaultPayloadDir, "UserData");
    }

    public static void MigrateUserFolders(Action<string> log)
    {
        VALNOTRA.API.Paths.BradetroFolders.MigrateUserData(UserDataDir(), log);
    }

    /// <summary>
    /// This is re-resolved on each call through UserDataDir.
    /// </summary>
    public static string UserInstancesDir() => Path.Combine(UserDataDir(), "Instances");

    public static string ShippedInstancesDir(string payloadDir)
    {
        // When the library reports no root, "" is returned.
        return VALNOTRA.Bradetro.Ic.YsInstanceLibrary.Root(payloadDir) ?? "";
    }

    /// <summary>
    /// A null payload folder falls back to DefaultPayloadDir.
    /// </summary>
    public static string BradetroUiDir(string payloadDir) =>
        Path.Combine(payloadDir ?? DefaultPayloadDir, BradetroUiRelative);
}
