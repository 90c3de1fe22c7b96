/*
 * Describes one assay (one channel) of a detector for lists and the plate legend. Its display
 * colour is the assay's own render colour when set. Otherwise it takes an entry of the shared
 * assay colour table, chosen by the position of the assay's dye among the plate's used dyes, or by
 * its Index.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.Generic;
    using System.Windows.Media;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.View.Commons.Util;

    /// <summary>
    /// 检测器的一个检测 (一个通道) 的显示项: 检测器、检测、序号与颜色.
    /// </summary>
    public class DetectorDisplayViewModels : ViewModelBase
    {
        private readonly List<Dye> usedDyes;

        private int index;

        /// <param name="usedDyes">板上用到的染料, 检测没有设置颜色时按染料在其中的位置取颜色.</param>
        public DetectorDisplayViewModels(List<Dye> usedDyes, DetectorViewModel detectorViewModel, Assay assay)
        {
            // A null list becomes empty, so the later FindIndex always runs and simply falls back
            // to Index.
            this.usedDyes = usedDyes ?? new List<Dye>();
            this.DetectorViewModel = detectorViewModel;
            this.Assay = assay;
        }

        public DetectorViewModel DetectorViewModel { get; private set; }

        public Detector Detector
        {
            get { return this.DetectorViewModel.Detector; }
        }

        public Assay Assay { get; private set; }

        /// <summary>
        /// 靶标名称与染料, 报告的孔表显示.
        /// </summary>
        public DetectorNameAssayViewModel DetectorNameAssayViewModel
        {
            // A new instance is built on each read.
            get { return new DetectorNameAssayViewModel(this.Detector, this.Assay); }
        }

        /// <summary>
        /// 检测在检测器中的序号 (从 0 开始).
        /// </summary>
        public int Index
        {
            get { return this.index; }
            set
            {
                this.index = value;
                this.OnPropertyChanged("Index");
                // Color falls back to Index, so a binding to Color must refresh as well.
                this.OnPropertyChanged("Color");
            }
        }

        /// <summary>
        /// 检测的颜色; 没有设置时按染料 (或序号) 取检测颜色表中的颜色.
        /// </summary>
        public Color Color
        {
            get
            {
                // A missing RenderSetting gives Color.Empty, whose alpha is 0, so it takes the
                // same path as an unset colour.
                System.Drawing.Color color = this.Assay.RenderSetting == null ? System.Drawing.Color.Empty : this.Assay.RenderSetting.BackColor;
                // Any colour with zero alpha, including an explicitly transparent one, is treated
                // as unset.
                if (color.A == 0)
                {
                    // If the assay has no Dye, or its dye is not among the used dyes, the result
                    // is -1.
                    int position = this.usedDyes.FindIndex(x => this.Assay.Dye != null && x.AreEqual(this.Assay.Dye));
                    int n = position >= 0 ? position : this.index;
                    // The modulo wraps around the table. For example, with used dyes X,Y and the
                    // assay's dye equal to Y, position 1 picks entry 1. A dye missing from the
                    // list with Index 3 picks entry 3 modulo the table length.
                    color = ColorTables.AssayColors[n % ColorTables.AssayColors.Length];
                }
                // Converts the System.Drawing colour into the WPF Media colour that the views bind
                // to.
                return ColorHelper.DrawingColor2MediaColor(color);
            }
        }
    }
}
