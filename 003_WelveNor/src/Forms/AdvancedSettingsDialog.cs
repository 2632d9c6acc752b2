/*
 * Edits two desktop settings, the server base URL and the kiosk-mode flag. Both are read from
 * DesktopSettingsStore when the dialog is built, and both are written back only when the primary
 * button's handler completes. Enter triggers save through AcceptButton and Esc triggers cancel
 * through CancelButton. A failed save leaves the dialog open and shows the exception message in
 * the status line.
 */
namespace WelveNor.Forms;

using System;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Config;
using WelveNor.Ui;

public sealed class AdvancedSettingsDialog : TelrevioMetroForm
{
    private readonly TextBox _serverUrl;
    private readonly CheckBox _kioskMode;
    private readonly TelrevioMetaLine _status;

    public AdvancedSettingsDialog()
    {
        ConfigureAsDialog("Soporte Telrevio — conexión", new Size(480, 420));
        var shell = TelrevioDialogShell.Create(
            null,
            "Servidor Telrevio",
            "Diagnóstico de conexión (personal interno)",
            "Cancelar",
            "Guardar");

        var urlField = new TelrevioFormField("Dirección del servidor", hasError: false);
        _serverUrl = urlField.Input;
        // Prefilled from the store, so reopening the dialog shows what was last saved.
        _serverUrl.Text = DesktopSettingsStore.GetServerBaseUrl();
        shell.Stack.AddField(urlField);

        _kioskMode = new CheckBox
        {
            AutoSize = true,
            Text = "Modo terminal (pantalla completa al iniciar el salón)",
            Checked = DesktopSettingsStore.LoadKioskModeEnabled(),
            Font = TelrevioTheme.UiFont(9f, FontStyle.Regular),
            ForeColor = TelrevioTheme.TextPrimary,
            BackColor = TelrevioTheme.CardBg,
            Margin = new Padding(0, 8, 0, 0),
        };
        shell.Stack.AddField(_kioskMode);

        shell.Stack.AddBodyText(
            "En la red del local usá HTTP, por ejemplo:\nhttp://192.168.1.10:4100\n\n"
            + "Recomendado en Windows XP y terminales viejas. HTTPS solo si el equipo lo soporta (Win 7+ con parches).\n\n"
            + "Modo terminal: F11 alterna · Esc sale temporalmente · single instance activo.");
        // Only OnSaveClick writes to this line, switching its tone between success and error.
        _status = shell.Stack.AddMetaLine(TelrevioMetaTone.Success);

        shell.Footer.CancelButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        shell.Footer.PrimaryButton.Click += OnSaveClick;

        shell.Mount(this);
        AcceptButton = shell.Footer.PrimaryButton;
        CancelButton = shell.Footer.CancelButton;
    }

    private void OnSaveClick(object? sender, EventArgs e)
    {
        try
        {
            // Normalizing runs before any save, so an exception here leaves both stored settings
            // untouched; the URL is saved before the kiosk flag, so a failure in the second save
            // keeps the new URL stored.
            var normalized = ServerUrlHelper.Normalize(_serverUrl.Text.Trim());
            DesktopSettingsStore.SaveServerBaseUrl(normalized);
            DesktopSettingsStore.SaveKioskModeEnabled(_kioskMode.Checked);
            // Writes the normalized form back into the box so it shows exactly what was stored.
            _serverUrl.Text = normalized;
            _status.Tone = TelrevioMetaTone.Success;
            _status.Set("Guardado.", true);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            _status.Tone = TelrevioMetaTone.Error;
            // DialogResult is not set here, so the dialog stays open for a correction.
            _status.Set(ex.Message, true);
        }
    }
}
