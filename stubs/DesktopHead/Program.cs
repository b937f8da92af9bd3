// Stand-in for the Windows head (WinUI App.xaml.cs, MauiWinUIApplication) off Windows: the same
// start with no screen. Command-line verbs first (CliHost.Bootstrap: a running app takes them, or
// this start keeps them), then the MAUI app and its window with the shell, then the UI loop until
// the app quits (Application.Quit, Ctrl+C, SIGTERM or "quit" on standard input). The desktop log's
// lines are echoed to standard output; other input lines are clicks (HeadlessInput).
using System.Runtime.InteropServices;
using VALNOTRA.Desktop;
using VALNOTRA.Desktop.Head;
using VALNOTRA.Desktop.Services;

// Velopack first, as on Windows (its install hooks there are Windows-only): here it finds no
// install, so update checks report "not installed".
try { Velopack.VelopackApp.Build().Run(); } catch { }
var ui = HeadlessDispatcher.ForThisThread();
CliHost.Bootstrap(Environment.GetCommandLineArgs());

using var echo = new LogTailService(DesktopLog.Default.Path, pollInterval: TimeSpan.FromMilliseconds(200));
echo.LinesAppended += (_, lines) => { foreach (var l in lines) Console.WriteLine(l); };
echo.Start();

ui.Dispatch(() =>
{
    var app = MauiProgram.CreateMauiApp();
    HeadlessPlatform.Open(app, ui.Quit);
    HeadlessInput.Install();
    HeadlessAutomation.Serve();
    DesktopLog.Default.Info("app", "window open (headless)");
});

using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; ui.Quit(); });
Console.CancelKeyPress += (_, e) => { e.Cancel = true; ui.Quit(); };
// The end of standard input alone keeps the app up (it may run with no console).
_ = Task.Run(() =>
{
    while (Console.In.ReadLine() is { } line)
        if (line.Trim() == "quit") { ui.Quit(); return; }
        else ui.Dispatch(async () =>
        {
            try { await HeadlessInput.RunAsync(line); }
            catch (Exception e) { Console.WriteLine("input failed: " + e.Message); }
        });
});

ui.Run();
DesktopLog.Default.Info("app", "quit");
