// Stand-in for the game's save system (SaveSystem, SaveFile, SaveWithBackups, FileHelpers,
// SaveDataType): plain files in a saves folder that whoever hosts the game sets, a world as
// "worlds_local/<name>.db" and a character as "characters_local/<name>.fch", each with its
// backups "<name>_backup_<stamp>" beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public enum SaveDataType { World, Character }

public enum SaveSystemSessionFlags { DontSaveWorld, DontSaveCharacter }

public static class FileHelpers
{
    public enum FileSource { Local, Cloud }
}

public class SaveFile
{
    public FileHelpers.FileSource m_source = FileHelpers.FileSource.Local;
    public string PathPrimary;
    /// <summary>The file name without its extension.</summary>
    public string Name => Path.GetFileNameWithoutExtension(PathPrimary);
}

/// <summary>One save with the backups made of it.</summary>
public class SaveWithBackups
{
    public SaveFile PrimaryFile;
    public List<SaveFile> BackupFiles = new List<SaveFile>();
    public bool IsDeleted => !File.Exists(PrimaryFile.PathPrimary);
}

public static class SaveSystem
{
    public enum RestoreBackupResult { Success, NoBackup, UnknownError }

    /// <summary>The folder of the saves.</summary>
    public static string SavesPath = Path.Combine(Directory.GetCurrentDirectory(), "saves");
    public static readonly HashSet<SaveSystemSessionFlags> s_sessionFlags = new HashSet<SaveSystemSessionFlags>();
    private static Dictionary<(SaveDataType, string), SaveWithBackups> s_cache;

    private static string Folder(SaveDataType type) => Path.Combine(SavesPath, type == SaveDataType.World ? "worlds_local" : "characters_local");
    private static string Extension(SaveDataType type) => type == SaveDataType.World ? ".db" : ".fch";

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => s_sessionFlags.Contains(flag);

    /// <summary>Writes a save's file.</summary>
    public static void WriteSave(SaveDataType type, string name, byte[] data)
    {
        Directory.CreateDirectory(Folder(type));
        File.WriteAllBytes(Path.Combine(Folder(type), name + Extension(type)), data);
        s_cache = null;
    }

    /// <summary>Reads the saves folders again.</summary>
    public static void ForceRefreshCache()
    {
        s_cache = new Dictionary<(SaveDataType, string), SaveWithBackups>();
        foreach (SaveDataType type in new[] { SaveDataType.World, SaveDataType.Character })
        {
            if (!Directory.Exists(Folder(type))) continue;
            string[] files = Directory.GetFiles(Folder(type), "*" + Extension(type)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            foreach (string file in files.Where(f => !Path.GetFileNameWithoutExtension(f).Contains("_backup_")))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                s_cache[(type, name)] = new SaveWithBackups
                {
                    PrimaryFile = new SaveFile { PathPrimary = file },
                    BackupFiles = files.Where(f => Path.GetFileNameWithoutExtension(f).StartsWith(name + "_backup_", StringComparison.Ordinal))
                        .Select(f => new SaveFile { PathPrimary = f }).ToList(),
                };
            }
        }
    }

    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        if (s_cache == null) ForceRefreshCache();
        return s_cache.TryGetValue((dataType, name), out save);
    }

    /// <summary>Copies a save file under a new name beside it.</summary>
    public static bool Copy(SaveFile source, string newName, FileHelpers.FileSource destinationLocation)
    {
        if (!File.Exists(source.PathPrimary)) return false;
        File.Copy(source.PathPrimary, Path.Combine(Path.GetDirectoryName(source.PathPrimary), newName + Path.GetExtension(source.PathPrimary)), true);
        s_cache = null;
        return true;
    }

    public static bool Delete(SaveFile file)
    {
        if (!File.Exists(file.PathPrimary)) return false;
        File.Delete(file.PathPrimary);
        s_cache = null;
        return true;
    }

    /// <summary>Puts a backup in place of its save; the replaced save is kept as "_backup_restore".</summary>
    public static RestoreBackupResult RestoreBackup(SaveFile backup)
    {
        if (backup == null || !File.Exists(backup.PathPrimary)) return RestoreBackupResult.NoBackup;
        string name = backup.Name.Substring(0, backup.Name.IndexOf("_backup_", StringComparison.Ordinal));
        string folder = Path.GetDirectoryName(backup.PathPrimary), ext = Path.GetExtension(backup.PathPrimary);
        string primary = Path.Combine(folder, name + ext);
        if (File.Exists(primary)) File.Copy(primary, Path.Combine(folder, name + "_backup_restore" + ext), true);
        File.Copy(backup.PathPrimary, primary, true);
        s_cache = null;
        return RestoreBackupResult.Success;
    }

    /// <summary>Forgets the world list the start screen shows, to read it again.</summary>
    public static void ClearWorldListCache(bool reload) => s_cache = null;
}
