namespace MITEVEX.Models.DTO.System;

/// <summary>
/// State of the stats stream from one NewDelhi server; a snapshot arrives as Connected.
/// </summary>
public enum NewDelhiStatsConnectionState
{
    Connected = 0,
    Error = 1,
}
