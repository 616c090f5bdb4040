using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace VirtualGrid.Avalonia.Controls;

/// <summary>
/// Grid that owns the AccordionItem children and their splitter rows.
///
/// Layout shape: [item_0, splitter_0, item_1, splitter_1, ..., item_{N-1}, splitter_{N-1}]
/// Item i occupies grid row 2i (plus its splitter row 2i+1, spanning 2 rows from the item).
/// Content rows (the ones whose height is user-resizable) sit at even indices 2i.
/// </summary>
public class AccordionPanel : Grid
{
    private readonly List<AccordionItem> _items = new();
    private readonly Dictionary<AccordionItem, int> _itemIndices = new();

    private List<double>? _lastAppliedHeights;
    /// <summary>
    /// -1 marks that no pass has been cached. It is only read together with a non-null
    /// _lastAppliedHeights.
    /// </summary>
    private double _lastAppliedAvailable = -1;
    private bool _isApplyingLayout;

    /// <summary>
    /// True while ResolveAndApplyLayout is writing row heights. The owning module
    /// should check this in its PropertyChanged handler to avoid re-entering on
    /// its own programmatic changes.
    /// </summary>
    public bool IsApplyingLayout => _isApplyingLayout;

    /// <summary>
    /// Raised when the user presses a splitter of an item. Carries the item index
    /// so the owning module can start a resize gesture.
    /// </summary>
    public event Action<int, PointerPressedEventArgs>? SplitterPointerPressed;

    /// <summary>
    /// Tracing sink injected by the owning module. Kept here so the Grid can log
    /// layout transitions.
    /// </summary>
    internal Action<string>? TraceSink { get; set; }

    #region Structure

    /// <summary>
    /// (Re)builds the row definitions and splitter rows for <paramref name="items"/>.
    /// </summary>
    /// <param name="items">Ordered items.</param>
    /// <param name="splitterThickness">Thickness used for splitter rows (min 2).</param>
    /// <param name="minItemHeight">Minimum content row height applied to every item.</param>
    /// <param name="defaultItemHeight">Height used when a new content row is created (non-stretch).</param>
    /// <param name="useStretchHeights">True = content rows use star sizing; false = pixel sizing.</param>
    public void BuildRowsAndSplitters(
        IReadOnlyList<AccordionItem> items,
        double splitterThickness,
        double minItemHeight,
        double defaultItemHeight,
        bool useStretchHeights)
    {
        // Unsubscribes handlers and drops the cache from any previous build, so a rebuilt item is
        // not subscribed twice.
        ClearRowsAndSplitters();

        var effectiveThickness = Math.Max(2d, splitterThickness);

        for (var i = 0; i < items.Count; i++)
        {
            var contentRowIndex = i * 2;
            var item = items[i];

            _items.Add(item);
            // Splitter presses are mapped back to the item's position through this entry.
            _itemIndices[item] = i;

            item.SplitterThickness = effectiveThickness;
            // Splitters start hidden; UpdateSplitterVisibility decides which ones to show.
            item.IsSplitterVisible = false;
            item.SplitterPointerPressed += OnItemSplitterPointerPressed;

            var contentRow = new RowDefinition(
                useStretchHeights
                    ? new GridLength(1, GridUnitType.Star)
                    : new GridLength(defaultItemHeight, GridUnitType.Pixel))
            {
                MinHeight = minItemHeight
            };

            // A non-resizable item sizes to its content, whichever sizing mode was requested.
            if (!item.CanResize)
            {
                contentRow.Height = GridLength.Auto;
                contentRow.MinHeight = 0;
            }

            RowDefinitions.Add(contentRow);
            SetRow(item, contentRowIndex);
            // The item spans its content row and the splitter row below it. That splitter row is
            // pinned to the thickness by equal Min and Max heights.
            SetRowSpan(item, 2);

            // Splitter row sits between this item's row and the next item's row.
            RowDefinitions.Add(new RowDefinition(new GridLength(effectiveThickness))
            {
                MinHeight = effectiveThickness,
                MaxHeight = effectiveThickness
            });
        }
    }

    public void ClearRowsAndSplitters()
    {
        foreach (var item in _items)
        {
            item.SplitterPointerPressed -= OnItemSplitterPointerPressed;
            item.IsSplitterVisible = false;
            // The span goes back to 1 because the rows it covered are removed next.
            SetRowSpan(item, 1);
        }

        _items.Clear();
        _itemIndices.Clear();
        RowDefinitions.Clear();

        // The row count changes here, so the idempotence cache must not survive.
        ResetLayoutCache();
    }

