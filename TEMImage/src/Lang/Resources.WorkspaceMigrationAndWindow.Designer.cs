namespace TEMImage.Lang;

public partial class Resources
{
    public static string Workspace_MigrationNoRxTxSpecs
    {
        get { return ResourceManager.GetString("Workspace_MigrationNoRxTxSpecs", resourceCulture); }
    }

    public static string Workspace_MigrationPreparing
    {
        get { return ResourceManager.GetString("Workspace_MigrationPreparing", resourceCulture); }
    }

    public static string Workspace_MigrationReadingLegacy
    {
        get { return ResourceManager.GetString("Workspace_MigrationReadingLegacy", resourceCulture); }
    }

    public static string Workspace_MigrationStacking
    {
        get { return ResourceManager.GetString("Workspace_MigrationStacking", resourceCulture); }
    }

    public static string Workspace_MigrationToNewFile
    {
        get { return ResourceManager.GetString("Workspace_MigrationToNewFile", resourceCulture); }
    }

    public static string Workspace_OpeningDatabase
    {
        get { return ResourceManager.GetString("Workspace_OpeningDatabase", resourceCulture); }
    }

    public static string Workspace_OverwriteFailedMessage
    {
        get { return ResourceManager.GetString("Workspace_OverwriteFailedMessage", resourceCulture); }
    }

    public static string Workspace_PickNameTitle
    {
        get { return ResourceManager.GetString("Workspace_PickNameTitle", resourceCulture); }
    }

    public static string Workspace_PickOpenTitle
    {
        get { return ResourceManager.GetString("Workspace_PickOpenTitle", resourceCulture); }
    }

    public static string Workspace_RecentHeader
    {
        get { return ResourceManager.GetString("Workspace_RecentHeader", resourceCulture); }
    }

    public static string Workspace_SwitchAndCancelInversions
    {
        get { return ResourceManager.GetString("Workspace_SwitchAndCancelInversions", resourceCulture); }
    }

    public static string Workspace_SwitchRunningInversionsMessage
    {
        get { return ResourceManager.GetString("Workspace_SwitchRunningInversionsMessage", resourceCulture); }
    }

    public static string Workspace_SwitchRunningInversionsTitle
    {
        get { return ResourceManager.GetString("Workspace_SwitchRunningInversionsTitle", resourceCulture); }
    }

    public static string Workspace_ToolTipCreateNew
    {
        get { return ResourceManager.GetString("Workspace_ToolTipCreateNew", resourceCulture); }
    }

    public static string Workspace_ToolTipOpen
    {
        get { return ResourceManager.GetString("Workspace_ToolTipOpen", resourceCulture); }
    }

    public static string Workspace_ToolTipOpenSelected
    {
        get { return ResourceManager.GetString("Workspace_ToolTipOpenSelected", resourceCulture); }
    }

    public static string Workspace_WindowTitle
    {
        get { return ResourceManager.GetString("Workspace_WindowTitle", resourceCulture); }
    }
}
