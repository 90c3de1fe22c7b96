/*
 * Wraps a single detector model for sharing between view models. The detector is set in the
 * constructor and only read afterwards.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 一个检测器.
    /// </summary>
    public class DetectorViewModel : ViewModelBase
    {
        public DetectorViewModel(Detector detector)
        {
            this.Detector = detector;
        }

        public Detector Detector { get; private set; }
    }
}
