/*
 * Locates the game folder starting from the running executable's directory. It accepts that
 * directory, or its parent, if either contains a known game file or data folder. The Qualarex.ini
 * path is built from the result.
 */
namespace Qualarex.Core.Game;

public static class GamePathResolver
{
    static readonly string[] GameMarkerFiles = ["PsoBB.exe", "psobb.exe", "Qualarex.ini"];
    static readonly string[] GameMarkerFolders = ["data", "bmp", "teamflag"];

    /// <summary>
    /// Any single marker file or folder is enough to accept a directory.
    /// </summary>
    static bool LooksLikeGameRoot(string dir)
    {
        if (!Directory.Exists(dir))
            return false;
        foreach (var f in GameMarkerFiles)
        {
            if (File.Exists(Path.Combine(dir, f)))
                return true;
        }

        foreach (var sub in GameMarkerFolders)
        {
            if (Directory.Exists(Path.Combine(dir, sub)))
                return true;
        }

        return false;
    }

    public static string GetGameRoot()
    {
        // The trailing separator is removed so that "..", and the returned paths, have a
        // consistent form.
        var exeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var parent = Path.GetFullPath(Path.Combine(exeDir, "..")).TrimEnd(Path.DirectorySeparatorChar);

        if (LooksLikeGameRoot(exeDir))
            return exeDir;

        if (LooksLikeGameRoot(parent))
            return parent;

        // If neither directory matches, the parent is returned anyway, so this method never fails.
        return parent;
    }

    public static string GetQualarexIniPath() => Path.Combine(GetGameRoot(), "Qualarex.ini");

}
