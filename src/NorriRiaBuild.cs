namespace ScreenReaderTool;

internal static class NorriRiaBuild
{
    public const bool DefaultMock = false;
    public const bool IsDevelopmentBuild =
#if NORRIRIA_DEV_BUILD
        true;
#else
        false;
#endif

    public const bool LegacyIncluded =
#if NORRIRIA_INCLUDE_LEGACY
        true;
#else
        false;
#endif

    public static bool UseMock => false;

    public static bool UseLegacy =>
#if NORRIRIA_INCLUDE_LEGACY
        IsDevelopmentBuild;
#else
        false;
#endif
}
