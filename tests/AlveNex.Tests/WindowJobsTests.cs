using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: AvaloniaTestApplication(typeof(AlveNex.Tests.WindowJobsTests))]

namespace AlveNex.Tests;

/// <summary>
/// Les feines de la finestra (jobs.md 11 i 12): MainWindow a la plataforma headless d'Avalonia, amb
/// l'App del programa i el substitut de macOS sense MACOS_STANDIN_PERMISSIONS.
/// </summary>
[TestCaseOrderer("AlveNex.Tests.ByNameOrderer", "AlveNex.Tests")]
public class WindowJobsTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    private static string[] Opened()
    {
        var path = Path.Combine(Path.GetTempPath(), "macos-standin-opened");
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    private static async Task WaitOpenedAsync(string url, int before)
    {
        var sw = Stopwatch.StartNew();
        while (!Opened().Skip(before).Any(l => l.EndsWith(": " + url)))
        {
            Assert.True(sw.ElapsedMilliseconds < 10000, "no s'ha obert " + url);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Tanca els diàlegs de permisos a mesura que surten, fins que s'obre la configuració
    /// d'accessibilitat, i després la finestra; en torna els títols dels diàlegs.
    /// </summary>
    private static async Task<List<string?>> CloseWithDialogsAsync(Window window, int before)
    {
        var titles = new List<string?>();
        var settings = Task.Run(() => WaitOpenedAsync("x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility", before));
        while (!settings.IsCompleted)
        {
            foreach (var dialog in window.OwnedWindows.ToList()) { titles.Add(dialog.Title); dialog.Close(); }
            await Task.Delay(50);
        }
        window.Close();
        await settings;
        return titles;
    }

    [AvaloniaFact]
    public async Task Job11_MissingPermissionsAskScreenThenAccessibilityThenOpenSettings()
    {
        int before = Opened().Length;
        var window = new MainWindow();
        window.Show();

        Assert.Equal(["Permís de pantalla requerit", "Permís d'accessibilitat requerit"], await CloseWithDialogsAsync(window, before));
    }

    [AvaloniaFact]
    public async Task Job12_FooterPressOpensSupportSite()
    {
        int before = Opened().Length;
        var window = new MainWindow();
        window.Show();
        window.UpdateLayout();

        var footer = window.TxtPeu.TranslatePoint(new Rect(window.TxtPeu.Bounds.Size).Center, window)!.Value;
        try
        {
            window.MouseDown(footer, MouseButton.Left);
            window.MouseUp(footer, MouseButton.Left);
            await WaitOpenedAsync("https://contoso.example", before);
        }
        finally
        {
            await CloseWithDialogsAsync(window, before);
        }
    }
}

/// <summary>
/// Per ordre de nom: el substitut de CoreGraphics dona el permís de pantalla per a la resta del
/// procés un cop demanat, i la feina 11 l'ha de trobar encara sense concedir.
/// </summary>
public sealed class ByNameOrderer : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name);
}
