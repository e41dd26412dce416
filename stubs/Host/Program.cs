// Stand-in for what Android does to start the app: it creates MainApplication, runs its OnCreate and
// opens the app's window, so MainPage and its web view load. Then it plays the page: each input line
// is a page message ("MethodName [json args]"), or "#back" for the phone's back button. At the end of
// input it waits until 3 s pass with no output line, then exits; ExitApp ends it at once.
using TraceTrainerNet8;

var output = new WatchedWriter(Console.Out);
Console.SetOut(output);

var app = new MainApplication();
app.OnCreate();
var window = (Window)app.Application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
var page = (MainPage)window.Page;
var webView = (HybridWebView.HybridWebView)page.Content;
webView.LoadPage();

string line;
while ((line = Console.In.ReadLine()) != null)
{
    if (line.Trim().Length == 0)
    {
        continue;
    }
    if (line.Trim() == "#back")
    {
        page.SendBackButtonPressed();
        continue;
    }
    try
    {
        await webView.ReceiveMessageAsync(line);
    }
    catch (Exception e)
    {
        Console.WriteLine($"# error: {(e.InnerException ?? e).Message}");
    }
}

TimeSpan quiet;
while ((quiet = DateTime.UtcNow - output.LastLine) < TimeSpan.FromSeconds(3))
{
    await Task.Delay(TimeSpan.FromSeconds(3) - quiet);
}

/// <summary>
/// Console output that remembers when its last line was written.
/// </summary>
class WatchedWriter(TextWriter inner) : TextWriter
{
    public DateTime LastLine { get; private set; } = DateTime.UtcNow;

    public override System.Text.Encoding Encoding => inner.Encoding;

    public override void Write(char value) => inner.Write(value);

    public override void WriteLine(string value)
    {
        lock (this)
        {
            inner.WriteLine(value);
            inner.Flush();
            LastLine = DateTime.UtcNow;
        }
    }
}
