namespace ScreenReaderTool;

/// <summary>
/// A notice about NorriRia access. The demo and test notices open a window;
/// a backend error code arms the status-bar retry with the same text as
/// <see cref="NorriRiaApiException.UserMessage"/>.
/// </summary>
internal sealed class AccessNotice
{
    private static readonly Uri SchoolRegistration = new("https://norriria.dk/");

    private AccessNotice(string key, string title, string message, Uri? schoolRegistrationUrl,
        bool canRetry, bool canRegister, string dismissLabel = "Luk")
    {
        Key = key;
        Title = title;
        Message = message;
        SchoolRegistrationUrl = schoolRegistrationUrl;
        CanRetry = canRetry;
        CanRegister = canRegister;
        DismissLabel = dismissLabel;
    }

    public string Key { get; }
    public string Title { get; }
    public string Message { get; }
    public Uri? SchoolRegistrationUrl { get; }
    public bool CanRetry { get; }
    public bool CanRegister { get; }
    public string DismissLabel { get; }

    public static AccessNotice Demo { get; } = new("DEMO_MODE", "Du prøver NorriRia",
        "Du bruger en demo med begrænset oplæsning. Bed skolen oprette NorriRia, så får du fuld adgang med din skolemail.",
        SchoolRegistration, false, true);

    public static AccessNotice Mock { get; } = new("MOCK_TEST", "Udviklingstest",
        "NorriRia kører som udviklingstest. Der er ingen rigtig tale eller providerkald, og lyden er teststilhed.",
        null, false, false, "Forstået");

    /// <summary>The notice for a backend error code; <paramref name="canRetry"/> false when a retry would not repeat the failed action.</summary>
    public static AccessNotice Failure(string code, bool canRetry = true)
    {
        var error = new NorriRiaApiException(code);
        var exhausted = error.Code == "DEMO_EXHAUSTED";
        var title = exhausted ? "Prøven er slut" : "NorriRia er ikke klar";
        return new(error.Code, title, error.UserMessage, exhausted ? SchoolRegistration : null,
            canRetry && !exhausted, exhausted);
    }
}
