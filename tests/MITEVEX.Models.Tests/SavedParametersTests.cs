/*
 * Checks SWSerializer's type-tagged JSON for execution algo parameters, automation action
 * parameters and order requests. Writing puts a $type tag with the class and assembly names into
 * the JSON. Reading through the base type resolves that tag, also loads a tag that names the class
 * under the engine assembly, and refuses JSON whose tag is missing, unknown or names a class that
 * is not algo parameters.
 */
using System.Text.Json;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Tests;

/// <summary>
/// Algo parameters, automations and order requests are stored and sent as JSON through
/// SWSerializer and must read back as the concrete class they were written from.
/// </summary>
public class SavedParametersTests
{
    /// <summary>
    /// A negative total quantity stands for a sell; the tests expect BuySell to come out as Sell
    /// from that sign.
    /// </summary>
    private static IcebergParams SellIceberg() => new()
    {
        SymbolSW = "BTC-USDT",
        TotalOrderQuantity = -10m,
        IndividualOrderQuantity = 2m,
        LimitPrice = 65000m,
    };

    [Fact]
    public void Algo_parameters_read_back_as_their_concrete_type_under_the_Models_assembly_name()
    {
        string json = SWSerializer.Serialize<ExecutionAlgoParameters>(SellIceberg());

        // The exact tag string is asserted, so renaming the class, its namespace or its assembly
        // changes the stored form and fails this test.
        Assert.Contains("\"$type\":\"MITEVEX.Models.EngineModels.Algos.Execution.IcebergParams, MITEVEX.Models\"", json);
        var read = Assert.IsType<IcebergParams>(SWSerializer.Deserialize<ExecutionAlgoParameters>(json));
        Assert.Equal(-10m, read.TotalOrderQuantity);
        Assert.Equal(65000m, read.LimitPrice);
        Assert.Equal(BuySell.Sell, read.BuySell);
    }

    [Fact]
    public void Algo_parameters_saved_under_the_Engine_assembly_still_load()
    {
        // The tag is rewritten to the engine assembly's name, as in JSON saved under that
        // assembly, and must still load as the models class.
        string json = SWSerializer.Serialize<ExecutionAlgoParameters>(SellIceberg())
            .Replace("MITEVEX.Models.EngineModels.Algos.Execution.IcebergParams, MITEVEX.Models",
                     "MITEVEX.Engine.Algos.Execution.IcebergParams, MITEVEX.Engine");

        var read = Assert.IsType<IcebergParams>(SWSerializer.Deserialize<ExecutionAlgoParameters>(json));
        Assert.Equal(2m, read.IndividualOrderQuantity);
    }

    /// <summary>
    /// The three refused cases are no $type at all, a class name that does not exist, and an
    /// existing class that is not ExecutionAlgoParameters.
    /// </summary>
    [Theory]
    [InlineData("{\"SymbolSW\":\"BTC-USDT\"}")]
    [InlineData("{\"$type\":\"MITEVEX.Models.EngineModels.Algos.Execution.NoSuchParams, MITEVEX.Models\"}")]
    [InlineData("{\"$type\":\"MITEVEX.Models.EngineModels.OrderBookEntry, MITEVEX.Models\"}")]
    public void Algo_parameters_without_a_loadable_parameters_type_are_refused(string json)
    {
        // Each case must throw JsonException rather than return null or an object of the wrong
        // type.
        Assert.Throws<JsonException>(() => SWSerializer.Deserialize<ExecutionAlgoParameters>(json));
    }

    [Fact]
    public void An_automation_action_reads_back_with_its_algo_parameters()
    {
        // The variable is declared as the interface, so serialisation starts from
        // IActionParameters, and the nested algo parameters form a second polymorphic level.
        IActionParameters action = new StartAlgoActionParameters
        {
            AlgoParameters = SellIceberg(),
            ExecutionAlgoName = ExecutionAlgoName.Iceberg,
            Account = new ApiKeyDTO { UniqueId = "key-1", AccountName = "Main" },
        };

        var read = Assert.IsType<StartAlgoActionParameters>(
            SWSerializer.Deserialize<IActionParameters>(SWSerializer.Serialize(action)));

        Assert.Equal("key-1", read.Account.UniqueId);
        Assert.Equal(ExecutionAlgoName.Iceberg, read.ExecutionAlgoName);
        Assert.Equal(65000m, Assert.IsType<IcebergParams>(read.AlgoParameters).LimitPrice);
    }

    [Fact]
    public void An_order_request_reads_back_as_its_order_kind()
    {
        // Quantity -3 should read back as a sell, and TimeInForce IOC must survive alongside the
        // price.
        SWPlaceOrder order = new SWPlaceLimitOrder { SymbolSW = "ETH-USDT", Quantity = -3m, Price = 2500m, TimeInForce = TimeInForce.IOC };

        var read = Assert.IsType<SWPlaceLimitOrder>(SWSerializer.Deserialize<SWPlaceOrder>(SWSerializer.Serialize(order)));

        Assert.Equal(2500m, read.Price);
        Assert.Equal(TimeInForce.IOC, read.TimeInForce);
        Assert.Equal(BuySell.Sell, read.BuySell);
    }
}
