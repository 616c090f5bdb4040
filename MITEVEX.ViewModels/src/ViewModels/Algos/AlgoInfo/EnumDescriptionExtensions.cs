using System.ComponentModel;
using System.Reflection;
using MITEVEX.Core.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Algos.AlgoInfo;

public static class EnumDescriptionExtensions
{
    /// <summary>
    /// The value's [Description] text, or its name in words when it carries none.
    /// </summary>
    public static string GetDescription(this Enum value) =>
        value.GetType().GetField(value.GetPrimaryName())?.GetCustomAttribute<DescriptionAttribute>()?.Description
        ?? value.SeparateOnCapitalLetters();
}
