/*
 * Resolves a service instance by its type parameter.
 */
namespace MITEVEX.Core.ViewModels.Services;

public interface IServiceLocator
{
    T Get<T>();
}
