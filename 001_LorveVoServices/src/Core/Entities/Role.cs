/*
 * A named role whose permissions are held as RolePermission link entries.
 */
namespace LorveVo.Core.Entities;

public class Role
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
    public string Description { get; set; } = string.Empty;
}
