namespace MITEVEX.Core.Utilities
{
    /// <summary>
    /// The build configuration this assembly was compiled in: DEBUG gives Debug, the RC symbol gives
    /// RC, anything else Stable.
    /// </summary>
    public static class BuildConfigStatics
    {
#if DEBUG
        public static BuildConfiguration SelectedBuildConfiguration { get; } = BuildConfiguration.Debug;
#elif RC
        public static BuildConfiguration SelectedBuildConfiguration { get; } = BuildConfiguration.RC;
#else
        public static BuildConfiguration SelectedBuildConfiguration { get; } = BuildConfiguration.Stable;
#endif

        public static bool IsDebug => SelectedBuildConfiguration is BuildConfiguration.Debug
            or BuildConfiguration.DebugWWWin or BuildConfiguration.DebugLinux;

        public static bool IsNotDebug => !IsDebug;

        public static bool IsRC => SelectedBuildConfiguration == BuildConfiguration.RC;

        public static bool IsStable => SelectedBuildConfiguration == BuildConfiguration.Stable;
    }
}
