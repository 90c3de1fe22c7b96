using System;
using System.Windows.Media.Imaging;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.Commons.Extension
{
    public static class AssayTaskTypeExtensions
    {
        /// <summary>
        /// The icon of a task type: resource Images/TaskType{value}.png of the program (one per value, so
        /// aliased names share their icon).
        /// </summary>
        public static BitmapImage GetImage(this AssayTaskType taskType)
        {
            BitmapImage image = new BitmapImage(new Uri(
                string.Format("pack://application:,,,/Images/TaskType{0}.png", (int)taskType), UriKind.Absolute));
            image.Freeze();
            return image;
        }
    }
}
