/*
 * Creates export HTTP clients, optionally by name; each client is disposable, so the caller
 * disposes what it creates.
 */
namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IExportHttpClientFactory
{
    IExportHttpClient CreateClient(string name = "");
}