    public void UpdateSplitterVisibility(Func<int, bool> isVisible)
    {
        foreach (var item in _items)
        {
            if (_itemIndices.TryGetValue(item, out var index))
                item.IsSplitterVisible = isVisible(index);
        }
    }

    /// <summary>
    /// Snapshot of current content row heights (indices 0, 2, 4, ...).
    /// Auto rows are captured as their actual rendered height.
    /// </summary>
    public List<double> ReadContentRowHeights()
    {
        var heights = new List<double>();
        for (var i = 0; i < RowDefinitions.Count; i += 2)
        {
            var row = RowDefinitions[i];
            // Before the first layout pass ActualHeight is 0, so star and Auto rows that were
            // never laid out read as 0.
            var current = row.Height.IsAbsolute ? row.Height.Value : row.ActualHeight;
            heights.Add(current);
        }
        return heights;
    }

    /// <summary>
    /// Ensures row definitions that have not yet been laid out carry a concrete pixel
    /// height. Used before ResolveAndApplyLayout so star rows can participate in
    /// free-space redistribution.
    /// </summary>
    public void EnsurePixelHeightsFromSnapshot(
        List<double> snapshotHeights,
        double minItemHeight,
        Func<int, bool> isItemResizable,
        Func<int, bool> isItemExpanded)
    {
        // Expects one height per item, as returned by ReadContentRowHeights. A shorter list leaves
        // the remaining rows untouched.
        if (snapshotHeights.Count == 0) return;
        var heightIndex = 0;
        for (var i = 0; i < RowDefinitions.Count; i += 2)
        {
            if (heightIndex >= snapshotHeights.Count) break;
            var itemIndex = i / 2;
            var row = RowDefinitions[i];
            var snapshot = snapshotHeights[heightIndex];
            row.MinHeight = 0;

            if (!isItemResizable(itemIndex))
            {
                row.Height = GridLength.Auto;
            }
            else
            {
                // A collapsed resizable row takes the snapshot as is. An expanded one is floored
                // at minItemHeight.
                var initialHeight = isItemExpanded(itemIndex)
                    ? Math.Max(minItemHeight, snapshot)
                    : snapshot;
                row.Height = new GridLength(initialHeight, GridUnitType.Pixel);
            }

            heightIndex++;
        }
    }

    /// <summary>
    /// Writes a list of concrete heights into the content rows starting at <paramref name="startIndex"/>.
    /// Non-resizable rows become Auto; expanded rows are kept at least at <paramref name="minItemHeight"/>.
    /// </summary>
    public void ApplyContentRowHeights(
        List<double> heights,
        int startIndex,
        double minItemHeight,
        Func<int, bool> isItemResizable,
        Func<int, bool> isItemExpanded)
    {
        var itemIndex = 0;
        for (var i = 0; i < RowDefinitions.Count; i += 2)
        {
            if (itemIndex >= heights.Count) break;
            // heights is indexed by item, not relative to startIndex. Rows before startIndex are
            // skipped untouched, but the list must still cover them.
            if (itemIndex < startIndex)
            {
                itemIndex++;
                continue;
            }

            var row = RowDefinitions[i];
            var expanded = isItemExpanded(itemIndex);
            // MinHeight is cleared on every written row. Expanded rows are kept at minItemHeight
            // only through the height value itself.
            row.MinHeight = 0;

            if (!isItemResizable(itemIndex))
            {
                row.Height = GridLength.Auto;
            }
            else
            {
                var targetHeight = expanded
                    ? Math.Max(minItemHeight, heights[itemIndex])
                    : heights[itemIndex];
                row.Height = new GridLength(targetHeight, GridUnitType.Pixel);
            }

            itemIndex++;
        }
    }

