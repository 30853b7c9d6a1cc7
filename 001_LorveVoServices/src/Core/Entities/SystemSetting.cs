/*
 * A key/value setting whose Value may be null and whose update time defaults to construction time.
 */
namespace LorveVo.Core.Entities;

public class SystemSetting
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
