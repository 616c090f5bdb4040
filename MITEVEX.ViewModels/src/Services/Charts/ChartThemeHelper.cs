/*
 * Chooses SkiaSharp colours, paints and legend names for chart series: exchanges, coins, asset
 * classifications, the app's own series types, and buy/sell order markers. Fixed lookup tables
 * come first, and names missing from them fall through to GetNextSeriesColorFromDefaults. That
 * method hands out colours from a ten-entry default palette, cycling separately per chart instance
 * id and caching each colour by series name. Every table and cache is static and shared by all
 * charts for the life of the process. Colours allocated for unknown names are written back into
 * the lookup tables, so later calls return them directly. Order colours come from platform colour
 * resources, with white as the fallback.
 */
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using SkiaSharp;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.Charts;

using MITEVEX.Core.ViewModels.Services.Platform; using MITEVEX.Core.ViewModels.ViewModels.Charts;

namespace MITEVEX.ViewModels.Services.Charts;

public static class ChartThemeHelper
{
    #region Colours
    
        /// <summary>
        /// Resource keys looked up through PlatformServices.Assets by GetActiveOrderColor and
        /// GetScaleOrderColor; buy or sell picks between each pair.
        /// </summary>
        private const string _activeBuyOrderColorResource = "swChartActiveBuyOrderBrush";
        private const string _activeSellOrderColorResource = "swChartActiveSellOrderBrush";
        private const string _offBookBuyOrderColorResource = "swChartOffBookBuyOrderBrush";
        private const string _offBookSellOrderColorResource = "swChartOffBookSellOrderBrush";
        private const string _filledBuyOrderColorResource = "swChartFilledBuyOrderBrush";
        private const string _filledSellOrderColorResource = "swChartFilledSellOrderBrush";
    
    #endregion
    
    /// <summary>
    /// One shared dash pattern (10 units drawn, 10 skipped, phase 0), reused by every paint that
    /// CheckIsDashedSeries marks as dashed.
    /// </summary>
    private static readonly DashEffect _standardDashEffect = new(new float[] { 10, 10 }, 0);
    
    /// <summary>
    /// Palette for series with no fixed colour, keyed 0 to 9. GetNextSeriesColorFromDefaults wraps
    /// its index using this table's count, so the light palette must keep the same ten keys.
    /// </summary>
    private static readonly Dictionary<int, SKColor> _defaultDarkThemeColors = new()
    {
        {0, new (65, 105, 225)},   // RoyalBlue
        {1, new (255, 0, 255)}, // Magenta
        {2, new (239, 99, 140)},  // Red
        {3, new (180, 80, 255)},  // MediumOrchid
        {4, new (238, 255, 0)},   // Yellow
        {5, new (150, 190, 255)},   // Butter Yellow
        {6, new (0, 160, 180)},   // Dark Aqua
        {7, new (120, 255, 200)},   // Blue Blue
        {8, new (200, 255, 120)},   // Green
        {9, new (230, 230, 230)},  // Gray

    };
    private static readonly Dictionary<int, SKColor> _defaultLightThemeColors = new()
    {
        {0, new (15, 87, 255)},   // RoyalBlue
        {1, new (255, 51, 204)}, // Magenta
        {2, new (255, 100, 100)},  // Red
        {3, new (142, 3, 173)},  // MediumOrchid
        {4, new (120, 120, 0)},   // Yellow - changed from the nauseating fluoro yellow
        {5, new (150, 190, 255)},   // Butter Yellow
        {6, new (3, 113, 113)},   // Dark Aqua
        {7, new (0, 255, 150)},   // Blue Blue
        {8, new (95, 84, 73)},   // Green
        {9, new (198, 173, 44)},  // Gray
    };
    