    /// <summary>
    /// Applies the "snap to desired height" behavior for a single content row:
    /// Auto if non-resizable or collapsed, otherwise the stored manual height for
    /// manually resized items or the desired height for the rest.
    /// </summary>
    public void AutoSizeContentRow(
        int itemIndex,
        int itemCount,
        double minItemHeight,
        double defaultItemHeight,
        IReadOnlySet<int> manuallyResizedItems,
        IReadOnlyDictionary<int, double> manualHeights,
        Func<int, bool> isItemResizable,
        Func<int, bool> isItemExpanded,
        Func<int, double> getDesiredRowHeight)
    {
        var row = itemIndex * 2;
        if (row < 0 || row >= RowDefinitions.Count) return;

        if (!isItemResizable(itemIndex))
        {
            var autoRow = RowDefinitions[row];
            autoRow.MinHeight = 0;
            autoRow.Height = GridLength.Auto;
            return;
        }

        if (itemIndex >= 0 && itemIndex < itemCount && !isItemExpanded(itemIndex))
        {
            var collapsedRow = RowDefinitions[row];
            collapsedRow.MinHeight = 0;
            collapsedRow.Height = GridLength.Auto;
            return;
        }

        var resizableRow = RowDefinitions[row];
        // A negative minimum counts as 0, and the fallback is never below it. Example: min 40 and
        // default 120 give a fallback of 120, so a star or Auto row starts from 120.
        var preferredMin = Math.Max(0, minItemHeight);
        var fallbackHeight = Math.Max(defaultItemHeight, preferredMin);
        var currentHeight = resizableRow.Height.IsAbsolute
            ? resizableRow.Height.Value
            : fallbackHeight;

        // For a manually resized item the stored manual height wins, floored at the minimum. If
        // none is stored, the current pixel height is kept.
        if (manuallyResizedItems.Contains(itemIndex) &&
            manualHeights.TryGetValue(itemIndex, out var manuallyStored))
        {
            currentHeight = Math.Max(preferredMin, manuallyStored);
        }
        else if (currentHeight <= preferredMin + 0.5d)
        {
            currentHeight = fallbackHeight;
        }

        var targetHeight = currentHeight;

        // Every item that was not manually resized snaps to the desired height, whatever was
        // worked out above.
        if (!manuallyResizedItems.Contains(itemIndex))
            targetHeight = getDesiredRowHeight(itemIndex);

        resizableRow.MinHeight = preferredMin;
        // The written height is never below the row's own MinHeight.
        resizableRow.Height = new GridLength(Math.Max(preferredMin, targetHeight), GridUnitType.Pixel);
    }

    #endregion

    #region Layout resolution

    /// <summary>
    /// Available free space inside the panel given the current row heights. Negative
    /// reports are clamped to 0 so callers can always compare against a threshold.
    /// </summary>
    public double GetAvailableFreeSpace(List<double> rowHeights, double splitterThickness)
    {
        double sum = 0;
        foreach (var height in rowHeights) sum += height;
        var splitterRowsHeight = GetSplitterRowsTotalHeight(rowHeights.Count, splitterThickness);
        // Example: height 600, rows 200 and 150, and two 4 px splitter rows give 600 − 350 − 8 =
        // 242.
        var availableSpace = Bounds.Height - sum - splitterRowsHeight;
        return Math.Max(0, availableSpace);
    }

    /// <summary>
    /// Drops the ResolveAndApplyLayout idempotence cache. Must be called whenever
    /// the row count or metadata changes (e.g., from BuildRowsAndSplitters,
    /// ClearRowsAndSplitters) so stale cached targets do not skip legitimate relayouts.
    /// </summary>
    public void ResetLayoutCache()
    {
        _lastAppliedHeights = null;
        _lastAppliedAvailable = -1;
    }

