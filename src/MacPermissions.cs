/*
 * Checks at startup whether the app has macOS Screen Recording and Accessibility permission and,
 * for each one missing, shows a modal explanation over the owner window. For screen capture it
 * then triggers the system prompt and checks again, showing a second message if access is still
 * missing. For Accessibility it opens the matching System Settings pane. Each dialog is awaited
 * before the next step, so messages appear one at a time and in that order.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace AlveNex;

public static class MacPermissions
{
    /// <summary>
    /// Full framework paths are given so the native loader finds the system frameworks directly.
    /// </summary>
    private const string CG = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string AS = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";

    // Screen Recording
    [DllImport(CG)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGPreflightScreenCaptureAccess();

    [DllImport(CG)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGRequestScreenCaptureAccess();

    // Accessibility
    [DllImport(AS)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool AXIsProcessTrustedWithOptions(nint options);

    /// <summary>
    /// Every prompt is informational; the method never throws on denial and returns once the
    /// dialogs are closed.
    /// </summary>
    public static async Task RequestIfNeededAsync(Window owner)
    {
        await Task.Delay(600); // let UI settle

        if (!CGPreflightScreenCaptureAccess())
        {
            await ShowDialog(owner, "Permís de pantalla requerit",
                "Suport Remot Nimbus necessita accés a la gravació de pantalla.\n" +
                "A continuació apareixerà el diàleg de permisos del sistema.");
            // This shows the macOS permission dialog the first time
            CGRequestScreenCaptureAccess();
            // Re-check after the system dialog response
            if (!CGPreflightScreenCaptureAccess())
            {
                await ShowDialog(owner, "Permís denegat",
                    "Ves a Configuració del Sistema → Privadesa i Seguretat →\n" +
                    "Gravació de Pantalla i activa 'Suport Remot Nimbus'.\n\n" +
                    "Reinicia l'app un cop concedit el permís.");
            }
        }

        // Passing no options dictionary only queries trust status without the system's own prompt,
        // so the app shows its dialog and opens the settings pane itself.
        if (!AXIsProcessTrustedWithOptions(IntPtr.Zero))
        {
            await ShowDialog(owner, "Permís d'accessibilitat requerit",
                "Per injectar tecles i ratolí, l'app necessita el permís d'Accessibilitat.\n" +
                "S'obrirà la configuració del sistema.");
            // "open" with this URL scheme brings up the Privacy & Security Accessibility pane in
            // System Settings.
            Process.Start(new ProcessStartInfo("open",
                "x-apple.systempreferences:com.apple.preference.security?Privacy_Accessibility")
                { UseShellExecute = false });
        }
    }

    /// <summary>
    /// Shows a fixed-width modal with the text and one OK button. The task completes either from
    /// the button or from closing the window; TrySetResult makes the second completion a no-op.
    /// </summary>
    private static async Task ShowDialog(Window owner, string title, string body)
    {
        var tcs = new TaskCompletionSource();
        var btn = new Button { Content = "D'acord", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        var win = new Window
        {
            Title = title, Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(24),
                Children = { new TextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, btn }
            }
        };
        btn.Click += (_, _) => { win.Close(); tcs.TrySetResult(); };
        win.Closed += (_, _) => tcs.TrySetResult();
        await win.ShowDialog(owner);
        await tcs.Task;
    }
}
