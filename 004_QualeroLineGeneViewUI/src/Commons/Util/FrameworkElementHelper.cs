using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Qualero.LineGene.View.Commons.Util
{
    public static class FrameworkElementHelper
    {
        /// <summary>
        /// Saves a picture of the element, as it is shown, to a PNG file that the user chooses.
        /// </summary>
        public static void SaveAsPng(this FrameworkElement element)
        {
            string filePath = FileNameGetter.GetSaveFileName(I18nHelper.GetMessage("PngFileFilter"), null);
            if (string.IsNullOrEmpty(filePath))
                return;

            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth), (int)Math.Ceiling(element.ActualHeight),
                96, 96, PixelFormats.Pbgra32);
            // The element is drawn through a brush so its offset in the parent does not shift the
            // picture.
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawRectangle(new VisualBrush(element), null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
            }
            bitmap.Render(visual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(filePath))
            {
                encoder.Save(stream);
            }
        }
    }
}
