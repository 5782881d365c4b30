using System;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using PersonalFinanceManager.Models;

namespace PersonalFinanceManager.Services
{
    /// <summary>
    /// Writes the report screens to real .xlsx workbooks: one right-to-left sheet per report, with
    /// the screen's Arabic headers and amounts stored as numbers.
    /// </summary>
    public static class ExcelExportHelper
    {
        private const string AmountFormat = "#,##0.00";
        // Same sign convention as the screen's cards: positive is debit, negative is credit.
        private const string BalanceFormat = "+#,##0.00\" (مدين)\";-#,##0.00\" (دائن)\";0.00";

        public static void ExportAccountStatementToXlsx(AccountStatementReport report, string path)
        {
            Export(path, "كشف الحساب", "كشف حساب تفصيلي", report.FromDate, report.ToDate,
                $"الحساب: {report.Account.AccountName}   العملة: {report.Account.CurrencyCode}", ws =>
            {
                Header(Row(ws, 5, "الرصيد الافتتاحي", "إجمالي الوارد", "إجمالي الصادر", "الرصيد الختامي"));
                var cards = Row(ws, 6, report.InitialBalanceAtStart, report.TotalInflows, report.TotalOutflows, report.FinalClosingBalance);
                cards.Cell(1, 1).Style.NumberFormat.Format = BalanceFormat;
                cards.Cell(1, 4).Style.NumberFormat.Format = BalanceFormat;

                int r = 8;
                Header(Row(ws, r++, "التاريخ", "نوع العملية", "البيان", "الفئة", "الوارد", "الصادر", "الرصيد", "العملة"));
                foreach (var l in report.Lines)
                {
                    // Dates go in as real dates when they parse, otherwise as the text shown.
                    object date = DateTime.TryParseExact(l.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : l.Date;
                    Row(ws, r++, date, l.TypeArabic, l.Description, l.CategoryName, l.Inflow, l.Outflow, l.RunningBalance, l.CurrencyCode);
                }
                Total(Row(ws, r++, "الإجمالي", null, null, null, report.TotalInflows, report.TotalOutflows, report.FinalClosingBalance));

                r++;
                Header(Row(ws, r++, "العملة", "الرمز", "الافتتاحي", "الوارد", "الصادر", "الختامي"));
                foreach (var s in report.CurrencySummaries)
                    Row(ws, r++, s.CurrencyCode, s.CurrencySymbol, s.InitialBalance, s.TotalInflows, s.TotalOutflows, s.FinalClosingBalance);
            });
        }

        public static void ExportSummaryBalancesToXlsx(AccountStatementSummaryReport report, string path)
        {
            Export(path, "الأرصدة النهائية", "تقرير الأرصدة النهائية", report.FromDate, report.ToDate,
                $"الحساب: {report.SelectedAccountName}", ws =>
            {
                int r = 5;
                Header(Row(ws, r++, "الحساب", "العملة", "الرصيد", "مدين", "دائن"));
                foreach (var l in report.FinalBalanceLines)
                    Row(ws, r++, l.AccountName, l.CurrencyCode, l.NetBalance,
                        l.NetBalance > 0 ? l.NetBalance : null, l.NetBalance < 0 ? -l.NetBalance : null);
                decimal net = report.TotalClosingDebit - report.TotalClosingCredit;
                var total = Total(Row(ws, r, "الإجمالي", null, net, report.TotalClosingDebit, report.TotalClosingCredit));
                total.Cell(1, 3).Style.NumberFormat.Format = BalanceFormat;
            });
        }

        public static void ExportSummaryMovementsToXlsx(AccountStatementSummaryReport report, string path)
        {
            Export(path, "الأرصدة مع الحركة", "تقرير الأرصدة مع الحركة", report.FromDate, report.ToDate,
                $"الحساب: {report.SelectedAccountName}", ws =>
            {
                int r = 5;
                Header(Row(ws, r++, "الحساب", "العملة", "الرصيد الافتتاحي", "الوارد", "الصادر", "الرصيد الختامي"));
                foreach (var l in report.MovementLines)
                    Row(ws, r++, l.AccountName, l.CurrencyCode, l.InitialBalance, l.MovementInflow, l.MovementOutflow, l.FinalBalance);

                // Net totals as on the screen's cards, then their debit and credit parts.
                var total = Total(Row(ws, r++, "الإجمالي", null,
                    report.TotalOpeningDebit - report.TotalOpeningCredit, report.TotalMovementInflow,
                    report.TotalMovementOutflow, report.TotalClosingDebit - report.TotalClosingCredit));
                total.Cell(1, 3).Style.NumberFormat.Format = BalanceFormat;
                total.Cell(1, 6).Style.NumberFormat.Format = BalanceFormat;
                Total(Row(ws, r++, "إجمالي المدين", null, report.TotalOpeningDebit, null, null, report.TotalClosingDebit));
                Total(Row(ws, r, "إجمالي الدائن", null, report.TotalOpeningCredit, null, null, report.TotalClosingCredit));
            });
        }

        public static void ExportCategoryStatsToXlsx(CategoryStatsReport report, string path)
        {
            Export(path, "إحصائيات التصنيفات", "إحصائيات التصنيفات", report.FromDate, report.ToDate,
                $"الحساب: {report.FilterAccountName}   النوع: {report.FilterTypeName}", ws =>
            {
                Header(Row(ws, 5, "إجمالي الإيرادات", "إجمالي المصروفات", "صافي الفرق", "عدد التصنيفات", "عدد العمليات"));
                Row(ws, 6, report.TotalIncome, report.TotalExpense, report.TotalIncome - report.TotalExpense,
                    report.Lines.Count, report.TotalTransactions);

                int r = 8;
                Header(Row(ws, r++, "الأيقونة", "التصنيف", "النوع", "عدد العمليات", "المبلغ الإجمالي", "النسبة"));
                foreach (var l in report.Lines)
                {
                    string type = l.CategoryType switch { "Income" => "إيراد", "Expense" => "مصروف", _ => l.CategoryType };
                    // Percentage is 0-100 in the model; Excel's % format wants the fraction.
                    var row = Row(ws, r++, l.Icon, l.CategoryName, type, l.TransactionCount, l.TotalAmount, l.Percentage / 100);
                    row.Cell(1, 6).Style.NumberFormat.Format = "0.0%";
                }
            });
        }

        // Shared frame: a right-to-left sheet with title, period and filters in rows 1-3; the body
        // starts at row 5.
        private static void Export(string path, string sheetName, string title, string from, string to,
            string filters, Action<IXLWorksheet> body)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add(sheetName);
            ws.RightToLeft = true;
            ws.Cell(1, 1).Value = title;
            ws.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14);
            ws.Cell(2, 1).Value = $"الفترة: من {from} إلى {to}";
            ws.Cell(3, 1).Value = filters;
            body(ws);
            // The long header texts in column A are left out of the width calculation.
            ws.Columns().AdjustToContents(5, ws.LastRowUsed()?.RowNumber() ?? 5);
            wb.SaveAs(path);
        }

        // Writes values from column A; numbers stay numbers, decimals get the amount format, null
        // and empty text leave the cell blank.
        private static IXLRange Row(IXLWorksheet ws, int row, params object?[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                var cell = ws.Cell(row, i + 1);
                cell.Value = values[i] is "" ? Blank.Value : XLCellValue.FromObject(values[i], CultureInfo.InvariantCulture);
                if (values[i] is decimal) cell.Style.NumberFormat.Format = AmountFormat;
                else if (values[i] is DateTime) cell.Style.NumberFormat.Format = "yyyy-mm-dd";
            }
            return ws.Range(row, 1, row, values.Length);
        }

        private static IXLRange Header(IXLRange row)
        {
            row.Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.LightGray)
                .Border.SetBottomBorder(XLBorderStyleValues.Thin);
            return row;
        }

        private static IXLRange Total(IXLRange row)
        {
            row.Style.Font.SetBold().Border.SetTopBorder(XLBorderStyleValues.Thin);
            return row;
        }
    }
}