    /// <summary>
    /// Conserving resize: applies <paramref name="delta"/> between row
    /// <paramref name="splitterIndex"/> and its neighbour below, using available free
    /// space + neighbour headroom (head consumption). This prevents shifting
    /// heights from items below when the user is trying to increase the current item.
    /// </summary>
    public List<double> CalculateHeights(
        int splitterIndex,
        double delta,
        List<double> startHeights,
        double minItemHeight,
        double splitterThickness,
        Func<int, bool> isItemExpanded,
        Func<int, bool> isItemResizable,
        Func<int, double, double> getAdditionalHeightToAvoidScroll)
    {
        // Works on a copy, so startHeights stays unchanged. Free space and tail headroom are both
        // measured from startHeights.
        var heights = startHeights.ToList();
        // An out-of-range or non-resizable row returns the unchanged copy, so the caller can
        // always apply the result.
        if (splitterIndex < 0 || splitterIndex >= heights.Count) return heights;

        if (!isItemResizable(splitterIndex)) return heights;

        var minH = Math.Max(0, minItemHeight);
        var initialH = startHeights[splitterIndex];
        var targetH = initialH + delta;
        var freeSpace = GetAvailableFreeSpace(startHeights, splitterThickness);
        // Free space is reserved for the row that raised the request and must not
        // be consumed by descendants. Expanded descendants that do not participate
        // in this reserved space (resizable with absolute scroll headroom) must
        // remain available for shrink-tail, otherwise the row becomes permanently
        // unable to shrink.
        var headSpaceIsReserved = freeSpace <= 0.5d;
        // This is the upper bound for the new height: the row's own height plus unused panel
        // space, extended below by what the rows underneath can give up. Example: initial 200,
        // free 50, one neighbour at 180 with min 60 gives a ceiling of 200 + 50 + 120 = 370.
        var availableExtraHeight = initialH + freeSpace;

        // Compute neighbor headroom (tail). Descendants that participate in the
        // current reserved head-space remain locked until that space is exhausted.
        double totalTailHeadroom = 0;
        for (var i = splitterIndex + 1; i < startHeights.Count; i++)
        {
            var isExpanded = isItemExpanded(i);
            var resizable = isItemResizable(i);
            if (isExpanded && resizable)
            {
                var additionalNeeded = getAdditionalHeightToAvoidScroll(i, startHeights[i]);
                // While the panel still has free space, a row below that still needs height to
                // avoid scrolling is left out of the headroom. Once the panel is full, every
                // expanded resizable row below counts.
                var participatesInHead = !headSpaceIsReserved && additionalNeeded > 0.5d;
                if (!participatesInHead)
                    totalTailHeadroom += Math.Max(0, startHeights[i] - minH);
            }
        }
        availableExtraHeight += totalTailHeadroom;

        // Check if item has a scroll that doesn't fit; if so, cap at the exact amount needed
        var deltaIfNeeded = getAdditionalHeightToAvoidScroll(splitterIndex, targetH);
        if (deltaIfNeeded > 0 && targetH > initialH)
        {
            availableExtraHeight = Math.Min(availableExtraHeight, targetH + deltaIfNeeded + freeSpace);
        }

        targetH = Math.Clamp(targetH, minH, availableExtraHeight);
        var actualDelta = targetH - initialH;

        heights[splitterIndex] = targetH;

        // Rebalance neighbors to consume the remaining deficit (or give back if shrinking)
        var spaceLeftAfterAssignment = GetAvailableFreeSpace(heights, splitterThickness);

        if (actualDelta > 0)
        {
            // Growing: neighbors must provide space
            if (spaceLeftAfterAssignment > 0)
            {
                // If we still have space left, we don't need to rebalance neighbors.
                return heights;
            }

            // If we ran completely out of space, neighbors must shrink by the uncovered deficit
            actualDelta = Math.Max(0, actualDelta - freeSpace);
            for (var j = splitterIndex + 1; j < heights.Count && actualDelta > 0; j++)
            {
                var isExpanded = isItemExpanded(j);
                var resizable = isItemResizable(j);
                if (isExpanded && resizable)
                {
                    var additionalNeeded = getAdditionalHeightToAvoidScroll(j, heights[j]);
                    if (!headSpaceIsReserved && additionalNeeded > 0.5)
                        continue;

                    // Neighbours give back top-down, nearest first, each no further than minH.
                    // Rows skipped in the headroom sum above are skipped here too.
                    double available = Math.Max(0, heights[j] - minH);
                    double giveBack = Math.Min(available, actualDelta);
                    heights[j] -= giveBack;
                    actualDelta -= giveBack;
                }
            }
        }
        else if (actualDelta < 0)
        {
            // Shrinking: neighbor consumes the freed space
            double toGive = -actualDelta;
            // Freed height goes only to expanded resizable rows below that still need height to
            // stop scrolling, nearest first, each up to that need. Whatever is left stays as free
            // panel space.
            for (var j = splitterIndex + 1; j < heights.Count && toGive > 0; j++)
            {
                var isExpanded = isItemExpanded(j);
                var resizable = isItemResizable(j);
                if (isExpanded && resizable)
                {
                    var neededHeight = getAdditionalHeightToAvoidScroll(j, heights[j]);
                    if (neededHeight <= 0.5d)
                        continue;

                    double available = Math.Min(toGive, neededHeight);
                    heights[j] += available;
                    toGive -= available;
                }
            }
        }

        return heights;
    }

