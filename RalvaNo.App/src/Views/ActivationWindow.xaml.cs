using System;
using System.Windows;
using RalvaNo.Core.Licensing;
using RalvaNo.Media.Licensing;

namespace RalvaNo.App.Views;

public partial class ActivationWindow : Window
{
    private readonly LicenseManager _license;
    /// <summary>Chave guardada do token: nunca volta pra caixa (mascarada só na exibição).</summary>
    private string? _storedKey;

    public ActivationWindow(LicenseManager license)
    {
        InitializeComponent();
        _license = license;
        var machine = new WindowsMachineId();
        // Only the first 12 characters of the machine id are shown; a shorter id would throw here.
        MachineText.Text = $"Computador: {machine.GetMachineName()} · ID {machine.GetMachineId()[..12]}…";
        ShowStatus();
        Loaded += (_, _) =>
        {
            // Focus goes to the box only when it is editable, with the caret after the "RALVANO-"
            // prefix.
            if (_storedKey == null)
            {
                KeyBox.Focus();
                KeyBox.CaretIndex = KeyBox.Text.Length;
            }
        };
    }

    /// <summary>
    /// Chamado antes de desativar, depois da confirmação. Se retornar false, a desativação é cancelada.
    /// </summary>
    public Func<bool>? BeforeDeactivate { get; set; }

    public bool Deactivated { get; private set; }

    /// <summary>Atualiza a faixa de estado e decide o que aparece na caixa de chave.</summary>
    private void ShowStatus()
    {
        var status = _license.Current;
        Status.Text = status.State == LicenseState.NotActivated
            ? "Este computador ainda não está ativado. Informe a chave fornecida pela Peldetec."
            : status.Message;

        // Chave guardada: mostra-a mascarada (só os dois primeiros grupos e o último visíveis),
        // campo bloqueado e um botão "Trocar chave". Assim o usuário vê qual chave está em uso, sem
        // poder sobrescrevê-la por engano a partir do campo de ativação.
        if (status.Payload?.LicenseKey is { Length: > 0 } storedKey)
        {
            _storedKey = storedKey;
            KeyBox.Text = Mask(storedKey);
            KeyBox.IsReadOnly = true;
            KeyBox.Opacity = 0.75;
            ChangeKeyButton.Visibility = Visibility.Visible;
            DeactivateButton.Visibility = Visibility.Visible;
        }
        else
        {
            _storedKey = null;
            KeyBox.Text = "RALVANO-";
            KeyBox.IsReadOnly = false;
            KeyBox.Opacity = 1.0;
            ChangeKeyButton.Visibility = Visibility.Collapsed;
            DeactivateButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Keeps the first two groups and the last visible: "RALVANO-AB12-CD34-EF56" becomes
    /// "RALVANO-AB12-****-EF56". Under four groups the whole key is starred.
    /// </summary>
    private static string Mask(string key)
    {
        var parts = key.Split('-');
        if (parts.Length < 4) return new string('*', key.Length);
        for (var i = 2; i < parts.Length - 1; i++) parts[i] = new string('*', parts[i].Length);
        return string.Join('-', parts);
    }

    private void OnChangeKey(object sender, RoutedEventArgs e)
    {
        // Clearing _storedKey makes the next activation use the typed text instead.
        _storedKey = null;
        KeyBox.IsReadOnly = false;
        KeyBox.Opacity = 1.0;
        KeyBox.Text = "RALVANO-";
        ChangeKeyButton.Visibility = Visibility.Collapsed;
        DeactivateButton.Visibility = Visibility.Collapsed;
        KeyBox.Focus();
        KeyBox.CaretIndex = KeyBox.Text.Length;
    }

    private async void OnDeactivate(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Desativar a licença neste computador?\n\nA vaga será liberada no servidor para outro PC. " +
                "O Peldetec Studio fechará e pedirá uma chave de licença na próxima abertura.",
                "Peldetec Studio", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Runs after the user confirmed; returning false cancels with the buttons still enabled
        // and nothing changed.
        if (BeforeDeactivate is { } beforeDeactivate && !beforeDeactivate())
            return;

        DeactivateButton.IsEnabled = false;
        ActivateButton.IsEnabled = false;
        ChangeKeyButton.IsEnabled = false;
        Error.Text = string.Empty;
        Status.Text = "Desativando…";
        try
        {
            var result = await _license.DeactivateAsync();
            if (!result.Success)
            {
                if (MessageBox.Show(this,
                        "Não foi possível avisar o servidor de licenças:\n" + result.Error + "\n\n" +
                        "Desativar mesmo assim só neste computador? A vaga continuará ocupada no servidor até ser liberada no painel admin.",
                        "Peldetec Studio", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    ShowStatus();
                    return;
                }
                // The forced local removal's result is not checked; the window reports
                // deactivation either way.
                await _license.DeactivateAsync(forceLocalRemoval: true);
            }

            // Deactivated stays true even if the user then activates another key, so callers can
            // tell the old license was removed.
            Deactivated = true;
            ShowStatus();
            Status.Text = "Licença desativada neste computador. Informe outra chave para ativar de novo, ou clique em Sair.";
            KeyBox.Focus();
            KeyBox.CaretIndex = KeyBox.Text.Length;
        }
        finally
        {
            DeactivateButton.IsEnabled = true;
            ActivateButton.IsEnabled = true;
            ChangeKeyButton.IsEnabled = true;
        }
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        ActivateButton.IsEnabled = false;
        Error.Text = string.Empty;
        try
        {
            // Chave guardada (token sobrevivente) tem prioridade: a caixa pode estar bloqueada.
            var result = await _license.ActivateAsync(_storedKey ?? KeyBox.Text);
            // Success alone is not enough: the resulting state must also allow use before the
            // dialog closes with true.
            if (result.Success && _license.Current.AllowsUse)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                // The server error takes priority; the license state message is the fallback.
                Error.Text = result.Error ?? _license.Current.Message;
            }
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void OnExit(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
