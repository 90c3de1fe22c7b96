/*
 * Maps report paper names to printable paper sizes. GetPaperSize parses the name against the
 * PaperNames enum, then prefers a paper the current printer already lists, matching A4 and A5 by
 * standard kind and every name by text. Failing that, it builds a portrait PaperSize from the
 * sheet size, the same size GetSheetSize supplies to ReportDocument.Size. Unknown names fail in
 * ParsePaperName before any printer is touched.
 */
namespace Qualero.LineGene.Reports
{
    using System;
    using System.Drawing;
    using System.Drawing.Printing;

    /// <summary>
    /// 纸张名与纸张大小 (单位 1/100 英寸).
    /// </summary>
    public static class PaperSizeHelper
    {
        /// <summary>
        /// 取打印用的纸张: 先找打印机里同名 (或同为 A4/A5) 的纸张, 没有 (或没有打印机) 时按纸张名新建.
        /// 未知的纸张名抛出 ArgumentException.
        /// </summary>
        public static PaperSize GetPaperSize(string paperName, PrintDocument printDocument)
        {
            PaperNames name = ParsePaperName(paperName);
            // Null when printDocument is null, when no printer paper matches, or when the printer
            // settings throw InvalidPrinterException.
            PaperSize found = FindPrinterPaperSize(name, printDocument);
            if (found != null)
            {
                return found;
            }

            Size sheet = GetSheetSize(name);
            // 纸张按纵向给出 (宽不大于高), 横向打印时由打印机旋转.
            PaperSize paperSize = new PaperSize(name.ToString(), Math.Min(sheet.Width, sheet.Height), Math.Max(sheet.Width, sheet.Height));
            // Example: for FourUp the sheet is 800 x 560, so the new paper is 560 wide and 800
            // high, and its kind stays Custom.
            PaperKind kind = GetPaperKind(name);
            if (kind != PaperKind.Custom)
            {
                // Only A4 and A5 get a standard RawKind; the other names keep the custom kind that
                // the name-and-size constructor gives.
                paperSize.RawKind = (int)kind;
            }
            return paperSize;
        }

        /// <summary>
        /// 一张报告的大小 (按打印方向: A4/A5 横向, 多联单纵向 A4 上的一联).
        /// </summary>
        internal static Size GetSheetSize(PaperNames paperName)
        {
            switch (paperName)
            {
                case PaperNames.A4:
                    return new Size(1169, 827);
                case PaperNames.A5:
                    return new Size(827, 583);
                case PaperNames.FourUp:
                    return new Size(800, 560);
                case PaperNames.SixUpOutOfPatient:
                    return new Size(800, 370);
                case PaperNames.NineUp:
                    return new Size(800, 1110);
                default:
                    // Reached for an enum value cast from an integer outside the declared members.
                    throw new ArgumentOutOfRangeException("paperName", (int)paperName, "Unknown paper.");
            }
        }

        private static PaperNames ParsePaperName(string paperName)
        {
            // Compares against member names only, ignoring case: "a5" yields A5, while "1" matches
            // nothing and throws.
            foreach (PaperNames name in Enum.GetValues(typeof(PaperNames)))
            {
                if (string.Equals(name.ToString(), paperName, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }
            throw new ArgumentException(string.Format("Unknown paper name '{0}'.", paperName), "paperName");
        }

        private static PaperKind GetPaperKind(PaperNames name)
        {
            if (name == PaperNames.A4)
            {
                return PaperKind.A4;
            }
            if (name == PaperNames.A5)
            {
                return PaperKind.A5;
            }
            return PaperKind.Custom;
        }

        private static PaperSize FindPrinterPaperSize(PaperNames name, PrintDocument printDocument)
        {
            if (printDocument == null)
            {
                return null;
            }
            PaperKind kind = GetPaperKind(name);
            try
            {
                foreach (PaperSize paperSize in printDocument.PrinterSettings.PaperSizes)
                {
                    // The first matching printer paper wins, in the order the printer lists them;
                    // names such as NineUp match only by paper name.
                    if ((kind != PaperKind.Custom && paperSize.Kind == kind)
                        || string.Equals(paperSize.PaperName, name.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        return paperSize;
                    }
                }
            }
            catch (InvalidPrinterException)
            {
                // 没有安装打印机: 按纸张名新建.
            }
            return null;
        }
    }
}
