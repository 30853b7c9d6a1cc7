/*
 * Joins one Role to one Permission; it carries no Id of its own.
 */
namespace LorveVo.Core.Entities;

public class RolePermission
{
    public int RoleId { get; set; }
    public int PermissionId { get; set; }
    public Permission Permission { get; set; } = null!;
    public Role Role { get; set; } = null!;
}
