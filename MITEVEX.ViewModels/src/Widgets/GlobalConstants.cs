namespace MITEVEX.ViewModels.Widgets;

public static class GlobalConstants
{
    /// <summary>
    /// The API key id of the risk metric that aggregates all accounts: it carries no key.
    /// </summary>
    public const string AllUniqueKeys = "";
}
