using TEMImage.Shared.Database.Interfaces;

namespace TEMImage.Shared.Database.Attributes;

/// <summary>
/// Convenience enum for specifying foreign key actions when decorating properties with
/// <see cref="ForeignKeyAttribute"/>.
/// </summary>
public enum ForeignKeyActions
{
    /// <summary>
    /// Member names mirror the SQL foreign key actions NO ACTION, RESTRICT, SET NULL, SET DEFAULT
    /// and CASCADE.
    /// </summary>
    NoAction,
    Restrict,
    SetNull,
    SetDefault,
    Cascade,
}
