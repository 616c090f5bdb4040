/*
 * Exposes a buffer row's displayed values as read-only properties and offers an observable for
 * each that follows that property by name. The values are written only by the projection code in
 * the presentation part of this class, so subscribers see whatever the latest applied projection
 * held.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI.Binding.Observables;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers;

// ===========================================================
// Begin Section: BufferStatusViewModel.Reactive
// ===========================================================
public sealed partial class BufferStatusViewModel
{
	/// <summary>
	/// The nullable types let a projected cell hold no value, and the private setters keep all
	/// writes inside the class.
	/// </summary>
	public Guid Id { get; private set; }
	public string Name { get; private set; }
	public string Configuration { get; private set; }
	public int? Length { get; private set; }
	public double? AvgRuntime { get; private set; }
	public int? ThroughputInLastMinute { get; private set; }
	public double? PercentUsed { get; private set; }
	public bool? DiscardWork { get; private set; }

	/// <summary>
	/// Each call builds a new observable. nameof keeps the watched name in step with the property,
	/// and the selector casts the source back to this type to read the current value.
	/// </summary>
	public IObservable<Guid> ObserveId() => new PropertyObservable<Guid>(this, nameof(Id), source => ((BufferStatusViewModel)source).Id, true);
	public IObservable<string> ObserveName() => new PropertyObservable<string>(this, nameof(Name), source => ((BufferStatusViewModel)source).Name, true);
	public IObservable<string> ObserveConfiguration() => new PropertyObservable<string>(this, nameof(Configuration), source => ((BufferStatusViewModel)source).Configuration, true);
	public IObservable<int?> ObserveLength() => new PropertyObservable<int?>(this, nameof(Length), source => ((BufferStatusViewModel)source).Length, true);
	public IObservable<double?> ObserveAvgRuntime() => new PropertyObservable<double?>(this, nameof(AvgRuntime), source => ((BufferStatusViewModel)source).AvgRuntime, true);
	public IObservable<int?> ObserveThroughputInLastMinute() => new PropertyObservable<int?>(this, nameof(ThroughputInLastMinute), source => ((BufferStatusViewModel)source).ThroughputInLastMinute, true);
	public IObservable<double?> ObservePercentUsed() => new PropertyObservable<double?>(this, nameof(PercentUsed), source => ((BufferStatusViewModel)source).PercentUsed, true);
	public IObservable<bool?> ObserveDiscardWork() => new PropertyObservable<bool?>(this, nameof(DiscardWork), source => ((BufferStatusViewModel)source).DiscardWork, true);
}
// ===========================================================
// End Section: BufferStatusViewModel.Reactive
// ===========================================================
