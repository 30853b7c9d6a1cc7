/*
 * Joins one User to one Role, with no Id of its own.
 */
namespace LorveVo.Core.Entities;

public class UserRole
{
    public int UserId { get; set; }
    public int RoleId { get; set; }
    public Role Role { get; set; } = null!;
    public User User { get; set; } = null!;
}
