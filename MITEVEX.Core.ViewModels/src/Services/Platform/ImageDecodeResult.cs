/*
 * Pairs a decode status with the decoded image, which is null unless one is given.
 */
namespace MITEVEX.Core.ViewModels.Services.Platform;

public readonly record struct ImageDecodeResult(ImageDecodeStatus Status, IDecodedImage? Image = null);
