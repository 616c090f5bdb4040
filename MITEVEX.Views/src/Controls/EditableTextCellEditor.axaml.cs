/*
 * Provides a table-cell editor for a text value that edits through a popup. Pressing edit copies
 * Text into EditText and opens the popup without any gating flag. Accepting closes the popup and
 * awaits the bound EditTask with the edited string. Exceptions from either command, including
 * those thrown by the callback, are logged instead of propagating.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Utilities;
using System;
using System.Threading.Tasks;

namespace MITEVEX.Views.Controls
{
    public partial class EditableTextCellEditor : TemplatedControl
    {
        /// <summary>
        /// Direct property backed by _editTask; AcceptEdit awaits this callback with the accepted
        /// text.
        /// </summary>
        public static readonly DirectProperty<EditableTextCellEditor, Func<string?, Task>?> EditTaskProperty =
            AvaloniaProperty.RegisterDirect<EditableTextCellEditor, Func<string?, Task>?>(
                nameof(EditTask),
                control => control.EditTask,
                (control, value) => control.EditTask = value,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<string?> TextProperty =
            AvaloniaProperty.Register<EditableTextCellEditor, string?>(
                nameof(Text),
                null,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<string?> EditTextProperty =
            AvaloniaProperty.Register<EditableTextCellEditor, string?>(
                nameof(EditText),
                null,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<bool> PopupOpenProperty =
            AvaloniaProperty.Register<EditableTextCellEditor, bool>(
                nameof(PopupOpen),
                false,
                defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

        private Func<string?, Task>? _editTask;

        public Func<string?, Task>? EditTask
        {
            get => _editTask;
            set => SetAndRaise(EditTaskProperty, ref _editTask, value);
        }

        public string? Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string? EditText
        {
            get => GetValue(EditTextProperty);
            set => SetValue(EditTextProperty, value);
        }

        public bool PopupOpen
        {
            get => GetValue(PopupOpenProperty);
            set => SetValue(PopupOpenProperty, value);
        }

        [RelayCommand]
        private async Task EditButtonPressed()
        {
            try
            {
                // Copying Text on each press discards any unaccepted edit left over from a
                // previous popup session.
                EditText = Text;
                PopupOpen = true;
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e, nameof(EditButtonPressed));
            }
        }

        [RelayCommand]
        private async Task AcceptEdit(string? editText)
        {
            try
            {
                // The popup is closed before the callback runs, so it closes even if EditTask
                // throws; a null EditTask just closes it.
                PopupOpen = false;

                if (EditTask != null)
                {
                    await EditTask(editText);
                }
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error(e, nameof(AcceptEdit));
            }
        }
    }
}
