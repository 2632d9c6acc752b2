/*
 * Compares the cash counted at register close with the session's expected cash and shows the
 * difference live. The expected amount is fixed at construction. Each change of the money field's
 * stepper recomputes the difference line, and the Shown event fills it once at startup. The caller
 * reads CountedCash after an OK result.
 */
namespace WelveNor.Forms;

using System;
using System.Drawing;
using System.Windows.Forms;
using Telrevio.Salon.Core.Models;
using WelveNor.Ui;

public sealed class CloseCashRegisterDialog : TelrevioMetroForm
{
    private readonly TelrevioMoneyField _countedField;
    private readonly TelrevioMetaLine _differenceLine;
    private readonly int _expectedCash;

    public int CountedCash => _countedField.Value;

    public CloseCashRegisterDialog(CashRegisterSessionInfo? session)
    {
        // A null session is treated as zero expected cash.
        _expectedCash = session?.ExpectedCash ?? 0;

        ConfigureAsDialog("Cerrar caja", new Size(440, 380));
        var shell = TelrevioDialogShell.Create(
            null,
            "CERRAR CAJA",
            "F9 · contá el efectivo en caja",
            secondaryText: "Cancelar",
            primaryText: "Cerrar caja",
            primaryVariant: TelrevioButtonVariant.Warn,
            cashAccent: true);

        shell.Stack.AddHeroAmount(MoneyFormat.Pesos(_expectedCash));
        shell.Stack.AddField(new TelrevioHintLabel("Esperado según movimientos registrados en esta sesión")
        {
            Font = TelrevioTheme.UiFont(8f, FontStyle.Regular),
            Margin = new Padding(0, 0, 0, 10),
        });

        _countedField = new TelrevioMoneyField("Efectivo contado");
        // Prefills the count with the expected amount, floored at zero; expected 1500 gives 1500
        // and a balanced line, while expected -200 gives 0 and a surplus of 200.
        _countedField.Value = Math.Max(0, _expectedCash);
        _countedField.Stepper.ValueChanged += (_, _) => UpdateDifferenceLine();
        shell.Stack.AddField(_countedField);

        _differenceLine = shell.Stack.AddMetaLine(TelrevioMetaTone.Muted);

        shell.Footer.CancelButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        shell.Footer.PrimaryButton.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };

        shell.Mount(this);
        AcceptButton = shell.Footer.PrimaryButton;
        CancelButton = shell.Footer.CancelButton;
        // The prefilled Value was set before the ValueChanged handler was attached, so this call
        // is what fills the difference line for the starting count.
        Shown += (_, _) => UpdateDifferenceLine();
    }

    private void UpdateDifferenceLine()
    {
        // Counted minus expected: with 1000 expected, 1200 counted shows a surplus of 200 in
        // warning tone and 800 counted shows a shortage of 200 in error tone; the shortage text
        // uses the absolute value, so no minus sign appears.
        var difference = _countedField.Value - _expectedCash;
        if (difference == 0)
        {
            _differenceLine.Tone = TelrevioMetaTone.Success;
            _differenceLine.Set("Arqueo cuadrado — coincide con lo esperado.", true);
        }
        else if (difference > 0)
        {
            _differenceLine.Tone = TelrevioMetaTone.Warning;
            _differenceLine.Set("Sobrante: +" + MoneyFormat.Pesos(difference), true);
        }
        else
        {
            _differenceLine.Tone = TelrevioMetaTone.Error;
            _differenceLine.Set("Faltante: " + MoneyFormat.Pesos(Math.Abs(difference)), true);
        }
    }
}
