/*
 * Supports the report tests, which share process-wide state and so run in one non-parallel xUnit
 * collection. Init starts the fake print server and the shared program start-up under a lock, then
 * resets the melt flag. PrintAndCapture runs a print call on its own STA thread and uses a
 * WinForms timer to wait for the preview dialog. It renders the dialog's document to page bitmaps
 * through a PreviewPrintController, then closes the dialog so the print call returns. The
 * remaining helpers clear or write template folders and count or locate pixels in those page
 * bitmaps.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using Qualero.LineGene.Commons;
    using Qualero.LineGene.Reports;
    using Qualero.LineGene.Services;
    using Xunit;

    /// <summary>
    /// 报告测试共用的全局状态 (AppHelper, 报告配置目录, 打印机), 所以这些测试不与别的测试并行.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class ReportCollection
    {
        /// <summary>
        /// Report test classes name their collection with this constant, so they must use it
        /// exactly to be serialized together.
        /// </summary>
        public const string Name = "Report printing";
    }

    /// <summary>
    /// 假打印机与程序启动, 模板文件, 以及经预览对话框的打印文档得到的各页图像.
    /// </summary>
    internal static class ReportTestEnvironment
    {
        private static readonly object sync = new object();

        /// <summary>
        /// 假打印机, 以及服务测试共用的程序启动 (工作目录, 配置, 主题); 熔解报告标志复位.
        /// </summary>
        public static void Init()
        {
            // Serializes start-up for callers that may run outside the collection. The started
            // services are set up only once, but the flag reset happens on every call.
            lock (sync)
            {
                FakeCupsServer.EnsureStarted();
                ServicesFixture.EnsureStarted();
                // A melt test sets this global flag to true, so it is cleared here or it would
                // carry over into the next test.
                AppHelper.IsMeltReport = false;
            }
        }

        /// <summary>
        /// 清空一种报告的目录 (模板, 默认模板, 打印设置, 自定义报告配置).
        /// </summary>
        public static void ClearReportDir(ReportType reportType)
        {
            // Deletes only the files at the top of the type's template folder; subfolders are
            // kept. Aliased types share a folder, so clearing one clears the other.
            string dir = ReportConfigHelper.GetTemplateDir(reportType);
            foreach (string file in Directory.GetFiles(dir))
            {
                File.Delete(file);
            }
        }

        public static void SaveTemplate(ReportType reportType, string name, ReportDocument template)
        {
            template.Save(ReportConfigHelper.GetTemplatePath(reportType, name));
        }

        /// <summary>
        /// 在一个 STA 线程上执行 print (它弹出预览对话框); 对话框显示后把它的打印文档经 PreviewPrintController
        /// 印成图像, 再关掉对话框. 返回各页图像 (1 像素 = 1/100 英寸).
        /// </summary>
        public static List<Bitmap> PrintAndCapture(Action print)
        {
            // Written by the worker thread and read here only after Join has returned.
            List<Bitmap> pages = null;
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                // A WinForms timer ticks only while this thread pumps messages, which happens
                // while print shows its modal preview.
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
                {
                    timer.Interval = 100;
                    timer.Tick += (sender, e) =>
                    {
                        CoolPrintPreviewDialog dialog = Application.OpenForms.OfType<CoolPrintPreviewDialog>().FirstOrDefault();
                        // Ticks before the dialog exists or becomes visible are ignored, and the
                        // timer keeps polling every 100 ms.
                        if (dialog == null || !dialog.Visible)
                        {
                            return;
                        }
                        // The timer is stopped first so the pages are captured once, even if more
                        // ticks queue while rendering.
                        timer.Stop();
                        try
                        {
                            pages = RenderPages(dialog.Document);
                        }
                        catch (Exception x)
                        {
                            error = x;
                        }
                        // The dialog is closed even when rendering failed, so print returns and
                        // the thread ends.
                        dialog.Close();
                    };
                    timer.Start();
                    try
                    {
                        print();
                    }
                    catch (Exception x)
                    {
                        // A rendering error recorded by the timer takes precedence over a later
                        // error from print.
                        error = error ?? x;
                    }
                }
            });
            // WinForms dialogs need a single-threaded apartment thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A preview that never closes hits the two-minute timeout. A print call that returns
            // without showing the preview leaves pages null, and the assertion below fails.
            if (!thread.Join(TimeSpan.FromMinutes(2)))
            {
                throw new TimeoutException("The print preview did not close.");
            }
            if (error != null)
            {
                throw new InvalidOperationException("Printing failed.", error);
            }
            Assert.NotNull(pages);
            return pages;
        }

        public static List<Bitmap> RenderPages(PrintDocument document)
        {
            PreviewPrintController controller = new PreviewPrintController();
            // Replaces the document's print controller, so the pages are drawn into preview images
            // instead of being sent to a printer.
            document.PrintController = controller;
            document.Print();
            return controller.GetPreviewPageInfo().Select(x => (Bitmap)x.Image).ToList();
        }

        /// <summary>
        /// The rectangle is clipped to the bitmap, with Right and Bottom exclusive. On an 800-wide
        /// page, a curve area (30, 220, 740, 300) is scanned over x 30–769.
        /// </summary>
        public static int CountPixels(Bitmap bmp, Rectangle rect, Func<Color, bool> match)
        {
            int count = 0;
            for (int x = Math.Max(0, rect.Left); x < Math.Min(bmp.Width, rect.Right); x++)
            {
                for (int y = Math.Max(0, rect.Top); y < Math.Min(bmp.Height, rect.Bottom); y++)
                {
                    if (match(bmp.GetPixel(x, y)))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        public static bool IsDark(Color c)
        {
            // Alpha is ignored, and mid grey (128, 128, 128) is not dark.
            return c.R < 128 && c.G < 128 && c.B < 128;
        }

        public static Func<Color, bool> Is(Color target)
        {
            // Compares the full ARGB value, alpha included, so only an exact colour matches.
            return c => c.ToArgb() == target.ToArgb();
        }

        /// <summary>
        /// 沿竖线 x 从 top 到 bottom 数暗色段 (横线) 的个数.
        /// </summary>
        public static int CountHorizontalLines(Bitmap bmp, int x, int top, int bottom)
        {
            int count = 0;
            bool inLine = false;
            for (int y = top; y < Math.Min(bmp.Height, bottom); y++)
            {
                bool dark = IsDark(bmp.GetPixel(x, y));
                // A segment is counted when a dark pixel follows a light one, so a line several
                // pixels thick counts once. x and top are not clipped to the bitmap.
                if (dark && !inLine)
                {
                    count++;
                }
                inLine = dark;
            }
            return count;
        }

        /// <summary>
        /// 矩形里全为 color 的 size×size 方块的左上角.
        /// </summary>
        public static List<Point> FindSquares(Bitmap bmp, Rectangle rect, Color color, int size)
        {
            List<Point> found = new List<Point>();
            int argb = color.ToArgb();
            // The bounds keep a whole square inside the rectangle, which is not clipped to the
            // bitmap.
            for (int x = rect.Left; x <= rect.Right - size; x++)
            {
                for (int y = rect.Top; y <= rect.Bottom - size; y++)
                {
                    bool all = true;
                    for (int dx = 0; dx < size && all; dx++)
                    {
                        for (int dy = 0; dy < size && all; dy++)
                        {
                            all = bmp.GetPixel(x + dx, y + dy).ToArgb() == argb;
                        }
                    }
                    // 同一块只记一次 (只记左上角没有同色邻居的).
                    if (all && (x == rect.Left || bmp.GetPixel(x - 1, y).ToArgb() != argb) && (y == rect.Top || bmp.GetPixel(x, y - 1).ToArgb() != argb))
                    {
                        found.Add(new Point(x, y));
                    }
                }
            }
            return found;
        }
    }
}
