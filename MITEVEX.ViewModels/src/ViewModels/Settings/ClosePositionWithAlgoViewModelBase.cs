/*
 * Shared base that lets a template hold either algo's settings.
 */
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Settings;

public abstract class ClosePositionWithAlgoViewModelBase : ViewModelBase;
