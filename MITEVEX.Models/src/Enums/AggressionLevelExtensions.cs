/*
 * Lists every AggressionLevel value except Override, in the order Enum.GetValues returns them.
 */
namespace MITEVEX.Models.Enums;

public static class AggressionLevelExtensions
{
    public static List<AggressionLevel> GetNonOverideValues()
    {
        var allValues = Enum.GetValues(typeof(AggressionLevel)).Cast<AggressionLevel>().ToList();
        allValues.Remove(AggressionLevel.Override);
        return allValues;
    }
}
