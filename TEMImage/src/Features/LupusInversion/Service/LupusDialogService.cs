/*
 * Opens the run-inversion dialog for a project, owned by the desktop main window. The owner is
 * looked up on the first call that finds it and is cached in _owner for later calls. The project
 * name is read from the repository and then handed to the dialog together with the id in an
 * InversionDialogInfo. Show wraps ShowAsync for callers that cannot await.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Presentation.Views;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.LupusInversion.Service
{
    public class LupusDialogService : ILupusDialogContract
    {
        private readonly IDialog<InversionDialogInfo> _dialog;
        private readonly ILupusInversionRepository _repo;
        private Window? _owner;

        public LupusDialogService(
            IDialog<InversionDialogInfo> dialog,
            ILupusInversionRepository repo)
        {
            _dialog = dialog;
            _repo = repo;
        }

        public async Task ShowAsync(long projectId)
        {
            // 1) Suche den Owner (MainWindow) nur, wenn _owner noch null ist
            if (_owner == null)
            {
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime consoleAppLifetime)
                {
                    _owner = consoleAppLifetime.MainWindow;
                }
            }

            // When no owner is found nothing is cached, so every later call looks it up again and
            // throws again until one exists.
            if (_owner == null)
            {
                throw new Exception("Owner window not found");
            }
            else
            {
                // The name is read before the dialog opens so that the dialog receives it together
                // with the id.
                var projectName = await _repo.GetProjectNameAsync(projectId);

                var viewModel = new InversionDialogInfo { ProjectId = projectId, ProjectName = projectName };
                // ShowDialog is not awaited, so ShowAsync completes as soon as this call returns.
                _dialog.ShowDialog(_owner, viewModel);
            }
        }

        public async void Show(long projectId)
        {
            // Runs ShowAsync without blocking the calling thread; an exception thrown there is raised
            // on the calling thread's synchronization context.
            await ShowAsync(projectId);
        }
    }
}
