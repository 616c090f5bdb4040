/*
 * Fulfils the run-inversion contract by opening the inversion dialog for the given project. Both
 * overloads check the token only before the dialog opens. They return an empty string once
 * ShowAsync has completed.
 */
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.LupusInversion.Service
{
    public sealed class RunInversionContractAdapter : IRunInversionContract
    {
        private readonly ILupusDialogContract _dialog;

        public RunInversionContractAdapter(ILupusDialogContract dialog)
        {
            // A null dialog is rejected when the adapter is constructed, not when RunAsync is
            // first called.
            _dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));
        }

        public async Task<string> RunAsync(long projectId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The token is not passed to ShowAsync, so a cancellation requested after this point
            // does not stop the dialog; ConfigureAwait(false) lets the return run off the caller's
            // context.
            await _dialog.ShowAsync(projectId).ConfigureAwait(false);
            return string.Empty;
        }

        public async Task<string> RunAsync(long projectId, IReadOnlyList<long> stationIds, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            await _dialog.ShowAsync(projectId).ConfigureAwait(false);
            return string.Empty;
        }
    }
}
