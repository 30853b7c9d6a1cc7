/*
 * Links one photo file, by name and relative path, to an inspection item.
 */
namespace LorveVo.Core.Entities;

public class InspectionPhoto
{
    public int Id { get; set; }
    public int InspectionItemId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
}
