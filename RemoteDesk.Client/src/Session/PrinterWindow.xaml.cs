/*
 * Lets the user pick a destination printer from the physical printers that PrinterBridge lists,
 * and shows the spool folder path with a copy button. The window also mirrors the bridge's status
 * messages. SelectedPrinter holds the current choice for the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RemoteDesk.Client.Session;

/// <summary>پنجرهٔ چاپِ راه دور — پرینترِ مقصد، مسیرِ پوشهٔ چاپ و وضعیت.</summary>
public partial class PrinterWindow : Window
{
    private readonly PrinterBridge _bridge;
    public string SelectedPrinter { get; private set; } = "";

    public PrinterWindow(PrinterBridge bridge)
    {
        InitializeComponent();
        Services.LocalizationManager.ApplyDirection(this);
        _bridge = bridge;
        // Status is raised from pool threads by OnNewFile, so text updates are sent to the UI
        // thread. The handler leaves the bridge when the window closes.
        Action<string> onStatus = m => Dispatcher.Invoke(() => StatusText.Text = m);
        _bridge.Status += onStatus;
        Closed += (_, _) => _bridge.Status -= onStatus;
        SpoolPathText.Text = PrinterBridge.SpoolFolder;
        LoadPrinters();
    }

    private void LoadPrinters()
    {
        var list = PrinterBridge.InstalledPrinters;
        // With no printers, the combo is disabled and SelectedPrinter stays empty.
        if (list.Count == 0)
        {
            NoPrinterText.Visibility = Visibility.Visible;
            PrinterCombo.IsEnabled = false;
            return;
        }
        foreach (string p in list) PrinterCombo.Items.Add(new ComboBoxItem { Content = p });
        string def = PrinterBridge.DefaultPrinter;
        // Index 0 is used when the default printer is absent from the filtered list, for example
        // when the default is a virtual PDF printer.
        int idx = 0;
        for (int i = 0; i < list.Count; i++)
            if (string.Equals(list[i], def, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
        PrinterCombo.SelectedIndex = idx;
        // Set here directly as well, so the initial choice does not depend on a selection-changed
        // event.
        SelectedPrinter = list[idx];
    }

    private void OnPrinterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a ComboBoxItem whose content is a string updates the choice; any other selection
        // leaves it unchanged.
        if (PrinterCombo.SelectedItem is ComboBoxItem it && it.Content is string s) { SelectedPrinter = s; StatusText.Text = $"🖨 پرینترِ مقصد: {s}"; }
    }

    private void OnCopyPath(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw, so a failure only changes the status text.
        try { Clipboard.SetText(PrinterBridge.SpoolFolder); StatusText.Text = "✅ مسیر کپی شد — در سیستمِ راه دور در کادرِ ذخیره جای‌گذاری کنید."; }
        catch { StatusText.Text = "⚠ کپی نشد — مسیر را دستی بردارید."; }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
