/*
 * Presents one assay of a target library detector as a row. AssayName, DyeName and Color write
 * straight into the Assay when set, while AlleleDspName is kept only in this row.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using System.Collections.Generic;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.View.Commons.Util;

    /// <summary>
    /// 靶标库中检测器的一个检测 (一行). 检测名称与染料的修改直接写入检测.
    /// </summary>
    public class TargetLibraryViewModel : ViewModelBase
    {
        private readonly List<Dye> dyes;

        private string alleleDspName;

        public TargetLibraryViewModel(List<Dye> dyes, Detector detector, Assay assay)
        {
            this.dyes = dyes;
            this.Detector = detector;
            this.Assay = assay;
            // IndexOf gives -1 when the assay is not in the detector's list.
            this.Index = detector.Assays.IndexOf(assay);
        }

        public Detector Detector { get; private set; }

        public Assay Assay { get; private set; }

        /// <summary>
        /// 检测在检测器中的序号 (从 0 开始).
        /// </summary>
        public int Index { get; private set; }

        public string AssayName
        {
            get { return this.Assay.Name; }
            set
            {
                this.Assay.Name = value;
                this.OnPropertyChanged("AssayName");
            }
        }

        /// <summary>
        /// 检测的染料名称; 设置时换成染料列表中同名的染料.
        /// </summary>
        public string DyeName
        {
            get { return this.Assay.DyeName; }
            set
            {
                // A name not found in the dye list leaves the assay's dye as it was; the
                // notification below still fires, so a bound view reads back the old name.
                Dye dye = this.dyes.FirstOrDefault(x => x.Name == value);
                if (dye != null)
                {
                    this.Assay.Dye = dye;
                }
                this.OnPropertyChanged("DyeName");
            }
        }

        /// <summary>
        /// 检测的显示颜色; 设置 (纯色画刷) 时写入检测的显示设置.
        /// </summary>
        public System.Windows.Media.Brush Color
        {
            get
            {
                // A missing render setting is shown with Color.Empty; each read builds a new
                // brush.
                System.Drawing.Color color = this.Assay.RenderSetting == null ? System.Drawing.Color.Empty : this.Assay.RenderSetting.BackColor;
                return new System.Windows.Media.SolidColorBrush(ColorHelper.DrawingColor2MediaColor(color));
            }
            set
            {
                var brush = value as System.Windows.Media.SolidColorBrush;
                // Only solid brushes are stored; any other brush is ignored with no notification.
                if (brush == null)
                {
                    return;
                }
                if (this.Assay.RenderSetting == null)
                {
                    // Created on the first color write when the assay has none.
                    this.Assay.RenderSetting = new RenderSetting();
                }
                // All four channels, alpha included, are copied into the drawing color.
                this.Assay.RenderSetting.BackColor = System.Drawing.Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
                this.OnPropertyChanged("Color");
            }
        }

        /// <summary>
        /// SNP 实验中代替通道显示的等位基因名称.
        /// </summary>
        public string AlleleDspName
        {
            get { return this.alleleDspName; }
            set
            {
                this.alleleDspName = value;
                this.OnPropertyChanged("AlleleDspName");
            }
        }

        /// <summary>
        /// 靶标名称 (检测器名称).
        /// </summary>
        public string GetTargetName()
        {
            // Reads the detector's current name on each call.
            return this.Detector.Name;
        }
    }
}
