using System.Globalization;

namespace ScreenReaderTool;

/// <summary>
/// Remembers until when the pupil chose to wait with an update ("Vent 24 timer"), across restarts.
/// </summary>
internal sealed class UpdateReminder
{
    private readonly string _path;
    private DateTimeOffset _deferredUntil;

    public UpdateReminder(string path)
    {
        _path = path;
        try
        {
            if (File.Exists(path) && DateTimeOffset.TryParseExact(File.ReadAllText(path).Trim(), "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
                _deferredUntil = value;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public DateTimeOffset DeferredUntil
    {
        get => _deferredUntil;
        set
        {
            _deferredUntil = value;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, value.ToString("O", CultureInfo.InvariantCulture));
        }
    }
}
