/*
 * Holds the persisted TradingView storage state: settings, chart records, study, drawing and chart
 * templates, and per-chart drawing buckets, with opaque payloads kept as strings or raw
 * JsonElement values. Every dictionary starts out keyed with ordinal, case-sensitive string
 * comparison. Normalize on the document rebuilds each collection with that comparer, replaces null
 * collections with empty ones and normalizes every drawing bucket. It is meant to run after the
 * collections have been assigned from outside, for example by a serializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MITEVEX.ViewModels.Services;

internal sealed class TradingViewStorageDocument
{
    /// <summary>
    /// New documents start at schema version 1; Normalize leaves any stored value unchanged.
    /// </summary>
    public int SchemaVersion
    {
        get;
        set;
    } = 1;

    public string? LastOpenedLayoutId
    {
        get;
        set;
    }

    public Dictionary<string, string> Settings
    {
        get;
        set;
    } = new(StringComparer.Ordinal);

    public Dictionary<string, TradingViewChartRecord> Charts
    {
        get;
        set;
    } = new(StringComparer.Ordinal);

    public Dictionary<string, TradingViewNamedContent> StudyTemplates
    {
        get;
        set;
    } = new(StringComparer.Ordinal);

    /// <summary>
    /// Two-level map. Normalize rebuilds both the outer and the inner dictionaries so that keys at
    /// both levels compare ordinally.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> DrawingTemplates
    {
        get;
        set;
    } = new(StringComparer.Ordinal);

    public Dictionary<string, JsonElement> ChartTemplates
    {
        get;
        set;
    } = new(StringComparer.Ordinal);

    public List<TradingViewDrawingBucket> DrawingBuckets
    {
        get;
        set;
    } = new();

    /// <summary>
    /// Copies each dictionary into a new ordinal-keyed one, so a null property or a dictionary
    /// built with another comparer ends up as an ordinal map with the same entries.
    /// </summary>
    public void Normalize()
    {
        Settings = new Dictionary<string, string>(Settings ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        Charts = new Dictionary<string, TradingViewChartRecord>(Charts ?? new Dictionary<string, TradingViewChartRecord>(), StringComparer.Ordinal);
        StudyTemplates = new Dictionary<string, TradingViewNamedContent>(StudyTemplates ?? new Dictionary<string, TradingViewNamedContent>(), StringComparer.Ordinal);
        // ToDictionary copies the outer map, and the value selector copies each inner map. A null
        // inner map becomes an empty one, so callers can index any template without a null check.
        DrawingTemplates = (DrawingTemplates ?? new Dictionary<string, Dictionary<string, string>>())
            .ToDictionary(
                pair => pair.Key,
                pair => new Dictionary<string, string>(pair.Value ?? new Dictionary<string, string>(), StringComparer.Ordinal),
                StringComparer.Ordinal);
        ChartTemplates = new Dictionary<string, JsonElement>(ChartTemplates ?? new Dictionary<string, JsonElement>(), StringComparer.Ordinal);
        // The list itself is kept rather than copied; only its buckets are normalized in place.
        DrawingBuckets ??= new List<TradingViewDrawingBucket>();
        foreach (var bucket in DrawingBuckets)
        {
            bucket.Normalize();
        }
    }
}

internal sealed class TradingViewChartRecord
{
    public string Id
    {
        get;
        set;
    } = string.Empty;

    public long Timestamp
    {
        get;
        set;
    }

    public string Name
    {
        get;
        set;
    } = string.Empty;

    public string Symbol
    {
        get;
        set;
    } = string.Empty;

    public string Resolution
    {
        get;
        set;
    } = string.Empty;

    public string Content
    {
        get;
        set;
    } = string.Empty;
}

internal sealed class TradingViewNamedContent
{
    public string Name
    {
        get;
        set;
    } = string.Empty;

    public string Content
    {
        get;
        set;
    } = string.Empty;
}

internal sealed class TradingViewDrawingBucket
{
    public string ChartId
    {
        get;
        set;
    } = string.Empty;

    public bool IsGlobal
    {
        get;
        set;
    }

    public string? LayoutId
    {
        get;
        set;
    }

    public Dictionary<string, JsonElement> Sources
    {
        get;
        set;
    } = new(StringComparer.Ordinal);

    public Dictionary<string, JsonElement> Groups
    {
        get;
        set;
    } = new(StringComparer.Ordinal);

    /// <summary>
    /// Same rebuild as the document's Normalize, applied to both JsonElement maps.
    /// </summary>
    public void Normalize()
    {
        Sources = new Dictionary<string, JsonElement>(Sources ?? new Dictionary<string, JsonElement>(), StringComparer.Ordinal);
        Groups = new Dictionary<string, JsonElement>(Groups ?? new Dictionary<string, JsonElement>(), StringComparer.Ordinal);
    }
}