    /// <summary>
    /// Dark-theme exchange colours. GetExchangeColor adds any unknown exchange here at runtime, so
    /// the table grows during a session.
    /// </summary>
    private static readonly Dictionary<string, SKColor> _exchangeDarkThemeColors = new()
    {
        {"BitMEX", new(236, 103, 106)},
        {"Deribit", new(41, 177, 155)},
        {"Binance", new(252, 212, 52)},
        {"OKX", new(230, 230, 230)},
        {"Bybit", new(232, 138, 16)},
        {"HTX", new(33, 133, 255)},
        {"FTX", new(94, 203, 224)},
        {"EthereumAddress", new(255, 192, 203)},
        {"VALR", new(65, 105, 225)},
        {"AltCoinTrader", new(0, 0, 0)},
        {"Trezor", new(64, 64, 64)},
        {"KrakenSpot", new(85, 65, 216)},
        {"dYdX", new(105, 102, 255)},
        {"Bitget", new(0, 240, 255)},
        {"Hyperliquid", new(151, 252, 228)},
        {"UPbit", new(9, 54, 135)},
        {"Coinbase", new(0, 69, 255)},
        {"SimExchange", new(135, 171, 174)},
    };

    /// <summary>
    /// Light-theme counterpart of the exchange table, also extended at runtime by GetExchangeColor.
    /// </summary>
    private static readonly Dictionary<string, SKColor> _exchangeLightThemeColors = new()
    {
        {"BitMEX", new(236, 103, 106)},
        {"Deribit", new(41, 177, 155)},
        {"Binance", new(252, 212, 52)},
        {"OKX", new(30, 30, 30)},
        {"Bybit", new(232, 138, 16)},
        {"CustomBalance", new(127, 127, 127)},
        {"HTX", new(33, 133, 255)},
        {"FTX", new(94, 203, 224)},
        {"EthereumAddress", new(255, 192, 203)},
        {"VALR", new(65, 105, 225)},
        {"AltCoinTrader", new(0, 0, 0)},
        {"Trezor", new(64, 64, 64)},
        {"KrakenSpot", new(85, 65, 216)},
        {"dYdX", new(105, 102, 255)},
        {"Bitget", new(0, 240, 255)},
        {"Hyperliquid", new(151, 252, 228)},
        {"UPbit", new(9, 54, 135)},
        {"Coinbase", new(0, 69, 255)},
        {"SimExchange", new(135, 171, 174)},
    };
    
    /// <summary>
    /// One table serves both themes; the theme only affects colours allocated for unknown
    /// classifications.
    /// </summary>
    private static readonly Dictionary<string, SKColor> _classificationColors = new()
    {
        {"BTC", new (242, 169, 0)},
        {"ETH", new (60, 60, 61)},
        {"USD", new (107, 128, 104)},
        {"USDT", new (80, 175, 149)},
        {"ALTS", new (148, 148, 148)},
        {"USDC", new (39, 117, 202)},
        {"Other", new (127, 127, 127)},
    };
    
    /// <summary>
    /// Theme-independent coin colours; GetCoinColor appends unknown coins using the default
    /// palette.
    /// </summary>
    private static readonly Dictionary<string, SKColor> _coinColors = new()
    {
        {"BTC", new (242, 169, 0)},
        {"ETH", new (60, 60, 61)},
        {"USD", new (107, 128, 104)},
        {"USDT", new (80, 175, 149)},
        {"XRP", new (148, 148, 148)},
        {"LTC", new (0, 174, 255)},
        {"BNB", new (252, 212, 52)},
        {"USDC", new (39, 117, 202)},
        {"SOL", new (0, 255, 163)},
        {"DOT", new (230, 0, 122)},
        {"Other", new (127, 127, 127)},
    };

