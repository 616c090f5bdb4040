/*
 * Holds an optional oracle time with its constituent and invalid times; both lists start empty.
 */
using MITEVEX.Models.DTO.System;

namespace MITEVEX.Engine.Time;

public class SWOracleTime
{
    public TimeDataDTO? OracleTime { get; set; }
    public List<TimeDataDTO> Constituents { get; set; } = [];
    public List<TimeDataDTO> InvalidTimes { get; set; } = [];
}
