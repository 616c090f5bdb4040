/*
 * Shows one NFT image in a dialog, downloading it over HTTPS and decoding it within limits on
 * bytes, pixels and decoded dimension. LoadImageAsync applies a 30-second timeout linked to the
 * caller's token and tries the detail URL. Only when the decoder reports the pixel limit exceeded
 * does it fall back to a distinct preview URL. TryLoadImageAsync reports expected problems through
 * StatusMessage and a result value, while HTTP failures and other exceptions propagate to
 * LoadImageAsync, which turns them into messages. Replacing or clearing Image disposes the
 * previous decoded image, and Dispose clears it.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.NftModels
{
    public class NftImageDialogViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// 20 MiB, i.e. 20,971,520 bytes, enforced both from the declared length and while reading.
        /// </summary>
        private const int MaxImageDownloadBytes = 20 * 1024 * 1024;
        /// <summary>
        /// Pixel limit handed to the decoder; exceeding it is what triggers the preview fallback.
        /// </summary>
        private const long MaxImagePixels = 16_000_000;
        private const int MaxDecodedImageDimension = 700;
        private static readonly TimeSpan ImageLoadTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Shared loader used by the public constructor, built with the same timeout.
        /// </summary>
        private static readonly NftImageHttpLoader HttpLoader = NftImageHttpLoader.Create(ImageLoadTimeout);
        private readonly NftImageHttpLoader _httpLoader;
        private readonly IImageDecoder? _imageDecoder;
        private IDecodedImage? _image;

        private enum ImageLoadResult
        {
            Loaded,
            PixelLimitExceeded,
            Failed,
        }

        public NftImageDialogViewModel(string displayName, string imageUrl, string? contentType, string? previewUrl = null, string? previewContentType = null)
            : this(displayName, imageUrl, contentType, previewUrl, previewContentType, HttpLoader, null)
        {
        }

        /// <summary>
        /// Lets a loader and decoder be supplied; a null decoder means
        /// PlatformServices.ImageDecoder is used at decode time.
        /// </summary>
        internal NftImageDialogViewModel(string displayName,
                                         string imageUrl,
                                         string? contentType,
                                         string? previewUrl,
                                         string? previewContentType,
                                         NftImageHttpLoader httpLoader,
                                         IImageDecoder? imageDecoder = null)
        {
            DisplayName = displayName;
            ImageUrl = imageUrl;
            ContentType = contentType;
            PreviewUrl = previewUrl;
            PreviewContentType = previewContentType;
            _httpLoader = httpLoader;
            _imageDecoder = imageDecoder;
        }

        public string DisplayName { get; }

        public string ImageUrl { get; }

        public string? ContentType { get; }

        public string? PreviewUrl { get; }

        public string? PreviewContentType { get; }

        public IDecodedImage? Image
        {
            get => _image;
            private set
            {
                // Setting the same instance again returns here, so the current image is never
                // disposed while still in use.
                if (ReferenceEquals(_image, value))
                {
                    return;
                }

                var oldImage = _image;
                // The old image is disposed only after the change notification has pointed
                // listeners at the new value.
                _ = SetProperty(ref _image, value);
                oldImage?.Dispose();
                OnPropertyChanged(nameof(HasImage));
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        public string? StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (SetProperty(ref _statusMessage, value))
                {
                    OnPropertyChanged(nameof(HasStatusMessage));
                }
            }
        }

        public bool HasImage => Image is not null;

        public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

        /// <summary>
        /// Starts in the loading state, so the dialog shows the loading message before
        /// LoadImageAsync runs.
        /// </summary>
        private bool _isLoading = true;
        private string? _statusMessage = "Loading NFT image...";

        public async Task LoadImageAsync(CancellationToken cancellationToken)
        {
            try
            {
                IsLoading = true;
                StatusMessage = "Loading NFT image...";
                // One linked source cancels on caller cancellation or after 30 seconds, and both
                // attempts share this single budget.
                using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCancellation.CancelAfter(ImageLoadTimeout);
                var loadCancellationToken = timeoutCancellation.Token;

                var result = await TryLoadImageAsync(ImageUrl, ContentType, "detail", loadCancellationToken);
                // Falls back only when the detail image was too large in pixels and a different,
                // non-blank preview URL exists.
                if (result == ImageLoadResult.PixelLimitExceeded &&
                    !string.IsNullOrWhiteSpace(PreviewUrl) &&
                    !string.Equals(ImageUrl, PreviewUrl, StringComparison.Ordinal))
                {
                    StatusMessage = "Loading NFT preview...";
                    // The result is ignored because the attempt has already set Image or
                    // StatusMessage.
                    _ = await TryLoadImageAsync(PreviewUrl, PreviewContentType, "preview", loadCancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException ex)
            {
                // Reached when the caller's token was not cancelled, so the cancellation is
                // treated as the linked timeout.
                StatusMessage = "Timed out loading NFT image.";
                await GlobalServices.Logger.Error(ex, nameof(LoadImageAsync));
            }
            catch (NftImageRequestException ex)
            {
                // The exception's own message is shown as is and not logged.
                StatusMessage = ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not load NFT image: " + ex.Message;
                await GlobalServices.Logger.Error(ex, nameof(LoadImageAsync));
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task<ImageLoadResult> TryLoadImageAsync(string? imageUrl,
                                                              string? contentType,
                                                              string mediaKind,
                                                              CancellationToken cancellationToken)
        {
            // Only absolute https URLs pass; a null URL fails TryCreate.
            if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                // "detail" reads as "image", giving "The NFT image URL is invalid." or "The NFT
                // preview URL is invalid."
                StatusMessage = $"The NFT {(mediaKind == "detail" ? "image" : mediaKind)} URL is invalid.";
                return ImageLoadResult.Failed;
            }

            using var response = await _httpLoader.GetAsync(uri, cancellationToken);
            // A non-success status throws HttpRequestException, which LoadImageAsync reports
            // through its general catch.
            response.EnsureSuccessStatusCode();

            var responseContentType = response.Content.Headers.ContentType?.MediaType;
            // The response header wins over the declared content type; when both are missing, no
            // type check is made.
            var effectiveContentType = string.IsNullOrWhiteSpace(responseContentType)
                ? contentType
                : responseContentType;
            if (!string.IsNullOrWhiteSpace(effectiveContentType) &&
                !effectiveContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                StatusMessage = $"The NFT {mediaKind} content is '{effectiveContentType}', not an image.";
                return ImageLoadResult.Failed;
            }

            // Rejects early when a declared length is too large; a missing length does not match
            // and is checked while reading.
            if (response.Content.Headers.ContentLength is > MaxImageDownloadBytes)
            {
                StatusMessage = $"The NFT image exceeds the {MaxImageDownloadBytes / (1024 * 1024)} MB download limit.";
                return ImageLoadResult.Failed;
            }

            await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var contentLength = response.Content.Headers.ContentLength;
            // Pre-sizes the buffer only for a positive declared length within the limit; otherwise
            // the stream starts empty and grows.
            var initialCapacity = contentLength.HasValue && contentLength.Value > 0 && contentLength.Value <= MaxImageDownloadBytes
                ? (int)contentLength.Value
                : 0;
            using var imageStream = new global::System.IO.MemoryStream(initialCapacity);
            var buffer = new byte[81920];
            while (true)
            {
                var remainingBytes = MaxImageDownloadBytes - (int)imageStream.Length;
                // Asking for one byte more than the remaining room exposes overflow. With exactly
                // 20 MiB stored, remaining is 0 and any further byte read fails the load.
                var readCount = await responseStream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remainingBytes + 1)), cancellationToken);
                if (readCount == 0)
                {
                    break;
                }

                if (readCount > remainingBytes)
                {
                    StatusMessage = $"The NFT image exceeds the {MaxImageDownloadBytes / (1024 * 1024)} MB download limit.";
                    return ImageLoadResult.Failed;
                }

                await imageStream.WriteAsync(buffer.AsMemory(0, readCount), cancellationToken);
            }

            // Rewinds so the decoder reads from the first byte.
            imageStream.Position = 0;
            var decodeResult = (_imageDecoder ?? PlatformServices.ImageDecoder).Decode(imageStream, MaxImagePixels, MaxDecodedImageDimension);
            if (decodeResult.Status == ImageDecodeStatus.UnsupportedFormat)
            {
                StatusMessage = "Could not load NFT image: the image format is not supported.";
                return ImageLoadResult.Failed;
            }

            // This is the only result that allows LoadImageAsync to try the preview.
            if (decodeResult.Status == ImageDecodeStatus.PixelLimitExceeded)
            {
                StatusMessage = $"The NFT image exceeds the {MaxImagePixels:N0} pixel limit.";
                return ImageLoadResult.PixelLimitExceeded;
            }

            // Any status other than the two above is taken as success, with the image assumed
            // non-null.
            Image = decodeResult.Image!;
            StatusMessage = null;
            return ImageLoadResult.Loaded;
        }

        public void Dispose()
        {
            // Going through the setter disposes the current image.
            Image = null;
        }
    }
}