    /// <summary>
    /// Fixed dark-theme colours per series type, used by GetSwSeriesColor and GetSwPlotBandColor
    /// when the series id is zero or less. Types not listed get a palette colour, which is then
    /// stored here.
    /// </summary>
    private static readonly Dictionary<SwChartSeriesType, SKColor> _swDarkThemeSeriesColors = new ()
    {
        {SwChartSeriesType.AvgExecPx, SKColors.Orange},
        {SwChartSeriesType.ArrivalPx, SKColors.Magenta},
        {SwChartSeriesType.LastPx, new(255, 255, 255)},
        {SwChartSeriesType.SweepPx, new(240, 176, 117)},
        {SwChartSeriesType.SweepRemaining, new(240, 176, 117)},
        {SwChartSeriesType.MarketVwap, SKColors.LimeGreen},
        {SwChartSeriesType.MarketTwap, SKColors.RoyalBlue},
        {SwChartSeriesType.LimitPx, new(168, 198, 237)}, // light blue
        {SwChartSeriesType.TWapFillAndOpen, SKColors.Orange},
        {SwChartSeriesType.TWapTarget, new (34, 77, 82)}, // dark and similar to the fill
        {SwChartSeriesType.TWapBoundaryLower, new (34, 77, 82)},
        {SwChartSeriesType.TWapBoundaryUpper, new (34, 77, 82)},
        {SwChartSeriesType.DistanceToTrigger, new(0, 240, 255)},
        {SwChartSeriesType.CPU, new(0, 233, 151)},
        {SwChartSeriesType.Memory, new(25, 162, 230)},
        {SwChartSeriesType.GCCommittedMemory, new(25, 162, 230)},
        {SwChartSeriesType.GCHeapSize, new(0, 233, 151)},
        {SwChartSeriesType.GCGen0, new(0, 233, 151)},
        {SwChartSeriesType.GCGen1, new(25, 162, 230)},
        {SwChartSeriesType.GCGen2, new(153, 82, 224)},
        {SwChartSeriesType.StorageUsed, new(53, 223, 141)},
        {SwChartSeriesType.StorageAvailable, new(120, 120, 120)},
        {SwChartSeriesType.FundingRate, new(81, 210, 252)},
        {SwChartSeriesType.FundingRateAverage, SKColors.Magenta},
        {SwChartSeriesType.OfflineBands, new(255, 0, 0, 63)},
        {SwChartSeriesType.ActionsFired, SKColors.LimeGreen},
        {SwChartSeriesType.AutomationEdited, SKColors.Orange},
        {SwChartSeriesType.NoData, new(66, 129, 131)},
    };
    
    /// <summary>
    /// Light-theme counterpart of the series colour table, filled in at runtime the same way.
    /// </summary>
    private static readonly Dictionary<SwChartSeriesType, SKColor> _swLightThemeSeriesColors = new ()
    {
        {SwChartSeriesType.AvgExecPx, SKColors.Orange},
        {SwChartSeriesType.ArrivalPx, SKColors.Magenta},
        {SwChartSeriesType.LastPx, new(0, 0, 0)},
        {SwChartSeriesType.SweepPx, new(240, 176, 117)},
        {SwChartSeriesType.SweepRemaining, new(240, 176, 117)},
        {SwChartSeriesType.MarketVwap, SKColors.LimeGreen},
        {SwChartSeriesType.MarketTwap, SKColors.RoyalBlue},
        {SwChartSeriesType.LimitPx, new(237, 207, 168)}, // light orange
        {SwChartSeriesType.TWapFillAndOpen, SKColors.Orange},
        {SwChartSeriesType.TWapTarget, new (34, 77, 82)}, // dark and similar to the fill
        {SwChartSeriesType.TWapBoundaryLower, new (34, 77, 82)},
        {SwChartSeriesType.TWapBoundaryUpper, new (34, 77, 82)},
        {SwChartSeriesType.DistanceToTrigger, new(81, 210, 252)},
        {SwChartSeriesType.CPU, new(0, 233, 151)},
        {SwChartSeriesType.Memory, new(25, 162, 230)},
        {SwChartSeriesType.GCCommittedMemory, new(25, 162, 230)},
        {SwChartSeriesType.GCHeapSize, new(0, 233, 151)},
        {SwChartSeriesType.GCGen0, new(0, 233, 151)},
        {SwChartSeriesType.GCGen1, new(25, 162, 230)},
        {SwChartSeriesType.GCGen2, new(153, 82, 224)},
        {SwChartSeriesType.StorageUsed, new(53, 223, 141)},
        {SwChartSeriesType.StorageAvailable, new(120, 120, 120)},
        {SwChartSeriesType.FundingRate, new(81, 210, 252)},
        {SwChartSeriesType.FundingRateAverage, SKColors.Magenta},
        {SwChartSeriesType.OfflineBands, new(255, 0, 0, 63)},
        {SwChartSeriesType.ActionsFired, SKColors.LimeGreen},
        {SwChartSeriesType.AutomationEdited, SKColors.Orange},
        {SwChartSeriesType.NoData, new(150, 150, 150)},
    };

