/*
 * Picks the Ct analysis setting belonging to an assay, matching on detector name and channel
 * index, and also on project name when both sides have a ProjectName property and no upgrade is
 * flagged. For relative quantification the match is narrowed further by assay name.
 */
using System.Collections.Generic;
using System.Linq;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Algorithms
{
    /// <summary>
    /// Ct值分析设置兼容工具
    /// </summary>
    public static class TransferUtils
    {
        public static CtAssayAnalysisSetting Find(this CtAssayAnalysisSettingCollection ctAssayAnalysisSettings, Assay assay, ExperimentType experimentType, bool isUpgraded = false)
        {
            IEnumerable<CtAssayAnalysisSetting> query = null;

            // Only the first setting's type is checked for ProjectName; the Count test comes
            // first, so First() is never reached on an empty collection.
            bool isSupportProjectName =
                ctAssayAnalysisSettings.Count > 0 &&
                ctAssayAnalysisSettings.First().ContainProperty("ProjectName") &&
                assay.Detector.ContainProperty("ProjectName");      //两者都有ProjectName属性

            if (isUpgraded || !isSupportProjectName)                  //升级 或者 两者至少其一不含有ProjectName属性
            {
                query = ctAssayAnalysisSettings.Where(x =>
                     x.DetectorName == assay.Detector.Name &&
                     x.ChannelIndex == assay.ChannelIndex); //通过检测器名称、通道序号定位assay
            }
            else
            {
                List<CtAssayAnalysisSetting> list = new List<CtAssayAnalysisSetting>();
   
                foreach (var ctAssaySetting in ctAssayAnalysisSettings)
                {
                    var projectNameStr1 = ctAssaySetting.GetObjectPropertyValue<string>("ProjectName");           //通道的项目名称
                    var projectNameStr2 = assay.Detector.GetObjectPropertyValue<string>("ProjectName");               //检测器的项目名称

                    // Empty and null project names count as equal; for example, a setting with ""
                    // matches a detector whose ProjectName is null.
                    projectNameStr1 = projectNameStr1 == "" ? null : projectNameStr1;
                    projectNameStr2 = projectNameStr2 == "" ? null : projectNameStr2;

                    if (ctAssaySetting.DetectorName == assay.Detector.Name 
                        && projectNameStr1 == projectNameStr2  && ctAssaySetting.ChannelIndex == assay.ChannelIndex)
                    {
                        list.Add(ctAssaySetting);
                    }
                }

                //如果存在Assay配置匹配
                if (list.Count > 0)
                {
                    // When nothing matches in this branch, query stays null.
                    query = list;
                }
            }

            if (query.IsNullOrEmpty()) return null;

            if (experimentType == ExperimentType.RelativeQuantification)
            {
                // Can return null when no matching setting carries this assay's name, even though
                // detector and channel matched.
                var ret = query.FirstOrDefault(x => x.AssayName == assay.Name);  //相对定量返回assayName达到检测器复用的目的 
                return ret;
            }
            else
            {
                // Returns the earliest match in collection order, so later settings for the same
                // detector and channel are not used.
                return query.First(); //绝对定量只要返回检测器级别配置  保证检测器孔与孔之间设置的一致性
            }
        }
    }
}