    /// <summary>
    /// Reduces committed heights so the panel's content fits the available space.
    /// Three passes: proportional over resizable items that were not manually resized →
    /// proportional over expanded non-resizable items that were not manually resized →
    /// bottom-up over every expanded resizable item.
    /// EPSILON = 0.5 px aligns with <c>availableSpace &lt;= 0.5</c> checks used
    /// elsewhere in the class.
    /// </summary>
    /// <param name="manuallyResizedItems">Indices whose heights were set by the user via drag.
    /// Excluded from proportional reduction.</param>
    public void ReduceHeightsToFit(
        List<double> heights,
        double excessToRemove,
        List<bool> resizableFlags,
        List<bool> expandedFlags,
        List<double> preferredMinHeights,
        IReadOnlySet<int> manuallyResizedItems)
    {
        // Heights are reduced in place. If every pass runs out of headroom, the rest of the excess
        // is dropped and the rows stay over the available space.
        if (excessToRemove <= 0.5d) return;

        var remainingExcess = excessToRemove;

        ReduceProportionally(
            heights,
            preferredMinHeights,
            layoutEpsilon: 0.5d,
            excess: ref remainingExcess,
            isCandidate: index => !manuallyResizedItems.Contains(index) && resizableFlags[index]);

        if (remainingExcess <= 0.5d) return;

        ReduceProportionally(
            heights,
            preferredMinHeights,
            layoutEpsilon: 0.5d,
            excess: ref remainingExcess,
            isCandidate: index => !resizableFlags[index] && expandedFlags[index]
                && !manuallyResizedItems.Contains(index));

        if (remainingExcess <= 0.5d) return;

        // The last pass ignores manual sizing. Manually resized rows are shrunk here, bottom row
        // first, down to their preferred minimum.
        for (var i = heights.Count - 1; i >= 0 && remainingExcess > 0.5d; i--)
        {
            if (!resizableFlags[i] || !expandedFlags[i])
                continue;

            var minH = preferredMinHeights[i];
            var collapse = Math.Max(0, heights[i] - minH);
            if (collapse <= 0) continue;

            var reduce = Math.Min(collapse, remainingExcess);
            heights[i] -= reduce;
            remainingExcess -= reduce;
        }
    }

    /// <summary>
    /// Shares the excess among candidates in proportion to their headroom above
    /// preferredMinHeights. Example: excess 60 with headroom 100 and 50 gives cuts of 40 and 20.
    /// When the excess is larger than the total headroom, every candidate drops to its minimum in
    /// one round, and the next round returns.
    /// </summary>
    private static void ReduceProportionally(
        List<double> heights,
        List<double> preferredMinHeights,
        double layoutEpsilon,
        ref double excess,
        Func<int, bool> isCandidate)
    {
        while (excess > layoutEpsilon)
        {
            double collapsibleTotal = 0;
            for (var i = 0; i < heights.Count; i++)
            {
                if (!isCandidate(i)) continue;
                collapsibleTotal += Math.Max(0, heights[i] - preferredMinHeights[i]);
            }

            if (collapsibleTotal <= layoutEpsilon) return;

            // Shares in a round are computed from the excess at the start of that round, so they
            // add up to that excess.
            var remainingExcess = excess;
            var reduced = 0d;
            for (var i = 0; i < heights.Count && excess > layoutEpsilon; i++)
            {
                if (!isCandidate(i)) continue;

                var collapsible = Math.Max(0, heights[i] - preferredMinHeights[i]);
                if (collapsible <= 0) continue;

                var desiredReduction = remainingExcess * (collapsible / collapsibleTotal);
                var reduction = Math.Min(collapsible, desiredReduction);
                if (reduction <= 0) continue;

                heights[i] -= reduction;
                excess -= reduction;
                reduced += reduction;
            }

            // Ends the loop when a round barely moves anything, so tiny remainders cannot keep it
            // spinning.
            if (reduced <= layoutEpsilon) break;
        }

        if (excess <= layoutEpsilon) return;

        // Whatever is still left is taken top-down, first candidate first.
        for (var i = 0; i < heights.Count && excess > layoutEpsilon; i++)
        {
            if (!isCandidate(i)) continue;

            var collapsible = Math.Max(0, heights[i] - preferredMinHeights[i]);
            if (collapsible <= 0) continue;

            var reduction = Math.Min(collapsible, excess);
            heights[i] -= reduction;
            excess -= reduction;
        }
    }

