namespace LorveVo.Shared;

/// <summary>Folders on this machine where the program keeps the files it stores beside the database.</summary>
public static class StoragePaths
{
    public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELNETIX BIOS", "WELNETIX Solution");

    /// <summary>Reception and inspection photos; entities keep paths relative to this folder.</summary>
    public static string MediaRoot => Path.Combine(DataRoot, "Media");

    /// <summary>Document centre files; DocumentRecords keep paths relative to this folder.</summary>
    public static string DocumentsRoot => Path.Combine(DataRoot, "Documents");
}
