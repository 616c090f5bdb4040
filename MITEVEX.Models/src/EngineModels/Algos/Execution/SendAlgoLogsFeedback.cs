/*
 * Result of a send-logs request: success carries the algo's guid as a string plus its info,
 * failure carries only an error message.
 */
using MITEVEX.Models.DTO.Algo.Execution;
using System.Text.Json.Serialization;

namespace MITEVEX.Models.EngineModels.Algos.Execution;

public class SendAlgoLogsFeedback
{
    /// <summary>
    /// JsonInclude lets the serializer read and write these properties although their setters are
    /// protected.
    /// </summary>
    [JsonInclude]
    public string Guid { get; protected set; }

    [JsonInclude]
    public AlgoInfoDTO AlgoInfo { get; protected set; }

    [JsonInclude]
    public bool Success { get; protected set; }

    [JsonInclude]
    public string ErrorMessage { get; protected set; }

    [JsonConstructor]
    private SendAlgoLogsFeedback()
    {
    }

    public SendAlgoLogsFeedback(Guid guid, AlgoInfoDTO algoInfo)
    {
        // The guid is stored in its default text form, 32 hex digits in hyphenated groups.
        Guid = guid.ToString();
        AlgoInfo = algoInfo;
        Success = true;
    }

    public SendAlgoLogsFeedback(string errorMessage)
    {
        Success = false;
        ErrorMessage = errorMessage;
    }
}