    /// <summary>
    /// Series types missing from this table are drawn solid, because CheckIsDashedSeries defaults
    /// to false.
    /// </summary>
    private static readonly Dictionary<SwChartSeriesType, bool> _seriesHasDashEffects = new()
    {
        {SwChartSeriesType.AvgExecPx, false},
        {SwChartSeriesType.ArrivalPx, true},
        {SwChartSeriesType.LastPx, false},
        {SwChartSeriesType.SweepPx, true},
        {SwChartSeriesType.SweepRemaining, false},
        {SwChartSeriesType.MarketVwap, false},
        {SwChartSeriesType.MarketTwap, false},
        {SwChartSeriesType.ScaleAlgoFilledOrders, false},
        {SwChartSeriesType.LimitPx, true},
        {SwChartSeriesType.TWapFillAndOpen, true}, // this should be dashed, same as the line it links to...
        {SwChartSeriesType.TWapTarget, true}, 
        {SwChartSeriesType.TWapBoundaryLower, false}, // ...while this one, having a fill, is solid
        {SwChartSeriesType.TWapBoundaryUpper, false}, // ...while this one, having a fill, is solid
        {SwChartSeriesType.FundingRateAverage, true}, // want this one dashed
    };
    
    /// <summary>
    /// Legend names that differ from the enum member name; GetNameForSeries falls back to ToString
    /// for any other type.
    /// </summary>
    private static readonly Dictionary<SwChartSeriesType, string> _seriesToNameLookup = new()
    {
        {SwChartSeriesType.ActionsFired, "Actions Fired"},
        {SwChartSeriesType.AutomationEdited, "Automation Edited"},
        {SwChartSeriesType.TWapFillAndOpen, "Filled + Open"},
        {SwChartSeriesType.TWapTarget, "Target"},
        {SwChartSeriesType.NoData, "No Data"},
        {SwChartSeriesType.ScaleAlgoFilledOrders, "Filled"},
        {SwChartSeriesType.ScaleAlgoActiveOrders, "Active"},
        {SwChartSeriesType.ActiveOrders, "Active"},
        {SwChartSeriesType.ScaleAlgoOffBookOrders, "Off Book"},
        {SwChartSeriesType.FundingRateAverage, "Avg. Funding"},
    };
    
    /// <summary>
    /// Series types that CheckIsItemExcluded reports, so they can be kept out of legends.
    /// </summary>
    private static readonly HashSet<SwChartSeriesType> _legendItemsToBeExcluded = [ 
        SwChartSeriesType.OfflineBands
    ];
    
    /// <summary>
    /// Cache of palette colours keyed only by series name (plus series id when positive). It
    /// ignores chart and theme, so a name first coloured in one chart or theme keeps that colour
    /// everywhere.
    /// </summary>
    private static readonly Dictionary<string, SKColor> _assignedDefaultColors = [];
    /// <summary>
    /// Palette index last handed out per chart instance id, so each chart cycles through the
    /// defaults on its own.
    /// </summary>
    private static readonly Dictionary<Guid, int> _lastDefaultColorIndexByChart = [];

    private static SKColor GetSkColourFromDefaultsByIndex(int index, bool isDarkTheme)
    {
        // Indexer lookup: an index outside 0 to 9 throws KeyNotFoundException, so callers must
        // keep the index in range.
        return isDarkTheme ? _defaultDarkThemeColors[index] : _defaultLightThemeColors[index];
    }
    
    /// <summary>
    /// Clears only the allocation caches. Colours already written into the exchange, coin,
    /// classification and series tables stay, so those names keep their colours after a reset.
    /// </summary>
    public static void ResetColorAllocationDictionaries()
    {
        _assignedDefaultColors.Clear();
        _lastDefaultColorIndexByChart.Clear();
    }

