// Stand-in for the HybridWebView package: the phone's web view that shows the app's page. Page
// messages arrive as "MethodName [json args]" lines (typed to the host) and are delivered to
// JSInvokeTarget as the real bridge does; every call into the page is written as one line,
// "CSReceiver.Name(arg1,arg2,...)", each argument as JSON.
using System.Reflection;
using System.Text.Json;

namespace HybridWebView
{
    public class HybridWebView : WebView
    {
        public string HybridAssetRoot { get; set; }

        public string MainFile { get; set; }

        public bool EnableWebDevTools { get; set; }

        public object JSInvokeTarget { get; set; }

        public event EventHandler<HybridWebViewRawMessageReceivedEventArgs> RawMessageReceived;

        /// <summary>
        /// Loads HybridAssetRoot/MainFile from the app package (Resources/Raw beside the program);
        /// the start fails when the page is missing.
        /// </summary>
        public void LoadPage()
        {
            var page = Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", HybridAssetRoot, MainFile);
            if (!File.Exists(page))
            {
                throw new FileNotFoundException($"the page {HybridAssetRoot}/{MainFile} is missing", page);
            }
            Console.WriteLine($"# page: {HybridAssetRoot}/{MainFile} loaded");
            ((IWebViewController)this).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = page }, page, WebNavigationResult.Success));
        }

        /// <summary>
        /// One message from the page: a method of JSInvokeTarget and a JSON array of its arguments.
        /// A plain text message is handed to RawMessageReceived.
        /// </summary>
        public async Task ReceiveMessageAsync(string message)
        {
            message = message.Trim();
            int split = message.IndexOf(' ');
            string name = split < 0 ? message : message[..split];
            string json = split < 0 ? "[]" : message[(split + 1)..].Trim();
            var method = JSInvokeTarget?.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
            if (method == null || !json.StartsWith('['))
            {
                RawMessageReceived?.Invoke(this, new HybridWebViewRawMessageReceivedEventArgs(message));
                return;
            }
            var values = JsonSerializer.Deserialize<JsonElement[]>(json);
            var parameters = method.GetParameters();
            var arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                arguments[i] = i < values.Length ? values[i].Deserialize(parameters[i].ParameterType)
                    : parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                    : parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null;
            }
            if (method.Invoke(JSInvokeTarget, arguments) is Task task)
            {
                await task;
            }
        }

        public Task InvokeJsMethodAsync(string methodName, params object[] paramValues)
        {
            var arguments = (paramValues ?? []).Select(x => JsonSerializer.Serialize(x));
            Console.WriteLine($"{methodName}({string.Join(",", arguments)})");
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class HybridWebViewServiceCollectionExtensions
    {
        /// <summary>
        /// The stand-in needs no services of its own.
        /// </summary>
        public static IServiceCollection AddHybridWebView(this IServiceCollection services)
        {
            return services;
        }
    }
}
