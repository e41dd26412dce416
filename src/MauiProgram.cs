/*
 * Builds the MAUI app by registering the app type, the community toolkit and one font, then the
 * hybrid web view services. It also registers the app's stores and services, plus AutoMapper
 * profiles found in the assembly that holds MapperConfig.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Behaviors;

using TraceTrainerNet8.Stores;
using TraceTrainerNet8.Services;
using TraceTrainerNet8.AutoMapperConfig;

namespace TraceTrainerNet8;
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        builder.Services.AddHybridWebView();

        // Each store and service is a singleton, so every resolution shares one instance,
        // including the JSInvokeService that MainPage fetches.
        builder.Services.AddSingleton<IDBStore, DBStore>();
        builder.Services.AddSingleton<DBService>();
        builder.Services.AddSingleton<IBluetoothStore, BluetoothStore>();
        builder.Services.AddSingleton<BluetoothService>();
        builder.Services.AddSingleton<JSInvokeService>();
        builder.Services.AddSingleton<ClipService>();
        builder.Services.AddSingleton<PhoneStore>();
        builder.Services.AddSingleton<PhoneService>();
        builder.Services.AddSingleton<ExcelStore>();
        builder.Services.AddSingleton<ExportService>();

        builder.Services.AddAutoMapper(typeof(MapperConfig));

        return builder.Build();
    }
}
