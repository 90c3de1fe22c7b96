/*
 * Extension methods that build display names for an assay from its own name, its detector's name
 * and its dye name.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// Assay帮助类
    /// </summary>
    public static class AssayHelper
    {
        /// <summary>
        /// 获取Asay的目标名称
        /// </summary>
        /// <param name="assay"></param>
        /// <returns></returns>
        public static string GetTargetName(this Assay assay)
        {
            // There are three cases. If the assay has a name, it is used, prefixed by the detector
            // name when the detector holds more than one assay. An unnamed assay that is its
            // detector's only assay takes the detector name. Otherwise the dye name is used, with
            // the same prefix rule. For example, detector "D" with two assays and an unnamed assay
            // on dye "X" gives "D X".
            if (!string.IsNullOrEmpty(assay.Name))
            {
                if (assay.Detector.Assays.Count > 1)
                    return assay.Detector.Name + " " + assay.Name;
                else
                    return assay.Name;
            }
            else if (assay.Detector.Assays.Count == 1)
            {
                return assay.Detector.Name;
            }
            else
            {
                if (assay.Detector.Assays.Count > 1)
                    return assay.Detector.Name + " " + assay.DyeName;
                else
                    return assay.DyeName;
            }
        }

        /// <summary>
        /// 检测的显示名称: 检测名称, 未命名时为染料名称.
        /// </summary>
        public static string GetAssayName(this Assay assay)
        {
            // Unlike GetTargetName, this never includes the detector name.
            return string.IsNullOrEmpty(assay.Name) ? assay.DyeName : assay.Name;
        }
    }
}
