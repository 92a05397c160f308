namespace AlterPhone.Core;

/// <summary>
/// Per-user data folder: settings, history, recordings and logs live in the user profile. Both
/// folders exist once read, since their callers write into them directly.
/// </summary>
public static class AppPaths
{
    public static string DataDir =>
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlterPhone")).FullName;

    public static string LogsDir => Directory.CreateDirectory(Path.Combine(DataDir, "Logs")).FullName;
}
