/*
 * Asks for the opening cash float when the register opens, prefilled from a suggested amount; the
 * caller reads OpeningFloat once the dialog returns OK.
 */
namespace WelveNor.Forms;

using System;
using System.Drawing;
using System.Windows.Forms;
using WelveNor.Ui;

public sealed class OpenCashRegisterDialog : TelrevioMetroForm
{
    private readonly TelrevioMoneyField _floatField;

    public int OpeningFloat => _floatField.Value;

    public OpenCashRegisterDialog(int suggestedFloat)
    {
        ConfigureAsDialog("Abrir caja", new Size(420, 320));
        var shell = TelrevioDialogShell.Create(
            null,
            "ABRIR CAJA",
            "F10 · fondo inicial en efectivo",
            secondaryText: "Cancelar",
            primaryText: "Abrir caja",
            primaryVariant: TelrevioButtonVariant.Warn,
            cashAccent: true);

        shell.Stack.AddBodyText("Contá billetes y monedas en la caja antes de empezar el turno.");

        _floatField = new TelrevioMoneyField("Fondo inicial");
        // Negative suggestions are floored to zero, so the field starts at 0 or more.
        _floatField.Value = Math.Max(0, suggestedFloat);
        shell.Stack.AddField(_floatField);

        // Fixed text; nothing updates this line after construction.
        shell.Stack.AddMetaLine(TelrevioMetaTone.Secondary)
            .Set("El fondo se suma al arqueo al cerrar caja (F9).", true);

        shell.Footer.CancelButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Only this button yields OK; closing any other way does not, so OpeningFloat should be
        // read only after an OK result.
        shell.Footer.PrimaryButton.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };

        shell.Mount(this);
        AcceptButton = shell.Footer.PrimaryButton;
        CancelButton = shell.Footer.CancelButton;
    }
}
