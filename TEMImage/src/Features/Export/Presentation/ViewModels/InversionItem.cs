/*
 * Carries one inversion's id, name, creation time, model count and instrument type for display;
 * each value is set once in the constructor and never changes afterwards.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Presentation.ViewModels;

/// <summary>
/// UI item representing an inversion.
/// </summary>
public class InversionItem : ObservableObject
{
    public long Id { get; }
    public string Name { get; }
    public DateTime CreatedAt { get; }
    public int ModelCount { get; }
    public InstrumentType InstrumentType { get; }

    /// <summary>
    /// The argument order puts modelCount before createdAt, unlike the property order, and
    /// instrumentType falls back to Unknown when omitted.
    /// </summary>
    public InversionItem(long id, string name, int modelCount, DateTime createdAt,
        InstrumentType instrumentType = InstrumentType.Unknown)
    {
        Id = id;
        Name = name;
        CreatedAt = createdAt;
        ModelCount = modelCount;
        InstrumentType = instrumentType;
    }
}
