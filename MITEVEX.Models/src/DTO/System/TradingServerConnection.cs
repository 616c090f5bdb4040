using MITEVEX.Models.DTO.System;

namespace MITEVEX.Models.DTO.System;
/// <summary>
/// Describes one out-bound link to a New Delhi trading server.
/// </summary>
public sealed record TradingServerConnection(
    int    NewDelhiId,
    string Endpoint);
