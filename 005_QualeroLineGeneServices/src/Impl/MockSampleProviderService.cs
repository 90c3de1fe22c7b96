/*
 * Builds a fake sample record for a given ID. The record has the ID under the sample-ID column,
 * and every other sample column except Color gets its localized name followed by a per-instance
 * call counter.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;
using Qualero.LineGene.Commons;

namespace Qualero.LineGene.Services.Impl
{
    /// <summary>
    /// 模拟样本提供服务
    /// </summary>
    internal class MockSampleProviderService : ISampleProviderService
    {
        /// <summary>
        /// 根据样本ID获取样本信息
        /// </summary>
        /// <param name="sampleId"></param>
        /// <returns></returns>
        public Dictionary<string,string> GetSample(string sampleId)
        {
            Dictionary<string, string> sample = new Dictionary<string, string>();
            sample.Add(KnownColumns.SampleId, sampleId);
            // The counter goes up before the values are built, so the first call produces suffix 1
            // and the second produces suffix 2. For a column localized as "Name", that gives
            // "Name1", then "Name2".
            _sampleIndex++;
            foreach (ColumnDef c in ColumnHelper.ColumnSetting.GetSampleColumns())
            {
                if (c.Name != KnownColumns.SampleId && c.Name != KnownColumns.Color)
                {
                    // Dictionary.Add throws if the column setting lists the same name twice.
                    sample.Add(c.Name, string.Format("{0}{1}", c.GetLocalizedName(), _sampleIndex));
                }
            }
            return sample;
        }
        /// <summary>
        /// 样本序号
        /// </summary>
        private int _sampleIndex = 0;
    }
}
