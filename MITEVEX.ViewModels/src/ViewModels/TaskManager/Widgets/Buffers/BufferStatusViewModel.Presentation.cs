/*
 * Copies one buffer status row's projected cell values into the row view model's properties. The
 * column descriptors come from the shared grid metadata and are cached in static fields, so every
 * row instance reads through the same column objects. Each time the grid applies a projection, the
 * base class handles it first, and then each of the eight values is pulled out by its column.
 */
using VirtualGrid.Common;
using MITEVEX.Models.DTO.System;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers;

// -----------------------------------------------------------
// Begin Section: BufferStatusViewModel Projection Bindings
// -----------------------------------------------------------
public sealed partial class BufferStatusViewModel : VirtualizedRowViewModel<BufferStatus, global::System.Guid>
{
	/// <summary>
	/// The third type argument sets what GetProjectedValue returns, so each field's value type must
	/// match the property it fills, such as int? for Length.
	/// </summary>
	private static readonly DisplayColumn<BufferStatus, global::System.Guid, global::System.Guid> __IdColumn = BufferStatusGridMetaData.Columns.Id;
	private static readonly DisplayColumn<BufferStatus, global::System.Guid, string> __NameColumn = BufferStatusGridMetaData.Columns.Name;
	private static readonly DisplayColumn<BufferStatus, global::System.Guid, string> __ConfigurationColumn = BufferStatusGridMetaData.Columns.Configuration;
	private static readonly DisplayColumn<BufferStatus, global::System.Guid, int?> __LengthColumn = BufferStatusGridMetaData.Columns.Length;
	private static readonly DisplayColumn<BufferStatus, global::System.Guid, double?> __AvgRuntimeColumn = BufferStatusGridMetaData.Columns.AvgRuntime;
	private static readonly DisplayColumn<BufferStatus, global::System.Guid, int?> __ThroughputInLastMinuteColumn = BufferStatusGridMetaData.Columns.ThroughputInLastMinute;
	private static readonly DisplayColumn<BufferStatus, global::System.Guid, double?> __PercentUsedColumn = BufferStatusGridMetaData.Columns.PercentUsed;
	private static readonly DisplayColumn<BufferStatus, global::System.Guid, bool?> __DiscardWorkColumn = BufferStatusGridMetaData.Columns.DiscardWork;

	protected override void ApplyPresentationCore(RowPresentation<BufferStatus, global::System.Guid> projection, bool replacedInstance)
	{
		// The base is called first with replacedInstance, which this override does not read
		// itself. The eight assignments that follow overwrite every property, so nothing from an
		// earlier projection remains.
		base.ApplyPresentationCore(projection, replacedInstance);
		Id = projection.GetProjectedValue(__IdColumn);
		Name = projection.GetProjectedValue(__NameColumn);
		Configuration = projection.GetProjectedValue(__ConfigurationColumn);
		Length = projection.GetProjectedValue(__LengthColumn);
		AvgRuntime = projection.GetProjectedValue(__AvgRuntimeColumn);
		ThroughputInLastMinute = projection.GetProjectedValue(__ThroughputInLastMinuteColumn);
		PercentUsed = projection.GetProjectedValue(__PercentUsedColumn);
		DiscardWork = projection.GetProjectedValue(__DiscardWorkColumn);
	}

}
// -----------------------------------------------------------
// End Section: BufferStatusViewModel Projection Bindings
// -----------------------------------------------------------
