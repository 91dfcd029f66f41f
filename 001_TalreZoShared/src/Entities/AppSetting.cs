/*
 * Stores one key-value setting whose key is the primary key, so each key appears at most once.
 */
using System.ComponentModel.DataAnnotations;

namespace TalreZo.Shared.Entities;

public sealed class AppSetting
{
    [Key]
    [MaxLength(128)]
    public string Key { get; set; } = "";

    [MaxLength(4000)]
    public string Value { get; set; } = "";
}
