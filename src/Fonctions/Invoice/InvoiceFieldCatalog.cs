/*
 * Describes every invoice column that can be written. Each InvoiceField pairs a stable id and
 * resource keys for its group and label with a getter that pulls a value out of an
 * InvoiceDocument. It also carries a cell format, a default-selection flag and an optional key
 * into InvoiceDocument.Regions. InvoiceFieldCatalog holds the fixed list in declared order and
 * serves lookup by id, grouping for layout and three id presets. Getters return null when nothing
 * was extracted, and the date getters fall back to the raw text when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenlaLor.Fonctions.Invoice
{
    /// <summary>One columnar field on the sheet. Value pulled via Getter.</summary>
    public sealed class InvoiceField
    {
        public string Id { get; }            // stable key
        public string GroupKey { get; }      // resource key for the group header, e.g. "Invoice.Group.vendor"
        public string LabelKey { get; }      // resource key for the column label, e.g. "Invoice.Field.vendorName"
        /// <summary>
        /// Takes the whole document and returns a boxed value. A nullable double that has no value
        /// boxes to null, so a missing amount comes out as null, not 0.
        /// </summary>
        public Func<InvoiceDocument, object> Getter { get; }
        public InvoiceCellFormat Format { get; }
        public bool DefaultSelected { get; }
        /// <summary>InvoiceDocument.Regions key for this field. Null = no region defined.</summary>
        public string RegionKey { get; }

        /// <summary>
        /// Stores its arguments without validation. regionKey is optional, so fields built without
        /// one (currency, itemsSummary, itemCount) get null from RegionFor.
        /// </summary>
        public InvoiceField(string id, string groupKey, string labelKey, Func<InvoiceDocument, object> getter,
            InvoiceCellFormat format, bool defaultSelected, string regionKey = null)
        {
            Id = id; GroupKey = groupKey; LabelKey = labelKey; Getter = getter; Format = format; DefaultSelected = defaultSelected;
            RegionKey = regionKey;
        }
    }

    /// <summary>
    /// Single source of truth for the invoice fields that can be written.
    /// Grouping: vendor · customer · invoice · amounts · items.
    /// </summary>
    public static class InvoiceFieldCatalog
    {
        public const string GroupVendor = "Invoice.Group.vendor";
        public const string GroupCustomer = "Invoice.Group.customer";
        public const string GroupInvoice = "Invoice.Group.invoice";
        public const string GroupAmounts = "Invoice.Group.amounts";
        public const string GroupItems = "Invoice.Group.items";

        /// <summary>
        /// Order matters because All, Groups and PresetFull all follow this sequence. Ids must stay
        /// unique, since ById returns only the first match.
        /// </summary>
        private static readonly List<InvoiceField> _all = new List<InvoiceField>
        {
            new InvoiceField("vendorName", GroupVendor, "Invoice.Field.vendorName", inv => inv.VendorName, InvoiceCellFormat.Text, true,  "VendorName"),
            new InvoiceField("vendorTaxId", GroupVendor, "Invoice.Field.vendorTaxId", inv => inv.VendorTaxId, InvoiceCellFormat.Text, true, "VendorTaxId"),
            new InvoiceField("vendorAddress", GroupVendor, "Invoice.Field.vendorAddress", inv => inv.VendorAddress, InvoiceCellFormat.Text, false, "VendorAddress"),
            new InvoiceField("customerName", GroupCustomer, "Invoice.Field.customerName", inv => inv.CustomerName, InvoiceCellFormat.Text, false, "CustomerName"),
            new InvoiceField("customerTaxId", GroupCustomer, "Invoice.Field.customerTaxId", inv => inv.CustomerTaxId, InvoiceCellFormat.Text, false, "CustomerTaxId"),
            new InvoiceField("invoiceId", GroupInvoice, "Invoice.Field.invoiceId", inv => inv.InvoiceId, InvoiceCellFormat.Text, true, "InvoiceId"),
            new InvoiceField("invoiceDate", GroupInvoice, "Invoice.Field.invoiceDate", inv => (object)inv.InvoiceDateValue ?? inv.InvoiceDate, InvoiceCellFormat.Date, true, "InvoiceDate"),
            new InvoiceField("dueDate", GroupInvoice, "Invoice.Field.dueDate", inv => (object)inv.DueDateValue ?? inv.DueDate, InvoiceCellFormat.Date, false, "DueDate"),
            new InvoiceField("currency", GroupInvoice, "Invoice.Field.currency", inv => inv.Currency, InvoiceCellFormat.Text, false),
            new InvoiceField("subTotal", GroupAmounts, "Invoice.Field.subTotal", inv => inv.SubTotal, InvoiceCellFormat.Amount, true, "SubTotal"),
            new InvoiceField("totalTax", GroupAmounts, "Invoice.Field.totalTax", inv => inv.TotalTax, InvoiceCellFormat.Amount, true, "TotalTax"),
            new InvoiceField("invoiceTotal", GroupAmounts, "Invoice.Field.invoiceTotal", inv => inv.InvoiceTotal, InvoiceCellFormat.Amount, true, "InvoiceTotal"),
            new InvoiceField("itemsSummary", GroupItems, "Invoice.Field.itemsSummary", inv => JoinDescriptions(inv), InvoiceCellFormat.Text, false),
            new InvoiceField("itemCount", GroupItems, "Invoice.Field.itemCount", inv => (inv.Items != null && inv.Items.Count > 0) ? (object)inv.Items.Count : null, InvoiceCellFormat.Integer, false),
        };

        /// <summary>
        /// Exposes the backing list itself, typed as read-only.
        /// </summary>
        public static IReadOnlyList<InvoiceField> All => _all;

        /// <summary>Fields grouped for the UI column layout, in declared order.</summary>
        public static IEnumerable<IGrouping<string, InvoiceField>> Groups => _all.GroupBy(f => f.GroupKey);

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "VendorName" does not match
        /// "vendorName". An unknown or null id returns null.
        /// </summary>
        public static InvoiceField ById(string id) => _all.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.Ordinal));

        /// <summary>Preset: the small set of fields read at a glance.</summary>
        public static readonly string[] PresetBasic =
        {
            "vendorName", "invoiceId", "invoiceDate", "invoiceTotal"
        };

        /// <summary>Preset: adds VAT split + subtotal for booking work.</summary>
        public static readonly string[] PresetAccounting =
        {
            "vendorName", "vendorTaxId", "invoiceId", "invoiceDate", "subTotal", "totalTax", "invoiceTotal"
        };

        /// <summary>Preset: every field outside the items group.</summary>
        public static string[] PresetFull => _all.Where(f => f.GroupKey != GroupItems).Select(f => f.Id).ToArray();

        /// <summary>
        /// Builds the itemsSummary cell. For example, items " Paper ", a null item, "" and "Ink"
        /// give "Paper ; Ink".
        /// </summary>
        private static object JoinDescriptions(InvoiceDocument inv)
        {
            // A missing or empty list returns null up front, matching itemCount, which also yields
            // null rather than 0.
            if (inv.Items == null || inv.Items.Count == 0) return null;
            // i?.Description tolerates null entries in Items. Blank descriptions are dropped
            // before trimming and joining.
            var merged = string.Join(" ; ", inv.Items.Select(i => i?.Description).Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()));
            // string.Join over zero entries returns "", which is turned back into null here, so
            // all-blank descriptions leave the cell empty.
            return string.IsNullOrWhiteSpace(merged) ? null : merged;
        }
    }
}
