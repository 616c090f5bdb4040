/*
 * Lets a target receive service instances by type, optionally under a key, and clear them all.
 */
using System;

namespace MITEVEX.Core.ViewModels.Services.Dialogs;

public interface IServiceTarget
{
    void RegisterService(Type type, object serviceInstance, object? key = null);

    void ClearServices();
}
