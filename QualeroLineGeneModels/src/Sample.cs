/*
 * Sample keeps every column value, including its id and name, in one StringProperties table keyed
 * by column name, and keeps its background color in a separate RenderSetting. Get answers the
 * color column from RenderSetting.BackColor and every other column from the table, while Set
 * always writes to the table. DeepClone copies both the table and the render setting, so a clone
 * can be edited without changing the source sample.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// 样本: 样本号与各列的值.
    /// </summary>
    [Serializable]
    public class Sample
    {
        public Sample(string sampleId)
        {
            // Properties must exist before SampleId is assigned, because the SampleId setter
            // writes into it; a null id simply leaves no entry.
            Properties = new StringProperties();
            RenderSetting = new RenderSetting();
            SampleId = sampleId;
        }

        /// <summary>
        /// SampleId and SampleName read and write the KnownColumns entries of Properties, so Set
        /// with the same column name changes them too; assigning null removes the entry and the
        /// getter then returns null.
        /// </summary>
        public string SampleId
        {
            get { return Properties.Get(KnownColumns.SampleId); }
            set { Properties.Set(KnownColumns.SampleId, value); }
        }

        public string SampleName
        {
            get { return Properties.Get(KnownColumns.SampleName); }
            set { Properties.Set(KnownColumns.SampleName, value); }
        }

        /// <summary>
        /// 各列的值, 键为列名.
        /// </summary>
        public StringProperties Properties { get; private set; }

        public RenderSetting RenderSetting { get; set; }

        /// <summary>
        /// 列的值; 颜色列的值是显示设置的背景色 (HTML 颜色文本, 如 Plum).
        /// </summary>
        public string Get(string columnName)
        {
            // The color column is read from BackColor and not from Properties; for example,
            // Color.Plum gives "Plum", and an unnamed ARGB color gives a "#RRGGBB" text.
            if (columnName == KnownColumns.Color)
                return ColorTranslator.ToHtml(RenderSetting.BackColor);
            return Properties.Get(columnName);
        }

        public void Set(string columnName, string value)
        {
            Properties.Set(columnName, value);
        }

        public Sample DeepClone()
        {
            // MemberwiseClone shares reference members, so both of them are replaced with their
            // own copies; otherwise, editing the clone's values or color would also change the
            // original.
            var sample = (Sample)MemberwiseClone();
            sample.Properties = Properties.DeepClone();
            sample.RenderSetting = RenderSetting.DeepClone();
            return sample;
        }
    }

    /// <summary>
    /// 实验的样本列表.
    /// </summary>
    [Serializable]
    public class SampleCollection : List<Sample>
    {
    }

    /// <summary>
    /// 显示设置: 颜色.
    /// </summary>
    [Serializable]
    public class RenderSetting
    {
        /// <summary>
        /// 比较两个显示设置; 为 null 时按颜色比较 (可临时换成别的比较).
        /// </summary>
        public static Func<RenderSetting, RenderSetting, bool> EqualsComparer { get; set; }

        public Color BackColor { get; set; }

        public bool AreEqual(RenderSetting other)
        {
            // EqualsComparer is static and shared by every RenderSetting; once it is set, it alone
            // decides the result, even when other is null.
            if (EqualsComparer != null)
                return EqualsComparer(this, other);
            // The comparison uses ARGB values only, so Color.Red and Color.FromArgb(255, 0, 0)
            // count as equal.
            return other != null && other.BackColor.ToArgb() == BackColor.ToArgb();
        }

        public RenderSetting DeepClone()
        {
            // A member-wise copy is enough here because Color is a value type.
            return (RenderSetting)MemberwiseClone();
        }
    }
}
