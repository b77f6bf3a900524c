using System.ComponentModel.DataAnnotations;

namespace Talnomex.Backend.Models;

/// <summary>
/// Stores application-wide configuration settings (Admin-configurable key/value store).
/// </summary>
public class SystemSetting
{
    /// <summary>
    /// The key string is the primary key, so each setting name can exist only once.
    /// </summary>
    [Key]
    public string SettingKey { get; set; } = string.Empty;

    /// <summary>
    /// An empty value passes validation, so "set to empty" is a different state from a missing row.
    /// </summary>
    [Required(AllowEmptyStrings = true)]
    public string SettingValue { get; set; } = string.Empty;
    
    public string? Description { get; set; }
}
