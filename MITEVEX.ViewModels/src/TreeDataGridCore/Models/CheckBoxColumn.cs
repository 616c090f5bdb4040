namespace TreeDataGridCore.Models;

/// <summary>
/// A column that shows each row's true or false value.
/// </summary>
public class CheckBoxColumn<TModel>(object? header, Func<TModel, bool> getter)
    : ValueColumn<TModel, bool>(header, getter, null, null, null, null, null);
