// Stand-in for the CommunityToolkit.Maui package (not served here): the status bar behaviour, which
// prints the colour and style it was given, and the file saver, which writes into PHONE/saved/
// (PHONE is $PHONE_DIR, default ./phone) where the phone's save dialog would ask for a folder.
namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
        {
            return builder;
        }
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum StatusBarStyle
    {
        Default,
        LightContent,
        DarkContent
    }
}

namespace CommunityToolkit.Maui.Behaviors
{
    using CommunityToolkit.Maui.Core;

    public class StatusBarBehavior : Behavior<Page>
    {
        public Color StatusBarColor { get; set; }

        public StatusBarStyle StatusBarStyle { get; set; }

        protected override void OnAttachedTo(Page bindable)
        {
            base.OnAttachedTo(bindable);
            Console.WriteLine($"# status bar: {StatusBarColor?.ToArgbHex()} {StatusBarStyle}");
        }
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public record FileSaverResult(string FilePath);

    public interface IFileSaver
    {
        Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
    }

    public static class FileSaver
    {
        public static IFileSaver Default { get; } = new PhoneFileSaver();
    }

    class PhoneFileSaver : IFileSaver
    {
        public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
        {
            var folder = Path.Combine(Path.GetFullPath(Environment.GetEnvironmentVariable("PHONE_DIR") ?? "./phone"), "saved");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, fileName);
            await using (var file = File.Create(path))
            {
                await stream.CopyToAsync(file, cancellationToken);
            }
            Console.WriteLine($"# saved: {fileName}");
            return new FileSaverResult(path);
        }
    }
}

namespace CommunityToolkit.Maui.SourceGenerators.Attributes
{
    /// <summary>
    /// Marks a class for the toolkit's generated TextColorTo animation; nothing here generates it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TextColorToAttribute : Attribute
    {
    }
}
