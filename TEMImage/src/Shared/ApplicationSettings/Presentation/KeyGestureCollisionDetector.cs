using System.ComponentModel;
using TEMImage.Shared.ApplicationSettings.Presentation.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation;

/// <summary>
/// Marks each keyboard shortcut of a settings page that another shortcut on the page already
/// uses, and keeps the marks current as the shortcuts are changed.
/// </summary>
public static class KeyGestureCollisionDetector
{
    public static void Attach(IEnumerable<ISettingViewModel> settings)
    {
        var gestures = settings.OfType<KeyGestureSettingViewModel>().ToList();
        if (gestures.Count == 0)
            return;

        void Update()
        {
            foreach (var gesture in gestures)
            {
                var text = Text(gesture);
                var others = text == null
                    ? []
                    : gestures.Where(other => other != gesture && Text(other) == text).Select(other => other.DisplayName).ToList();
                gesture.SetGestureCollision(others.Count == 0 ? null : string.Join(", ", others));
            }
        }

        foreach (var gesture in gestures)
        {
            gesture.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(KeyGestureSettingViewModel.Value))
                    Update();
            };
        }
        Update();
    }

    private static string? Text(KeyGestureSettingViewModel gesture) =>
        gesture.Value?.ToString() is { Length: > 0 } text ? text : null;
}
