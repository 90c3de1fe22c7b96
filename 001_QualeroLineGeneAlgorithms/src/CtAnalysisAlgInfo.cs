/*
 * Holds a Ct algorithm's name and whether its baseline and threshold may be edited; all three are
 * set only in the constructor, and ToString returns just the name.
 */
namespace Qualero.LineGene.Algorithms
{
    /// <summary>
    /// Ct 算法信息: 名称, 以及能否编辑基线和阈值.
    /// </summary>
    public class CtAnalysisAlgInfo
    {
        public CtAnalysisAlgInfo(string name, bool canEditBaseline, bool canEditThreshold)
        {
            Name = name;
            CanEditBaseline = canEditBaseline;
            CanEditThreshold = canEditThreshold;
        }

        public string Name { get; private set; }

        public bool CanEditBaseline { get; private set; }

        public bool CanEditThreshold { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
