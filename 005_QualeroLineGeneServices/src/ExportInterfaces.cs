namespace Qualero.LineGene.Services
{
    using System.Collections.Generic;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 样本信息提供服务 (如 LIS): 按样本号取样本各列的值.
    /// </summary>
    public interface ISampleProviderService
    {
        /// <summary>
        /// 样本各列的值, 键为列名.
        /// </summary>
        Dictionary<string, string> GetSample(string sampleId);
    }

    /// <summary>
    /// 一个样本一个检测的列值 (报告、导出与查询数据库用).
    /// </summary>
    public interface ISampleAssayValueProvider
    {
        /// <summary>
        /// 设置当前的样本与检测; 取列值之前调用.
        /// </summary>
        void SetSampleAssay(Sample sample, Assay assay);

        /// <summary>
        /// 当前样本与检测的列值; 没有值时为 null.
        /// </summary>
        string GetColumnValue(ColumnDef column);
    }
}
