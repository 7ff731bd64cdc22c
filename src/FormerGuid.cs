using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace ValheimAutostore;

/// <summary>
/// Carries the player's data over from the plugin GUID this one was renamed from, so a rename
/// does not forget which chests are on and what they were configured with.
/// </summary>
internal static class FormerGuid
{
    /// <summary>
    /// Each suffix follows the former GUID, so a search on "*" plus the suffix finds the file
    /// whatever the former GUID was.
    /// </summary>
    private const string ConfigSuffix     = ".valheim.autostore.cfg";
    private const string KnownListSuffix  = ".valheim.autostore.known.v2.txt";
    private const string ConfigHeader     = "## Settings file was created by plugin Autostore v";

    internal static void Adopt(ConfigFile config)
    {
        try
        {
            // The config is reloaded only when a file was copied, so the new values replace the
            // defaults already loaded.
            if (Copy(ConfigSuffix, config.ConfigFilePath, IsOurConfig))
                config.Reload();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Could not carry over the former settings file ({ex.Message}).");
        }

        // The two carry-overs are in separate try blocks, so a failure on the settings file does
        // not stop the chest list from being carried over.
        try
        {
            // The chest list has no header to check, so any single matching file is taken.
            Copy(KnownListSuffix, KnownContainers.FilePath, null);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Could not carry over the former known-chest list ({ex.Message}).");
        }
    }

    /// <summary>
    /// Copies the one file ending in <paramref name="suffix"/> that exists - and when
    /// <paramref name="accept"/> is given, ignoring anything it rejects.
    ///
    /// Returns false, without overwriting, when there is nothing to take or the target already
    /// exists: a real settings file always wins.
    /// </summary>
    private static bool Copy(string suffix, string target, Func<string, bool> accept)
    {
        // An existing target is never overwritten, so this runs effectively once; after the first
        // copy the target exists.
        if (File.Exists(target))
            return false;

        string found = FindSingle(suffix, accept);
        if (found == null)
            return false;

        File.Copy(found, target);
        Plugin.Log.LogInfo($"Carried over {Path.GetFileName(found)} as {Path.GetFileName(target)}.");
        return true;
    }

    private static string FindSingle(string suffix, Func<string, bool> accept)
    {
        string found = null;
        foreach (string path in Directory.GetFiles(Paths.ConfigPath, "*" + suffix))
        {
            // The directory search's wildcard matching can return names that do not really end in
            // the suffix, so the ending is checked again here.
            if (!path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                continue;

            if (accept is not null && !accept(path))
                continue;

            if (found is not null)
            {
                // Guessing which of several would be worse than losing the data.
                Plugin.Log.LogWarning($"Several former *{suffix} files, none carried over.");
                return null;
            }

            found = path;
        }

        return found;
    }

    /// <summary>
    /// Whether this settings file came from this mod, judged by its first line.
    /// </summary>
    private static bool IsOurConfig(string path)
    {
        using var reader = new StreamReader(path);

        string line = reader.ReadLine();
        // An empty file gives a null first line and is rejected.
        return line is not null && line.StartsWith(ConfigHeader, StringComparison.Ordinal);
    }
}
