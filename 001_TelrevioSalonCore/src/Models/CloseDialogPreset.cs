/*
 * Three close-dialog presets; Standard is the enum's default value.
 */
namespace Telrevio.Salon.Core.Models
{
    public enum CloseDialogPreset
    {
        Standard,
        InternalTicket,
        InvoiceB,
    }
}