    /// <summary>
    /// Returns the theme's fixed exchange colour if there is one. Otherwise it allocates a palette
    /// colour and stores it in that theme's table for later calls.
    /// </summary>
    public static SKColor GetExchangeColor(Guid chartInstanceId, string exchangeName,
        bool isDarkTheme)
    {
        if (isDarkTheme)
        {
            if (_exchangeDarkThemeColors.TryGetValue(exchangeName, out var darkThemeColor))
            {
                return darkThemeColor;
            }

            // The new colour is added only to the dark table; the light table gets its own entry
            // the first time a light-theme call asks.
            darkThemeColor = GetNextSeriesColorFromDefaults(chartInstanceId, exchangeName, isDarkTheme);
            _exchangeDarkThemeColors.Add(exchangeName, darkThemeColor);
            
            return darkThemeColor;
        }

        if (_exchangeLightThemeColors.TryGetValue(exchangeName, out var lightThemeColor))
        {
            return lightThemeColor;
        }
        
        _exchangeLightThemeColors.Add(exchangeName, GetNextSeriesColorFromDefaults(chartInstanceId, exchangeName, isDarkTheme));
        return _exchangeLightThemeColors[exchangeName];
    }
    
    /// <summary>
    /// Uses a single coin table for both themes, so the theme only matters the first time an
    /// unknown coin is allocated.
    /// </summary>
    public static SKColor GetCoinColor(Guid chartInstanceId, string coin, bool isDarkTheme)
    {
        if (_coinColors.TryGetValue(coin, out var coinColor))
        {
            return coinColor;
        }
        
        _coinColors.Add(coin, GetNextSeriesColorFromDefaults(chartInstanceId, coin, isDarkTheme));
        return _coinColors[coin];
    }
    
    /// <summary>
    /// Like GetCoinColor but for classifications: on a miss, a palette colour is allocated once and
    /// stored permanently.
    /// </summary>
    public static SKColor GetClassificationColor(Guid chartInstanceId, string classification, bool isDarkTheme)
    {
        if (_classificationColors.TryGetValue(classification, out var classificationColor))
        {
            return classificationColor;
        }

        classificationColor = GetNextSeriesColorFromDefaults(chartInstanceId, classification, isDarkTheme);
        _classificationColors.Add(classification, classificationColor);
        return classificationColor;
    }

    /// <summary>
    /// A positive seriesId gives each instance of a series type its own colour. The lookup key
    /// becomes type name plus id, such as "LastPx2", and the fixed per-type tables are skipped. A
    /// null chart id sends new names to palette index 0.
    /// </summary>
    public static SKColor GetSwSeriesColor(Guid? chartInstanceId, SwChartSeriesType swChartSeriesType, int seriesId, bool isDarkTheme)
    {
        if (seriesId > 0)
        {
            // These per-id colours are cached only in _assignedDefaultColors, never in the series
            // tables, so a reset makes them get allocated again.
            return GetNextSeriesColorFromDefaults(chartInstanceId, swChartSeriesType.ToString(), isDarkTheme, seriesId);
        }
        
        if (isDarkTheme)
        {
            if (!_swDarkThemeSeriesColors.TryGetValue(swChartSeriesType, out var color))
            {
                color = GetNextSeriesColorFromDefaults(chartInstanceId, swChartSeriesType.ToString(), isDarkTheme);
                _swDarkThemeSeriesColors.Add(swChartSeriesType, color);
            }
            return color;
        }
        // Light-theme branch, mirroring the dark one: a miss allocates a palette colour and stores
        // it in the light table.
        if (!_swLightThemeSeriesColors.TryGetValue(swChartSeriesType, out var lightColor))
        {
            lightColor = GetNextSeriesColorFromDefaults(chartInstanceId, swChartSeriesType.ToString(), isDarkTheme);
            _swLightThemeSeriesColors.Add(swChartSeriesType, lightColor);
        }
        return lightColor;
    }

    /// <summary>
    /// Builds a fresh line paint at stroke 1.5 with the series colour. Dashed types share the
    /// single static dash effect rather than each getting a copy.
    /// </summary>
    public static SolidColorPaint GetSwLineSeriesPaint(Guid chartInstanceId, SwChartSeriesType swChartSeriesType, int seriesId, bool darkTheme)
    {
        return new SolidColorPaint(GetSwSeriesColor(chartInstanceId, swChartSeriesType, seriesId, darkTheme))
        {
            StrokeThickness = 1.5f,
            PathEffect = CheckIsDashedSeries(swChartSeriesType) ? _standardDashEffect : null
        };
    }

