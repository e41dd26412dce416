namespace TraceTrainerNet8;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The app has one window, which shows MainPage.
    /// </summary>
    protected override Window CreateWindow(IActivationState activationState)
    {
        return new Window(new MainPage());
    }
}
