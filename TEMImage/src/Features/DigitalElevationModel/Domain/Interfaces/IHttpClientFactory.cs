/*
 * Creates an HTTP client for a base address, with a default timeout value of 15.
 */
namespace TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

public interface IHttpClientFactory
{
    IHttpClient GetClient(string baseAddress, int timeout = 15);
}
