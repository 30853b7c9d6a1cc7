using LorveVo.Services;

namespace LorveVo.Shared;

/// <summary>Folders on this machine where the program keeps the files it stores beside the database.</summary>
public static class StoragePaths
{
    /// <summary>Reception and inspection photos; entities keep paths relative to this folder.</summary>
    public static string MediaRoot => Path.Combine(ProductionSupportService.ProductDataDirectory, "Media");

    /// <summary>Document centre files; DocumentRecords keep paths relative to this folder.</summary>
    public static string DocumentsRoot => Path.Combine(ProductionSupportService.ProductDataDirectory, "Documents");
}
