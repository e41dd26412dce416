/*
 * Builds the main page around a hybrid web view. The constructor wires the view to the shared
 * JS-invoke service, then colors the status bar from the saved theme preference. The hardware back
 * button is passed to a JavaScript handler instead of closing the page.
 */
using System.Text.Json;

using TraceTrainerNet8.Commons;
using TraceTrainerNet8.Services;
using TraceTrainerNet8.Stores;

using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Behaviors;

using HybridWebView;


namespace TraceTrainerNet8;


public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();

        InitHybridWebView();

        InitStatusBarStyle();
    }


    private void InitStatusBarStyle()
    {
        // With no saved preference this falls to the 白 style. 黑 gives a black bar with light
        // icons, and any other value keeps the WhiteSmoke bar with dark icons.
        int themeType = Preferences.Get(GlobalData.PREFERENCES_THEME_TYPE, (int)MetaData.StyleType.白);

        Color targetColor = Colors.WhiteSmoke;
        var targetStyle = StatusBarStyle.DarkContent;

        switch (themeType)
        {
            case (int)MetaData.StyleType.黑:
                targetColor = Colors.Black;
                targetStyle = StatusBarStyle.LightContent;
                break;
            case (int)MetaData.StyleType.白:
                break;
        }


        this.Behaviors.Add(new StatusBarBehavior
        {
            StatusBarColor = targetColor,
            StatusBarStyle = targetStyle
        });
    }


    private void InitHybridWebView()
    {
        hybridWebView.EnableWebDevTools = true;

        hybridWebView.Scale = 1;

        JSInvokeService jsInvokeService = Host.ServiceProvider.GetService<JSInvokeService>();
        // The same singleton both holds a reference to this view and serves as its JS invoke
        // target.
        jsInvokeService.SetHybridWebView(this.hybridWebView);
        hybridWebView.JSInvokeTarget = jsInvokeService;

        hybridWebView.Navigated += HybridWebView_Navigated;
    }


    protected override bool OnBackButtonPressed()
    {
        Task.Run(async () =>
        {
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await this.hybridWebView.InvokeJsMethodAsync("CSReceiver.OnBackButtonPressed");
            });
        });

        // Returning true consumes the press, so the page is not popped. The JS call runs in the
        // background and is dispatched to the main thread.
        return true;
    }


    private async void HybridWebView_Navigated(object sender, WebNavigatedEventArgs e)
    {
    }


    private void HybridWebView_RawMessageReceived(object sender, HybridWebViewRawMessageReceivedEventArgs e)
    {
    }
}
