using ERWebWatcher;

// Top-level statements give the entry point no [STAThread], so the window runs on its own
// single-threaded apartment thread.
var ui = new Thread(() =>
{
    ApplicationConfiguration.Initialize();
    Application.Run(new MainForm());
});
ui.SetApartmentState(ApartmentState.STA);
ui.Start();
ui.Join();

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
