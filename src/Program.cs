using ERWebWatcher;

ApplicationConfiguration.Initialize();
Application.Run(new MainForm());

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
