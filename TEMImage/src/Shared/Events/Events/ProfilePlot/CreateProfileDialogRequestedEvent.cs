namespace TEMImage.Shared.Events.Events.ProfilePlot;

/// <summary>
/// Published to request the UI layer open the Create Profile dialog.
/// Carries no payload — the dialog is self-contained once opened.
/// Subscribed by MapView.axaml.cs.
/// </summary>
public sealed class CreateProfileDialogRequestedEvent : TEMImage.Shared.Events.Types.AppEventBase
{
}
