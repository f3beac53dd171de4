/*
 * Five formats an invoice cell can take: text, amount, date, percent, integer.
 */
namespace FenlaLor.Fonctions.Invoice
{
    public enum InvoiceCellFormat { Text, Amount, Date, Percent, Integer }
}
