/*
 * Shows release notes in a window whose content comes from a ReleaseNotesDialogViewModel. Both
 * constructors attach native taskbar styles before loading the layout and point the header's close
 * command at CloseDialog. The first constructor passes the caller's release history and optional
 * selected version to the view model. The parameterless constructor builds a fixed list of sample
 * entries, sorts it and passes it without a selected version. ShowForResult opens the window over
 * an owner, and OnClosed releases the taskbar styling registration.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TEMImage.Features.Updater.Domain.Entities;
using TEMImage.Features.Updater.Presentation.ViewModels;
using TEMImage.Lang;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.Updater.Presentation.Views
{
    public partial class ReleaseNotesDialogView : Window
    {
        /// <summary>
        /// Created in both constructors and disposed only in OnClosed, so it lives exactly as long
        /// as the window stays open.
        /// </summary>
        private readonly IDisposable _nativeWindowStylesRegistration;

        public ReleaseNotesDialogView(IReadOnlyList<ReleaseNoteInfo> releaseHistory, string? selectedVersion = null)
        {
            // Taken as the first step so that every constructed window holds a registration for
            // OnClosed to dispose.
            _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
            InitializeComponent();
            DataContext = new ReleaseNotesDialogViewModel(releaseHistory, selectedVersion);
            // The header's close command and the OnCloseClick handler both lead to CloseDialog, so
            // either one closes the window the same way.
            HeaderPanel.CloseCommand = new RelayCommand(CloseDialog);
        }
        public ReleaseNotesDialogView()
        {
            _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
            InitializeComponent();
            HeaderPanel.CloseCommand = new RelayCommand(CloseDialog);
            // Fixed sample entries, listed here in ascending version order; the boolean flags
            // differ between entries, so several combinations appear in the list.
            List<ReleaseNoteInfo> Release = new List<ReleaseNoteInfo>
            {
                new ReleaseNoteInfo("26.1.0", "#TEMimage 26.1.0", false, false, true)
                {
                    ReleaseNotes = """
                        
                        # TEMimage 26.1.0
                        - Fixed a bug where the application would crash when attempting to open a file.
                        - Improved performance when loading large images.

                        """
                },
                new ReleaseNoteInfo("26.1.1", null, false, false, true)
                {
                    ReleaseNotes = """
                        
                        # TEMimage 26.1.1
                        - Fixed a bug where the application would crash when attempting to open a file.
                        - Improved performance when loading large images.
                        - Added support for new image formats.

                        """
                },
                new ReleaseNoteInfo("26.1.2", null, true, false, true)
                {
                    ReleaseNotes = """
                                   
                                   # TEMimage 26.1.2

                                   - Fixed a bug where the application would crash when attempting to open a file.
                                   - Improved performance when loading large images.
                                   - Added support for new image formats.

                                   """
                }
                ,
                new ReleaseNoteInfo("26.3.1", "#TEMimage 26.3.1",false,true,true)
                {
                    ReleaseNotes = """
                        
                        # TEMimage 26.3.1
                        - Fixed a bug where the application would crash when attempting to open a file.
                        - Improved performance when loading large images.
                        - Added support for new image formats.

                        """
                },
                new ReleaseNoteInfo("26.4.1","#TEMimage 26.4.1",false,false,false)
                {
                    ReleaseNotes = """
                        
                        # TEMimage 26.3.1
                        - Fixed a bug where the application would crash when attempting to open a file.
                        - Improved performance when loading large images.
                        - Added support for new image formats.

                        """
                }
            };
            // The comparison is reversed, comparing b to a, so the list ends up in descending
            // Version order; under ordinary version ordering, 26.4.1 would come first and 26.1.0
            // last.
            Release.Sort((a, b) => b.Version.CompareTo(a.Version));
            // No selected version is passed, so whatever default the view model uses for a missing
            // selection applies.
            DataContext = new ReleaseNotesDialogViewModel(Release);
        }

        public void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            CloseDialog();
        }
        
        public async Task ShowForResult(Window owner)
        {
            // Set before showing so the window opens centered over the owner.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            try
            {
                // Awaiting the modal dialog means this method completes only after the window has
                // closed.
                await ShowDialog(owner);
            }
            catch
            {
                // Any exception from ShowDialog is swallowed and the window opens non-modally
                // instead; in that case the method returns at once, without waiting for the window
                // to close.
                Show();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Released before the base handler runs.
            _nativeWindowStylesRegistration.Dispose();
            base.OnClosed(e);
        }

        private void CloseDialog()
        {
            Close();
        }
    }
}
