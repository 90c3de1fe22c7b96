/*
 * Wraps one sample model and exposes its id and name read-only, reading them from the sample on
 * each access. The sample is fixed at construction.
 */
namespace Qualero.LineGene.View.Models.ViewModels
{
    using Qualero.LineGene.Models;

    /// <summary>
    /// 一个样本.
    /// </summary>
    public class SampleViewModel : ViewModelBase
    {
        public SampleViewModel(Sample sample)
        {
            this.Sample = sample;
        }

        public Sample Sample { get; private set; }

        public string SampleId
        {
            get { return this.Sample.SampleId; }
        }

        public string SampleName
        {
            get { return this.Sample.SampleName; }
        }
    }
}
