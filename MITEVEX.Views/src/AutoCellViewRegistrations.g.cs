using System.Runtime.CompilerServices;
using Avalonia.Controls;
using VirtualGrid.Avalonia.TreeDataGridSupport.Cells;

namespace MITEVEX.Views;

internal static class AutoCellViewGeneratedRegistrations
{
    [ModuleInitializer]
    internal static void Register()
    {
        // MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel column registrations
        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel),
            "AccountName",
            () => new MITEVEX.Views.Views.Algos.Cells.UIAlgoRepresentationAccountNameCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel),
            "ActionText",
            () => new MITEVEX.Views.Views.Algos.Cells.UIAlgoRepresentationActionTextCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel),
            "DisplayState",
            () => new MITEVEX.Views.Views.Algos.Cells.UIAlgoRepresentationDisplayStateCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel),
            "FilledQuantity",
            () => new MITEVEX.Views.Views.Algos.Cells.UIAlgoRepresentationFilledQuantityCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel),
            "NumberOfOpenOrders",
            () => new MITEVEX.Views.Views.Algos.Cells.UIAlgoRepresentationNumberOfOpenOrdersCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel),
            "SymbolDisplay",
            () => new MITEVEX.Views.Views.Algos.Cells.UIAlgoRepresentationSymbolDisplayCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel),
            "SymbolExchange",
            () => new MITEVEX.Views.Views.Algos.Cells.UIAlgoRepresentationSymbolExchangeCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Algos.UIAlgoRepresentationViewModel),
            "TotalOrderVolumeUser",
            () => new MITEVEX.Views.Views.Algos.Cells.UIAlgoRepresentationTotalOrderVolumeUserCellView());

        // MITEVEX.ViewModels.ViewModels.Automations.UIAutomationRepresentationViewModel column registrations
        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Automations.UIAutomationRepresentationViewModel),
            "ActionHeaderText",
            () => new MITEVEX.Views.Views.Automations.Cells.UIAutomationRepresentationActionHeaderTextCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Automations.UIAutomationRepresentationViewModel),
            "AlertHeaderText",
            () => new MITEVEX.Views.Views.Automations.Cells.UIAutomationRepresentationAlertHeaderTextCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Automations.UIAutomationRepresentationViewModel),
            "ButtonActionText",
            () => new MITEVEX.Views.Views.Automations.Cells.UIAutomationRepresentationButtonActionTextCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Automations.UIAutomationRepresentationViewModel),
            "ConditionHeaderText",
            () => new MITEVEX.Views.Views.Automations.Cells.UIAutomationRepresentationConditionHeaderTextCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Automations.UIAutomationRepresentationViewModel),
            "Name",
            () => new MITEVEX.Views.Views.Automations.Cells.UIAutomationRepresentationNameCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Automations.UIAutomationRepresentationViewModel),
            "SparkLineValues",
            () => new MITEVEX.Views.Views.Automations.Cells.UIAutomationRepresentationSparkLineValuesCellView());

        // MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid.ApiKeyWithExchangeViewModel column registrations
        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid.ApiKeyWithExchangeViewModel),
            "LoadUnload",
            () => new MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid.Cells.ApiKeyWithExchangeLoadUnloadCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid.ApiKeyWithExchangeViewModel),
            "ApiKeyIsValidGroupHeader",
            () => new MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid.Cells.ApiKeyWithExchangeApiKeyIsValidGroupHeaderCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid.ApiKeyWithExchangeViewModel),
            "Edit",
            () => new MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid.Cells.ApiKeyWithExchangeEditCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid.ApiKeyWithExchangeViewModel),
            "LoadErrorMessage",
            () => new MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid.Cells.ApiKeyWithExchangeLoadErrorMessageCellView());

        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyGrid.ApiKeyWithExchangeViewModel),
            "LoadUnloadGroupHeader",
            () => new MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid.Cells.ApiKeyWithExchangeLoadUnloadGroupHeaderCellView());

        // MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel column registrations
        AutoCellViewRegistry.Register(
            typeof(MITEVEX.ViewModels.ViewModels.Orders.SWOrderDTOViewModel),
            "ActionText",
            () => new MITEVEX.Views.Views.Orders.Cells.SWOrderDTOActionTextCellView());

    }
}
