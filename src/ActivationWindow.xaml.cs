/*
 * Dialog that shows this computer's hardware code and the saved activation key, and passes an
 * entered key to LicenseService. On opening it checks the current license and shows only the
 * active state. A successful TryActivate sets KeyAccepted and closes with DialogResult true. Copy
 * and store-page failures appear in the status text instead of propagating.
 */
using System;
using System.Windows;
using MiveRia.Desktop.Services;
using MiveRia.Desktop.Services.License;

namespace MiveRia.Desktop;

public partial class ActivationWindow : Window
{
    private readonly AppSettings _settings;

    /// <summary>
    /// Set only by a successful activation in this window; the close button returns it as the
    /// dialog result.
    /// </summary>
    public bool KeyAccepted { get; private set; }

    public ActivationWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        HardwareBox.Text = LicenseService.HardwareCode();
        KeyBox.Text = settings.ActivationKey;
        if (LicenseService.IsActive(settings))
        {
            ResultText.Foreground = System.Windows.Media.Brushes.DarkGreen;
            ResultText.Text = "Лицензия активна на этом компьютере.";
        }
    }

    private void CopyHardwareButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Null text is replaced with an empty string before copying.
            ClipboardText.Set(HardwareBox.Text ?? "", this);
            ResultText.Foreground = System.Windows.Media.Brushes.DarkGreen;
            ResultText.Text = "Код оборудования скопирован.";
        }
        catch (Exception ex)
        {
            ResultText.Foreground = System.Windows.Media.Brushes.DarkRed;
            ResultText.Text = "Не удалось скопировать: " + ex.Message;
        }
    }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Null key text is sent as an empty string.
        if (LicenseService.TryActivate(_settings, KeyBox.Text ?? ""))
        {
            KeyAccepted = true;
            ResultText.Foreground = System.Windows.Media.Brushes.DarkGreen;
            ResultText.Text = "Ключ принят. Распознавание доступно.";
            DialogResult = true;
            Close();
            return;
        }

        ResultText.Foreground = System.Windows.Media.Brushes.DarkRed;
        ResultText.Text = "Ключ не подходит к этому компьютеру.";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing without a successful activation returns false, so the caller can tell it apart
        // from an accepted key.
        DialogResult = KeyAccepted;
        Close();
    }

    private void OpenEulaButton_Click(object sender, RoutedEventArgs e)
        => LegalDocuments.TryOpenEula(this);

    private void OpenThirdPartyButton_Click(object sender, RoutedEventArgs e)
        => LegalDocuments.TryOpenThirdParty(this);

    private void OpenStoreButton_Click(object sender, RoutedEventArgs e)
    {
        const string url = "https://shop.example/ocr";
        try
        {
            // UseShellExecute lets the shell open the address in the default browser rather than
            // running it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ResultText.Foreground = System.Windows.Media.Brushes.DarkRed;
            // The address is appended so the user can open it by hand.
            ResultText.Text = "Не удалось открыть страницу покупки: " + ex.Message + " " + url;
        }
    }
}
