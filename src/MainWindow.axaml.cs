/*
 * Drives the main window of a support agent. It loads an embedded logo, creates a MeshAgent from
 * embedded configuration and starts connecting. It then shows each agent state through a status
 * indicator, a status text and one action button. The agent's state changes are marshalled to the
 * UI thread. The button's click handler chooses its action from the label that ApplyState last
 * set, and it applies the expected next state at once. Closing the window cancels any help request
 * and disconnects, and the agent is disposed after the window has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.Linq;
using System.Diagnostics;

namespace AlveNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null only until StartAgent runs in the constructor, but the handlers still check for null.
    /// </summary>
    private MeshAgent? _agent;

    public MainWindow()
    {
        // This must run first, because LoadAssets and ApplyState use ImgLogo, TxtEstat,
        // EllIndicator and BtnAccio, which it creates.
        InitializeComponent();
        LoadAssets();
        StartAgent();

        // Demana permisos de pantalla/accessibilitat a macOS si cal
        Opened += async (_, _) => await MacPermissions.RequestIfNeededAsync(this);
    }

    private void LoadAssets()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // Logo
        var logoResName = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("logo-sit.png"));
        // Takes the first manifest resource whose name ends with the file name, so any namespace
        // prefix doesn't matter; if none matches, the logo stays unset.
        if (logoResName is not null)
        {
            using var s = asm.GetManifestResourceStream(logoResName)!;
            ImgLogo.Source = new Avalonia.Media.Imaging.Bitmap(s);
        }
    }

    private void StartAgent()
    {
        var config = MeshConfig.LoadEmbedded();
        _agent = new MeshAgent(config);
        _agent.LogMessage += Console.WriteLine;

        _agent.StateChanged += (state) =>
        {
            // Post queues ApplyState on the UI thread, so the controls are only touched there,
            // whatever thread raises the event.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyState(state));
        };

        // Connecting runs in the background without the constructor waiting, and its progress
        // arrives through StateChanged.
        _ = _agent.ConnectAsync();
    }

    // Colors d'estat
    private static readonly IBrush BrushConnecting  = new SolidColorBrush(Color.FromRgb(255, 165, 0));   // taronja
    private static readonly IBrush BrushConnected   = new SolidColorBrush(Color.FromRgb(34, 197, 94));    // verd
    private static readonly IBrush BrushHelp        = new SolidColorBrush(Color.FromRgb(59, 130, 246));   // blau
    private static readonly IBrush BrushTech        = new SolidColorBrush(Color.FromRgb(34, 197, 94));    // verd
    private static readonly IBrush BrushError       = new SolidColorBrush(Color.FromRgb(239, 68, 68));    // vermell

    // Colors del botó
    private static readonly IBrush BrushPrimary     = new SolidColorBrush(Color.FromRgb(0, 107, 163));    // blau fosc
    private static readonly IBrush BrushGrey        = new SolidColorBrush(Color.FromRgb(148, 163, 184));  // gris
    private static readonly IBrush BrushBlue        = new SolidColorBrush(Color.FromRgb(59, 130, 246));   // blau
    private static readonly IBrush BrushRed         = new SolidColorBrush(Color.FromRgb(239, 68, 68));    // vermell

    /// <summary>
    /// Each state sets all four properties, so nothing from an earlier state is left over; a state
    /// not listed here leaves the window unchanged.
    /// </summary>
    private void ApplyState(AgentState state)
    {
        switch (state)
        {
            case AgentState.Connecting:
                EllIndicator.Fill = BrushConnecting;
                TxtEstat.Text = "Connectant al servidor...";
                BtnAccio.Content = "Sol·licitar assistència";
                // Disabled while connecting, so clicks can't act before the agent is ready.
                BtnAccio.IsEnabled = false;
                BtnAccio.Background = BrushGrey;
                break;

            case AgentState.Connected:
                EllIndicator.Fill = BrushConnected;
                TxtEstat.Text = "Connectat. Llest per a assistència.";
                BtnAccio.Content = "Sol·licitar assistència";
                BtnAccio.IsEnabled = true;
                BtnAccio.Background = BrushPrimary;
                break;

            case AgentState.HelpRequested:
                EllIndicator.Fill = BrushHelp;
                TxtEstat.Text = "Esperant tècnic...";
                BtnAccio.Content = "Cancel·lar sol·licitud";
                BtnAccio.IsEnabled = true;
                BtnAccio.Background = BrushBlue;
                break;

            case AgentState.TechConnected:
                EllIndicator.Fill = BrushTech;
                TxtEstat.Text = "Tècnic connectat.";
                BtnAccio.Content = "Tancar sessió";
                BtnAccio.IsEnabled = true;
                BtnAccio.Background = BrushRed;
                break;

            case AgentState.Error:
                EllIndicator.Fill = BrushError;
                TxtEstat.Text = "Error de connexió.";
                BtnAccio.Content = "Reintentar";
                BtnAccio.IsEnabled = true;
                BtnAccio.Background = BrushRed;
                break;
        }
    }

    private void BtnAccio_Click(object? sender, RoutedEventArgs e)
    {
        if (_agent is null) return;
        // The action depends on the button's current label, so these strings must match the ones
        // ApplyState sets exactly. For example, after Error the label is "Reintentar", so a click
        // shows Connecting and reconnects.
        var text = BtnAccio.Content?.ToString() ?? "";

        if (text == "Sol·licitar assistència")
        {
            _agent.RequestHelp();
            // The window changes state right away instead of waiting for the agent to report it,
            // and a later StateChanged can still overwrite it.
            ApplyState(AgentState.HelpRequested);
        }
        else if (text == "Cancel·lar sol·licitud" || text == "Tancar sessió")
        {
            _agent.RequestCancelHelp();
            ApplyState(AgentState.Connected);
        }
        else if (text == "Reintentar")
        {
            ApplyState(AgentState.Connecting);
            _ = _agent.ConnectAsync();
        }
    }

    private void TxtPeu_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://contoso.example") { UseShellExecute = true });
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // A pending request or session is cancelled before disconnecting, while Dispose is left to
        // OnClosed.
        _agent?.RequestCancelHelp();
        _agent?.Disconnect();
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _agent?.Dispose();
        base.OnClosed(e);
    }
}
