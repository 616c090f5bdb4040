/*
 * Holds file and folder paths, set once at creation through init accessors, for the Local
 * Directories dev tool.
 */
using MITEVEX.ViewModels.ViewModels.DevTools;

namespace BriveZa.DevTools.ViewModels;


[DevToolName("Local Directories")]
public class DevToolsDirectoriesViewModel : DevToolViewModelBase
{
    public string LogFolderPath { get; init; }
    public string EngineSettingsFilePath { get; init; }
    public string UISettingsFilePath { get; init; }
    public string AutomationsFilePath { get; init; }
    public string AlgoFolderPath { get; init; }
    public string DumpFilePath { get; init; }
}