    /// <summary>
    /// Right-click reset of a splitter: re-asserts automatic sizing on the item
    /// immediately above <paramref name="splitterIndex"/>, pulling height back
    /// from items below (or trimming its own height if needed to make room).
    /// </summary>
    public bool ResetSplitterToAuto(
        int splitterIndex,
        int itemCount,
        double minItemHeight,
        double splitterThickness,
        Func<int, bool> isItemExpanded,
        Func<int, bool> isItemResizable,
        Func<int, double> getDesiredRowHeight)
    {
        // Returns false without touching any row when the index is outside the items or the rows.
        // Returns true once heights are written.
        if (splitterIndex < 0 || splitterIndex >= itemCount) return false;

        var heights = ReadContentRowHeights();
        if (splitterIndex >= heights.Count) return false;

        var minH = Math.Max(0, minItemHeight);
        var desiredHeight = getDesiredRowHeight(splitterIndex);
        heights[splitterIndex] = desiredHeight;

        // After this item reaches its automatic target, the remaining free space is
        // whatever the panel still has unused. Pull that much height back from the
        // items below so the panel does not end up oversized after the reset.
        var totalSplitterHeight = GetSplitterRowsTotalHeight(heights.Count, splitterThickness);
        var availablePanelHeight = Bounds.Height - totalSplitterHeight;
        // Skipped while the panel has no usable height, which leaves the desired height in place
        // as is.
        if (availablePanelHeight > 0)
        {
            double sumHeights = 0;
            foreach (var h in heights) sumHeights += h;
            var excess = sumHeights - availablePanelHeight;

            if (excess > 0.5)
            {
                // Rows below give up height top-down, nearest first, down to minH. Collapsed and
                // non-resizable rows are not touched.
                for (var j = splitterIndex + 1; j < heights.Count && excess > 0; j++)
                {
                    if (isItemExpanded(j) && isItemResizable(j))
                    {
                        var shrink = Math.Min(Math.Max(0, heights[j] - minH), excess);
                        heights[j] -= shrink;
                        excess -= shrink;
                    }
                }

                if (excess > 0.5)
                {
                    // Only after that is the reset item itself trimmed, never below minH. Example:
                    // desired 300 with 40 still in excess gives 260.
                    heights[splitterIndex] = Math.Max(minH, desiredHeight - excess);
                }
            }
        }

        // Rows above the reset item keep their current definitions.
        ApplyContentRowHeights(heights, splitterIndex, minH, isItemResizable, isItemExpanded);
        // These rows were written outside ResolveAndApplyLayout, so the cached target no longer
        // matches them.
        ResetLayoutCache();
        return true;
    }

    #endregion

    #region Apply layout

