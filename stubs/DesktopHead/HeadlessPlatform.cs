// Stand-in for what the WinUI head gives the MAUI app: the platform application (its services and
// Application), and handlers on the application and its window carrying the MAUI context (so
// routes and pages resolve from the app's services); the shell's shown tab gets its page. No native
// views are made. The application's Quit (tray Quit, AppExitSequence) ends the head's UI loop.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace VALNOTRA.Desktop.Head;

public sealed class HeadlessPlatform : IPlatformApplication
{
    private HeadlessPlatform(IServiceProvider services, IApplication application)
    {
        Services = services;
        Application = application;
    }

    public IServiceProvider Services { get; }
    public IApplication Application { get; }

    /// <summary>
    /// Makes <paramref name="app"/>'s application current and opens its window the way the WinUI
    /// head does (Application.CreateWindow); <paramref name="quit"/> runs on Application.Quit.
    /// </summary>
    public static Window Open(MauiApp app, Action quit)
    {
        var context = new MauiContext(app.Services);
        var application = app.Services.GetRequiredService<IApplication>();
        Current = new HeadlessPlatform(app.Services, application);
        IPlatformApplication.Current = Current;
        ((Element)application).Handler = new Handler(context, quit);
        var window = (Window)application.CreateWindow(null);
        window.Handler = new Handler(context, null);
        // The shell's platform view makes the page of the tab it shows; here that is done on each
        // navigation.
        if (window.Page is Shell shell)
        {
            void Realize() => (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();
            shell.Navigated += (_, _) => Realize();
            shell.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(Shell.CurrentItem) or nameof(Shell.CurrentState)) Realize(); };
            Realize();
        }
        return window;
    }

    public static HeadlessPlatform? Current { get; private set; }

    private sealed class Handler(IMauiContext context, Action? quit) : IElementHandler
    {
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext { get; private set; } = context;

        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void DisconnectHandler() => VirtualView = null;

        public void Invoke(string command, object? args)
        {
            if (command == "Terminate") quit?.Invoke(); // what Application.Quit invokes
        }
    }
}
