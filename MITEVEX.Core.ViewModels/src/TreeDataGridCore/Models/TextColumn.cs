namespace TreeDataGridCore.Models;

/// <summary>
/// A column that shows each row's value as text: a value column without a presentation key, which
/// the grid's presentation shows as text.
/// </summary>
public class TextColumn<TModel, TValue>(object? header, Func<TModel, TValue> getter)
    : ValueColumn<TModel, TValue>(header, getter, null, null, null, null, null);
