/*
 * Fills a project list slot while projects load. It reports itself as a loading placeholder,
 * offers no shape options and uses its message as the name.
 */
using System;
using System.Collections.Generic;
using TEMImage.Shared.Events.Events.Projects;

namespace TEMImage.Features.Projects.Presentation.ViewModels
{
    /// <summary>
    /// Transient item shown while real project data is loading.
    /// </summary>
    public class PlaceholderProjectItemViewModel : ProjectItemViewModelBase
    {
        public override bool IsLoadingPlaceholder => true;

        /// <summary>
        /// One shared empty array, so this item never offers shape choices.
        /// </summary>
        public override IReadOnlyList<CustomizationOptionsChangedEvent.SymbolType> ShapeOptions { get; } =
            Array.Empty<CustomizationOptionsChangedEvent.SymbolType>();

        public PlaceholderProjectItemViewModel(string message = "Loading projects...")
        {
            // A fixed id of -1, unchecked, with the current UTC time as its creation time.
            Id = -1;
            Name = message;
            CreatedAt = DateTime.UtcNow;
            IsChecked = false;
        }
    }
}