    /// <summary>
    /// Re-applies row pixel sizes for all resizable items, respecting manual resize overrides.
    /// This is the core of the accordion layout: it ensures that the panel's
    /// committed heights plus splitter rows never exceed the available height.
    /// </summary>
    public void ResolveAndApplyLayout(
        int itemCount,
        double minItemHeight,
        double splitterThickness,
        IReadOnlySet<int> manuallyResizedItems,
        IReadOnlyDictionary<int, double> manualHeights,
        Func<int, bool> isItemExpanded,
        Func<int, bool> isItemResizable,
        Func<int, double> getDesiredRowHeight,
        Func<int, double, double> getAdditionalHeightToAvoidScroll,
        Action<List<double>, double, List<bool>, List<bool>, List<double>, IReadOnlySet<int>> reduceHeightsToFit)
    {
        if (itemCount == 0)
        {
            Trace("ResolveAndApplyLayout skipped: itemCount is 0");
            return;
        }

        // One height per item. Star and Auto rows report ActualHeight from the last layout pass.
        var rawHeights = ReadContentRowHeights();

        if (rawHeights.Count == 0)
        {
            Trace("ResolveAndApplyLayout skipped: no row definitions");
            return;
        }

        var effectiveCount = Math.Min(itemCount, rawHeights.Count);

        var isExpanded = new List<bool>(effectiveCount);
        var isResizable = new List<bool>(effectiveCount);
        var preferredMinHeights = new List<double>(effectiveCount);
        // This is the same list, not a copy. Targets overwrite the raw snapshot in place.
        var currentHeights = rawHeights;

        for (var i = 0; i < effectiveCount; i++)
        {
            var expanded = isItemExpanded(i);
            var resizable = isItemResizable(i);
            var manuallyResized = manuallyResizedItems.Contains(i);

            isExpanded.Add(expanded);
            // Collapsed rows are stored as non-resizable here. The reducers and the surplus pass
            // therefore treat them as fixed rows, even when the item itself can be resized.
            isResizable.Add(resizable && expanded);

            if (!expanded)
            {
                // A collapsed row keeps its measured height and uses it as its own minimum, so
                // every reducer sees zero headroom and never shrinks it.
                var collapsedHeight = Math.Max(0, currentHeights[i]);
                currentHeights[i] = collapsedHeight;
                preferredMinHeights.Add(collapsedHeight);
                continue;
            }

            var desiredHeight = getDesiredRowHeight(i);
            if (!resizable)
            {
                currentHeights[i] = Math.Max(minItemHeight, desiredHeight);
            }
            else if (manuallyResized && manualHeights.TryGetValue(i, out var manualHeight))
            {
                currentHeights[i] = Math.Max(minItemHeight, manualHeight);
            }
            else if (resizable)
            {
                // Also reached by manually resized items that have no entry in manualHeights. They
                // snap to the desired height like everyone else.
                currentHeights[i] = desiredHeight;
            }

            // A non-resizable expanded row gets a minimum equal to the height set above, so it
            // offers no headroom either. Only resizable rows actually lose height.
            preferredMinHeights.Add(resizable ? minItemHeight : Math.Max(minItemHeight, desiredHeight));
        }

        // Calculate the panel's real available height and reduce heights if the sum
        // of the panel's heights already exceeds the available space.
        var availableContentHeight = Bounds.Height - GetSplitterRowsTotalHeight(currentHeights.Count, splitterThickness);
        // Before the panel has been arranged, Bounds.Height is 0 or smaller than the splitter
        // rows, and no fitting is done.
        if (availableContentHeight > 0)
        {
            double totalRowsHeight = 0;
            foreach (var h in currentHeights)
                totalRowsHeight += h;

            var excessToRemove = totalRowsHeight - availableContentHeight;
            if (excessToRemove > 0.5d)
            {
                reduceHeightsToFit(
                    currentHeights,
                    excessToRemove,
                    isResizable,
                    isExpanded,
                    preferredMinHeights,
                    manuallyResizedItems);
            }
        }

        var availableSpace = GetAvailableFreeSpace(currentHeights, splitterThickness);

        // Handle surplus space (availableSpace > 0)
        if (availableSpace > 0.5d)
        {
            // Expand unresized items to avoid internal content scroll
            for (var i = 0; i < effectiveCount && availableSpace > 0.5d; i++)
            {
                // Manually resized rows keep their size. Other expanded resizable rows take free
                // space top-down, each only up to what stops its inner scrolling, so earlier rows
                // are served first.
                if (!manuallyResizedItems.Contains(i) && isExpanded[i] && isResizable[i])
                {
                    var addition = getAdditionalHeightToAvoidScroll(i, currentHeights[i]);
                    if (addition > 0.5)
                    {
                        var given = Math.Min(availableSpace, addition);
                        currentHeights[i] += given;
                        availableSpace -= given;
                    }
                }
            }
        }

        // Reduce heights when total exceeds available by a meaningful amount
        double totalHeight = 0;
        foreach (var h in currentHeights) totalHeight += h;
        var totalSplitterHeight = GetSplitterRowsTotalHeight(currentHeights.Count, splitterThickness);
        var preCheckAvailable = Bounds.Height - totalSplitterHeight;

        if (preCheckAvailable > 0 && totalHeight > preCheckAvailable + 0.5)
        {
            var excess = totalHeight - preCheckAvailable;
            reduceHeightsToFit(currentHeights, excess, isResizable, isExpanded, preferredMinHeights, manuallyResizedItems);
        }

        // Check whether any row actually differs from its current value before
        // applying anything.
        var willApply = false;
        for (var i = 0; i < effectiveCount; i++)
        {
            var row = i * 2;
            if (row < 0 || row >= RowDefinitions.Count) continue;

            var currentRowHeight = RowDefinitions[row].Height.IsAbsolute
                ? RowDefinitions[row].Height.Value
                : RowDefinitions[row].ActualHeight;

            if (isResizable[i])
            {
                if (Math.Abs(currentRowHeight - currentHeights[i]) > 0.5 ||
                    Math.Abs(RowDefinitions[row].MinHeight - minItemHeight) > 0.5)
                {
                    willApply = true;
                    break;
                }
            }
            else if (!isExpanded[i])
            {
                if (!RowDefinitions[row].Height.IsAuto ||
                    Math.Abs(RowDefinitions[row].MinHeight) > 0.5)
                {
                    willApply = true;
                    break;
                }
            }
            else
            {
                if (Math.Abs(currentRowHeight - currentHeights[i]) > 0.5 ||
                    Math.Abs(RowDefinitions[row].MinHeight - minItemHeight) > 0.5)
                {
                    willApply = true;
                    break;
                }
            }
        }

        if (!willApply)
        {
            Trace("ResolveAndApplyLayout skipped: no change in target heights");
            return;
        }

        // When the targets and the available height both match the last write within 0.5 px,
        // nothing is written. This stops repeated calls with unchanged inputs from rewriting
        // identical rows.
        if (_lastAppliedHeights != null && _lastAppliedHeights.Count == currentHeights.Count &&
            Math.Abs(_lastAppliedAvailable - preCheckAvailable) <= 0.5)
        {
            var heightsMatch = true;
            for (var i = 0; i < currentHeights.Count; i++)
            {
                if (Math.Abs(_lastAppliedHeights[i] - currentHeights[i]) > 0.5)
                {
                    heightsMatch = false;
                    break;
                }
            }

            if (heightsMatch)
            {
                Trace("ResolveAndApplyLayout skipped: target matches layout cache");
                return;
            }
        }

        // Final check: reduce again if the committed total still exceeds the
        // available content height.
        double committedTotal = 0;
        foreach (var h in currentHeights) committedTotal += h;
        if (preCheckAvailable > 0 && committedTotal > preCheckAvailable + 0.5)
        {
            var excess = committedTotal - preCheckAvailable;
            reduceHeightsToFit(currentHeights, excess, isResizable, isExpanded, preferredMinHeights, manuallyResizedItems);
        }

        // Apply final heights ----------------------------------------------
        _isApplyingLayout = true;
        try
        {
            for (var i = 0; i < effectiveCount; i++)
            {
                var row = i * 2;
                if (row < 0 || row >= RowDefinitions.Count) continue;

                var rowDef = RowDefinitions[row];

                if (!isExpanded[i])
                {
                    // Collapsed items: minHeight must be 0 so the grid does not
                    // reserve layout bounds from rowDef.MinHeight instead of only
                    // the item's measured height.
                    rowDef.MinHeight = 0;
                    rowDef.Height = GridLength.Auto;
                    continue;
                }

                if (!isResizable[i])
                {
                    // Non-resizable items size to their content.
                    rowDef.MinHeight = 0;
                    rowDef.Height = GridLength.Auto;
                    continue;
                }

                // Expanded resizable rows are the only ones that carry minItemHeight as a grid
                // minimum.
                rowDef.MinHeight = minItemHeight;
                rowDef.Height = new GridLength(currentHeights[i], GridUnitType.Pixel);
            }
        }
        finally
        {
            _isApplyingLayout = false;
        }

        // Stores a copy. preCheckAvailable is the height the cache is matched against on the next
        // call.
        _lastAppliedHeights = currentHeights.ToList();
        _lastAppliedAvailable = preCheckAvailable;
        Trace($"ResolveAndApplyLayout applied: available={preCheckAvailable:F2}, rows=[{string.Join(", ", currentHeights.ConvertAll(h => h.ToString("F1")))}]");
    }