    /// <summary>
    /// A null side is treated as Buy, so the paint uses the active-buy resource colour.
    /// </summary>
    public static SolidColorPaint GetAlgoOrderSeriesPaint(BuySell? buySell = null)
    {
        var color = GetActiveOrderColor(buySell ?? BuySell.Buy);
        return new SolidColorPaint(color)
        {
            StrokeThickness = 1,
            IsAntialias = true
        };
    }

    /// <summary>
    /// The resource colour is rebuilt from R, G and B only, so the result is always opaque. If the
    /// resource is missing, opaque white is returned.
    /// </summary>
    public static SKColor GetActiveOrderColor(BuySell buySell)
    {
        var color = SKColors.White;
        string colorResourceKey = buySell == BuySell.Buy ? _activeBuyOrderColorResource : _activeSellOrderColorResource;
        
        if (PlatformServices.Assets.TryGetColorAssetFromResource(colorResourceKey, out var colorAsset))
        {
            return new SKColor(colorAsset!.R, colorAsset.G, colorAsset.B);
        }
        
        return color;
    }

    /// <summary>
    /// Active orders use the active resource keys. Off-book and filled scale orders switch to their
    /// own keys and get a reduced alpha from GetOrderStateAlpha. Any other series type keeps the
    /// active key and full opacity.
    /// </summary>
    public static SKColor GetScaleOrderColor(SwChartSeriesType seriesType, BuySell buySell)
    {
        var color = SKColors.White;
        string colorResourceKey = buySell == BuySell.Buy ? _activeBuyOrderColorResource : _activeSellOrderColorResource;

        if (seriesType == SwChartSeriesType.ScaleAlgoOffBookOrders)
        {
            colorResourceKey = buySell == BuySell.Buy ? _offBookBuyOrderColorResource : _offBookSellOrderColorResource;
        } else if (seriesType == SwChartSeriesType.ScaleAlgoFilledOrders)
        {
            colorResourceKey = buySell == BuySell.Buy ? _filledBuyOrderColorResource : _filledSellOrderColorResource;
        }

        if (PlatformServices.Assets.TryGetColorAssetFromResource(colorResourceKey, out var colorAsset))
        {
            return new SKColor(colorAsset!.R, colorAsset.G, colorAsset.B, GetOrderStateAlpha(seriesType));
        }

        // Fallback when the resource is absent: opaque white, without the state alpha applied.
        return color;
    }
    
    /// <summary>
    /// Filled orders get alpha 192 and off-book orders 164, so they draw fainter than active
    /// orders, which stay at 255.
    /// </summary>
    private static byte GetOrderStateAlpha(SwChartSeriesType seriesType)
    {
        return seriesType switch
        {
            SwChartSeriesType.ScaleAlgoFilledOrders => 192,
            SwChartSeriesType.ScaleAlgoOffBookOrders => 164,
            _ => byte.MaxValue
        };
    }
    
    /// <summary>
    /// Accepts any Enum but throws ArgumentException unless it is a SwChartSeriesType. The colour
    /// is resolved like GetSwSeriesColor with no series id: fixed table first, then a stored
    /// palette allocation.
    /// </summary>
    public static SolidColorPaint GetSwPlotBandColor(Guid chartInstanceId, Enum type, bool isDarkTheme)
    {
        SwChartSeriesType pbt;
        
        if (type is SwChartSeriesType series)
        {
            pbt = series;
        }
        else
        {
            throw new ArgumentException("type must be of type SwChartSeriesType");
        }

        SKColor color;
        
        if (isDarkTheme)
        {
            if (!_swDarkThemeSeriesColors.TryGetValue(pbt, out color))
            {
                color = GetNextSeriesColorFromDefaults(chartInstanceId, pbt.ToString(), isDarkTheme);
                _swDarkThemeSeriesColors.Add(pbt, color);
            }
        }
        else
        {
            if (!_swLightThemeSeriesColors.TryGetValue(pbt, out color))
            {
                color = GetNextSeriesColorFromDefaults(chartInstanceId, pbt.ToString(), isDarkTheme);
                _swLightThemeSeriesColors.Add(pbt, color);
            }
        }
        
        if (type is not SwChartSeriesType seriesType)
        {
            return new (color);
        }

        // Returns a paint with stroke 1.5, antialiasing, and the shared dash effect when the type
        // is marked dashed.
        var isDashedSeries = CheckIsDashedSeries(seriesType);
        return new SolidColorPaint(color)
        {
            StrokeThickness = 1.5f,
            PathEffect = isDashedSeries ? _standardDashEffect : null,
            IsAntialias = true
        };

    }

