namespace TraceTrainerNet8;

/// <summary>
/// The application class that Android starts; it builds the MAUI app.
/// </summary>
public class MainApplication : MauiApplication
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
