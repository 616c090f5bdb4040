/*
 * Turns profile creation and deletion notices into events raised on the shared event system, so
 * subscribers such as the plot window manager, which opens a newly created profile, react without
 * the caller knowing them.
 */
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Shared.Events.Events.ProfilePlot;
using TEMImage.Shared.Events.Interfaces;

namespace TEMImage.Features.ProfilePlot.Presentation.Infrastructure;

/// <inheritdoc cref="IProfileChangeNotifier"/>
public sealed class ProfileChangeNotifier : IProfileChangeNotifier
{
	private readonly IEventSystem _events;


	public ProfileChangeNotifier(IEventSystem events)
	{
		_events = events;
	}


	/// <summary>
	/// A null inversionRunId is passed into the event unchanged.
	/// </summary>
	public void NotifyCreated(long profileId, string profileName, long? inversionRunId)
	{
		_events.Raise(new ProfileCreatedEvent(profileId, profileName, inversionRunId));
	}

	public void NotifyDeleted(long profileId, string profileName)
	{
		_events.Raise(new ProfileDeletedEvent(profileId, profileName));
	}
}
