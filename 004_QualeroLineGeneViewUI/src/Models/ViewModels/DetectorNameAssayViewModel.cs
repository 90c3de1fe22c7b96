/*
 * Pairs one detector with one of its assays so a view can show the target name from the detector
 * and the dye from the assay. Both values are read from the wrapped objects on each access, not
 * copied.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 一个检测的靶标名称 (检测器名称) 与染料.
    /// </summary>
    public class DetectorNameAssayViewModel : ViewModelBase
    {
        public DetectorNameAssayViewModel(Detector detector, Assay assay)
        {
            this.Detector = detector;
            this.Assay = assay;
        }

        public Detector Detector { get; private set; }

        public Assay Assay { get; private set; }

        public string Name
        {
            get { return this.Detector.Name; }
        }

        public string Dye
        {
            get { return this.Assay.DyeName; }
        }
    }
}