    /// <summary>
    /// Sums the committed heights of every splitter row (odd indices). Rows that
    /// have not been laid out yet count as the splitter thickness.
    /// </summary>
    private double GetSplitterRowsTotalHeight(int itemCountFallback, double splitterThickness)
    {
        var effectiveThickness = Math.Max(2d, splitterThickness);

        if (RowDefinitions.Count == 0)
        {
            // Only reached when no rows are defined; it assumes one splitter per item.
            return Math.Max(0, itemCountFallback) * effectiveThickness;
        }

        var totalHeight = 0d;
        for (var i = 1; i < RowDefinitions.Count; i += 2)
        {
            var row = RowDefinitions[i];
            // Splitter rows are built with absolute heights, so this is the usual branch.
            if (row.Height.IsAbsolute)
            {
                totalHeight += row.Height.Value;
            }
            else if (row.ActualHeight > 0.5)
            {
                totalHeight += row.ActualHeight;
            }
            else
            {
                totalHeight += effectiveThickness;
            }
        }

        return totalHeight;
    }
    #endregion

    #region Handlers

    private void OnItemSplitterPointerPressed(AccordionItem item, PointerPressedEventArgs e)
    {
        // A press from an item not registered in the current build is ignored.
        if (!_itemIndices.TryGetValue(item, out var index)) return;
        SplitterPointerPressed?.Invoke(index, e);
    }

    private void Trace(string message)
    {
        TraceSink?.Invoke("AccordionPanel: " + message);
    }
    #endregion
}
