/*
 * Groups empty marker classes that derive from ColumnPresentationKey, one for each kind of column
 * presentation. Examples are currency, percentage, symbol, exchange, editable and delete-action
 * columns. None of them declares members, so each class differs from the others only by its type.
 */
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

public static class IxnorenColumns
{
    public class CurrencyColumn : ColumnPresentationKey;
    public class CurrencyWeightedColumn : ColumnPresentationKey;
    public class DecimalColumn : ColumnPresentationKey;
    public class BoolColumn : ColumnPresentationKey;
    public class PercentageColumn : ColumnPresentationKey;
    public class UserCurrencyColumn : ColumnPresentationKey;
    public class ExchangeColumn : ColumnPresentationKey;
    public class SeverityColumn : ColumnPresentationKey;
    public class TimeOnlyColumn: ColumnPresentationKey;
    public class TrimmedStringColumn : ColumnPresentationKey;
    public class CoinColumn : ColumnPresentationKey;
    public class IconColumn : ColumnPresentationKey;
    public class CoinGeckoCoinColumn : ColumnPresentationKey;
    public class SymbolColumn : ColumnPresentationKey;
    public class SymbolDisplayColumn : ColumnPresentationKey;
    public class SWExchangeLoadStateColumn : ColumnPresentationKey;
    public class SWExchangeLoadErrorMessageColoumn : ColumnPresentationKey;
    public class PositionSide : ColumnPresentationKey;
    public class EditableCurrencyColumn : ColumnPresentationKey;
    public class PrivateEditableCurrencyColumn : ColumnPresentationKey;
    public class TagsColumn : ColumnPresentationKey;
    public class EditableTextColumn : ColumnPresentationKey;
    public class DeleteActionColumn : ColumnPresentationKey;
}
