/*
 * Plain data describing one trade action type: its name, an optional Guid, and whether it is an
 * algo.
 */
using System;

namespace MITEVEX.ViewModels.ViewModels.Automations.Actions;
public class TradeActionType
{
    public Guid? Guid { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool IsAlgo { get; init; }
}