    /// <summary>
    /// GetValueOrDefault means any type absent from _seriesHasDashEffects counts as solid.
    /// </summary>
    public static bool CheckIsDashedSeries(SwChartSeriesType swChartSeriesType)
    {
        return _seriesHasDashEffects.GetValueOrDefault(swChartSeriesType, false);
    }
    
    /// <summary>
    /// Allocates a default-palette colour for a series name and remembers it. A positive seriesId
    /// is appended to the name, so each numbered instance is cached separately. With a null chart
    /// id the colour is always palette index 0.
    /// </summary>
    public static SKColor GetNextSeriesColorFromDefaults(Guid? chartSeriesCollectionGuid, string seriesName, bool isDarkTheme, int seriesId = 0)
    {
        if (seriesId > 0)
        {
            // For example, "Memory" with seriesId 3 becomes the key "Memory3".
            seriesName += seriesId.ToString();
        }
        
        // Check we haven't assigned this before so we return it 
        if (_assignedDefaultColors.TryGetValue(seriesName, out var previous))
        {
            return previous;
        }
        
        // Any name already cached returned early above, so only new names reach this point, and
        // only they advance a chart's index.
        var assignColor = default(SKColor);
        if (chartSeriesCollectionGuid is null)
        {
            assignColor = GetSkColourFromDefaultsByIndex(0, isDarkTheme);
            
            // add for re-use 
            _assignedDefaultColors[seriesName] = assignColor;
            return assignColor;
        }
        
        // If we've checked for an existing color and found none, this should be a new instance, class, or a brand new series
        if (!_lastDefaultColorIndexByChart.TryGetValue(chartSeriesCollectionGuid.Value, out var currentChartDefaultIndex))
        {
            // On a chart's first allocation, TryGetValue leaves the index at its default of 0, so
            // the first new name gets palette entry 0 and 0 is recorded.
            _lastDefaultColorIndexByChart.Add(chartSeriesCollectionGuid.Value, currentChartDefaultIndex);
        }
        else
        {
            // Later allocations pre-increment and wrap past the last index. If a chart's last
            // index was 9, the next is 10, which exceeds Count - 1 (9), so it resets to 0 and the
            // eleventh new name reuses the first colour.
            if (++currentChartDefaultIndex > _defaultDarkThemeColors.Count - 1)
            {
                currentChartDefaultIndex = 0;
            }
            _lastDefaultColorIndexByChart[chartSeriesCollectionGuid.Value] = currentChartDefaultIndex;
        }
        
        // The index counter is shared by both themes, but the palette used depends on isDarkTheme.
        // The chosen colour is cached under the name for all later calls.
        assignColor = GetSkColourFromDefaultsByIndex(currentChartDefaultIndex, isDarkTheme);
        _assignedDefaultColors[seriesName] = assignColor;
        return assignColor;
    }
    
    public static string GetNameForSeries(SwChartSeriesType swChartSeriesType)
    {
        // Uses the friendly label when one exists; for example, TWapTarget becomes "Target", while
        // LastPx falls back to "LastPx".
        return _seriesToNameLookup.GetValueOrDefault(swChartSeriesType) ?? swChartSeriesType.ToString();
    }
    
    /// <summary>
    /// A simple set membership test; only OfflineBands is currently in the set.
    /// </summary>
    public static bool CheckIsItemExcluded(SwChartSeriesType seriesType) {
        return _legendItemsToBeExcluded.Contains(seriesType);
    }
}
