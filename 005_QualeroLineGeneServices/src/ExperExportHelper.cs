/*
 * Works out which export items an experiment currently offers, as a flags value. There are
 * separate rule sets for Excel, NPOI-based Excel, the older Excel format and plain text. Each
 * method starts from None and ORs in flags according to whether the experiment has quantification
 * results, melt results and which experiment type it is. HRM experiments get HRM curve items in
 * place of melt result items. GetAllExportItems lists single items that can each be tested against
 * one of these masks.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 实验导出帮助类
    /// </summary>
    public static class ExperExportHelper
    {
        /// <summary>
        /// 获取实验当前可以导出的Excel数据类型
        /// </summary>
        /// <param name="exper"></param>
        /// <returns></returns>
        public static ExperExportItems GetAvailableExportExcelItems(Experiment exper)
        {
            // The four setup items are added whatever results exist, so even an unrun experiment
            // offers them.
            var items = ExperExportItems.None;
            items |= ExperExportItems.Detector;
            items |= ExperExportItems.Sample;
            items |= ExperExportItems.Plate;
            items |= ExperExportItems.RunProgram;
            // Raw and amplification data both need a quantification result.
            if (exper.HasQuanResult())
            {
                items |= ExperExportItems.QuanRawData;
                items |= ExperExportItems.QuanAmpData;
            }
            if (exper.HasMeltResult())
                items |= ExperExportItems.MeltRawData;
            // QuanResult comes with any quantification result. Because the experiment has a single
            // type, at most one of SnpResult or RelativeResult is added next to it.
            if (exper.HasQuanResult())
            {
                items |= ExperExportItems.QuanResult;
                if (exper.Properties.ExperimentType == ExperimentType.SnpGeno)
                    items |= ExperExportItems.SnpResult;
                if (exper.Properties.ExperimentType == ExperimentType.RelativeQuan)
                    items |= ExperExportItems.RelativeResult;
            }
            // Melt items split on HRM. A non-HRM experiment gets MeltResult and MeltDetailResult,
            // while an HRM experiment gets the three HRM items, so the two sets never appear
            // together. An HRM experiment with melt data offers MeltRawData plus HRMRaw,
            // HRMAligned and HRMDifference.
            if (exper.HasMeltResult() && exper.Properties.ExperimentType != ExperimentType.HRM)
                items |= ExperExportItems.MeltResult;
            if (exper.HasMeltResult() && exper.Properties.ExperimentType != ExperimentType.HRM)
                items |= ExperExportItems.MeltDetailResult;
            if (exper.HasMeltResult() && exper.Properties.ExperimentType == ExperimentType.HRM)
            {
                items |= ExperExportItems.HRMRaw;
                items |= ExperExportItems.HRMAligned;
                items |= ExperExportItems.HRMDifference;
            }
            return items;
        }

        /// <summary>
        /// 获取实验当前可以使用NPOI导出的Excel数据类型
        /// </summary>
        /// <param name="exper"></param>
        /// <returns></returns>
        public static ExperExportItems GetNPOIAvailableExportExcelItems(Experiment exper)
        {
            // In the NPOI set only EndPointResults is unconditional; it offers none of the setup
            // items.
            var items = ExperExportItems.None;
            items |= ExperExportItems.EndPointResults;
            if (exper.HasQuanResult())
            {
                // Every quantification experiment gets these four. SnpGeno adds allelic
                // discrimination and RelativeQuan adds gene expression.
                items |= ExperExportItems.QuanAmpResults;
                items |= ExperExportItems.QuanCtResults;
                items |= ExperExportItems.QuantPlateResults;
                items |= ExperExportItems.QuanSummary;
                if (exper.Properties.ExperimentType == ExperimentType.SnpGeno)
                    items |= ExperExportItems.AllelicDisResults;
                if (exper.Properties.ExperimentType == ExperimentType.RelativeQuan)
                    items |= ExperExportItems.GeneExpressionResults;
            }
            if (exper.HasMeltResult())
            {
                // Unlike the other sets, melt items here do not depend on whether the type is HRM.
                items |= ExperExportItems.MeltAmpResults;
                items |= ExperExportItems.MeltDerResults;
                items |= ExperExportItems.MeltPeakResults;
                items |= ExperExportItems.MeltPlateResults;
                items |= ExperExportItems.MeltSummary;
            }
            return items;
        }

        /// <summary>
        /// 获取实验当前可以导出的Excel数据类型(优化之前的旧格式)
        /// </summary>
        /// <param name="exper"></param>
        /// <returns></returns>
        public static ExperExportItems GetAvailableExportOldExcelItems(Experiment exper)
        {
            // Same rules as GetAvailableExportExcelItems except that QuanAmpData is never added.
            var items = ExperExportItems.None;
            items |= ExperExportItems.Detector;
            items |= ExperExportItems.Sample;
            items |= ExperExportItems.Plate;
            items |= ExperExportItems.RunProgram;
            if (exper.HasQuanResult())
                items |= ExperExportItems.QuanRawData;
            if (exper.HasMeltResult())
                items |= ExperExportItems.MeltRawData;
            if (exper.HasQuanResult())
            {
                items |= ExperExportItems.QuanResult;
                if (exper.Properties.ExperimentType == ExperimentType.SnpGeno)
                    items |= ExperExportItems.SnpResult;
                if (exper.Properties.ExperimentType == ExperimentType.RelativeQuan)
                    items |= ExperExportItems.RelativeResult;
            }
            if (exper.HasMeltResult() && exper.Properties.ExperimentType != ExperimentType.HRM)
                items |= ExperExportItems.MeltResult;
            if (exper.HasMeltResult() && exper.Properties.ExperimentType != ExperimentType.HRM)
                items |= ExperExportItems.MeltDetailResult;
            if (exper.HasMeltResult() && exper.Properties.ExperimentType == ExperimentType.HRM)
            {
                items |= ExperExportItems.HRMRaw;
                items |= ExperExportItems.HRMAligned;
                items |= ExperExportItems.HRMDifference;
            }
            return items;
        }

        /// <summary>
        /// 获取实验当前可以导出的TXT数据类型
        /// </summary>
        /// <param name="exper"></param>
        /// <returns></returns>
        public static ExperExportItems GetAvailableExportTextItems(Experiment exper)
        {
            // The text set has no setup items and no MeltDetailResult; otherwise it follows the
            // Excel rules.
            var items = ExperExportItems.None;
            if (exper.HasQuanResult())
            {
                items |= ExperExportItems.QuanRawData;
                items |= ExperExportItems.QuanAmpData;
            }
            if (exper.HasMeltResult())
                items |= ExperExportItems.MeltRawData;
            if (exper.HasQuanResult())
            {
                items |= ExperExportItems.QuanResult;
                if (exper.Properties.ExperimentType == ExperimentType.SnpGeno)
                    items |= ExperExportItems.SnpResult;
                if (exper.Properties.ExperimentType == ExperimentType.RelativeQuan)
                    items |= ExperExportItems.RelativeResult;
            }
            if (exper.HasMeltResult() && exper.Properties.ExperimentType != ExperimentType.HRM)
                items |= ExperExportItems.MeltResult;
            if (exper.HasMeltResult() && exper.Properties.ExperimentType == ExperimentType.HRM)
            {
                items |= ExperExportItems.HRMRaw;
                items |= ExperExportItems.HRMAligned;
                items |= ExperExportItems.HRMDifference;
            }
            return items;
        }

        /// <summary>
        /// Returns a new array of 26 single items on each call, setup items first, then the older
        /// result items, then the NPOI ones.
        /// </summary>
        public static ExperExportItems[] GetAllExportItems()
        {
            return new ExperExportItems[] {
                ExperExportItems.Detector,
                ExperExportItems.Sample,
                ExperExportItems.Plate,
                ExperExportItems.RunProgram,
                ExperExportItems.QuanRawData,
                ExperExportItems.MeltRawData,
                ExperExportItems.QuanResult,
                ExperExportItems.SnpResult,
                ExperExportItems.RelativeResult,
                ExperExportItems.MeltResult,
                ExperExportItems.MeltDetailResult,
                ExperExportItems.HRMRaw,
                ExperExportItems.HRMAligned,
                ExperExportItems.HRMDifference,
                ExperExportItems.AllelicDisResults,
                ExperExportItems.EndPointResults,
                ExperExportItems.GeneExpressionResults,
                ExperExportItems.MeltAmpResults,
                ExperExportItems.MeltDerResults,
                ExperExportItems.MeltPeakResults,
                ExperExportItems.MeltPlateResults,
                ExperExportItems.MeltSummary,
                ExperExportItems.QuanAmpResults,
                ExperExportItems.QuanCtResults,
                ExperExportItems.QuantPlateResults,
                ExperExportItems.QuanSummary
            };
        }
    }
}
