/*
 * Defines how table columns are described, typed and converted between stored text and displayed
 * text, and keeps the set of columns in use. A column's Categories flags decide which views list
 * it: ColumnSetting.GetColumns keeps every column sharing at least one bit with the requested
 * mask. ColumnHelper holds the active ColumnSetting in a static property that must be assigned
 * before AllColumns or SetCustomColumns is used. Values travel as invariant-culture text: AsString
 * writes them, Parse reads them back, and Format parses and then applies FormatString in the
 * current culture for display.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// 列的数据类型.
    /// </summary>
    [Serializable]
    public enum ColumnDataType
    {
        String = 0,
        /// <summary>
        /// Text is only a second name for String and shares the value 0, so both parse to String
        /// and it is unspecified which name ToString prints.
        /// </summary>
        Text = String,
        Integer = 1,
        Float = 2,
        Decimal = 3,
        Date = 4,
        Time = 5,
        Color = 6,

        /// <summary>值是本地化消息的键.</summary>
        Dictionary = 7,
    }

    /// <summary>
    /// 使用中的列设置.
    /// </summary>
    public static class ColumnHelper
    {
        /// <summary>
        /// 列的用途 (可组合).
        /// </summary>
        [Flags]
        [Serializable]
        public enum Categoies
        {
            /// <summary>
            /// None matches no column in GetColumns, because a zero mask never gives a non-zero
            /// AND.
            /// </summary>
            None = 0,
            Sample = 1,
            AbsoluteReport = 2,
            AbsoluteReportSetting = 4,
            SnpReport = 8,
            SnpReportSetting = 16,
            HRMReport = 32,
            Query = 64,
            QueryCond = 128,
        }

        /// <summary>
        /// Shared by every caller; AllColumns and SetCustomColumns read it without a null check, so
        /// it must be set first.
        /// </summary>
        public static ColumnSetting ColumnSetting { get; set; }

        /// <summary>
        /// 使用中的全部列.
        /// </summary>
        public static IEnumerable<ColumnDef> AllColumns
        {
            get { return ColumnSetting.Columns; }
        }

        /// <summary>
        /// 用给出的名称 (按顺序) 替换用户自定义的样本列: 同名的列保留, 其余名称依次改名留下的列,
        /// 再多的名称新建列, 没有名称的列删除. 名称为空或重复时抛出 <see cref="ApplicationException"/>.
        /// </summary>
        public static void SetCustomColumns(string[] names)
        {
            // Names are validated before anything changes, so on a throw the column list is left
            // as it was.
            if (names.Any(x => string.IsNullOrWhiteSpace(x)))
                throw new ApplicationException(I18nHelper.GetMessage("CustomizeColumnWindow.NameCannotBeEmpty"));
            // Distinct uses ordinal string equality, so "abc" and "ABC" count as different names.
            if (names.Distinct().Count() != names.Length)
                throw new ApplicationException(I18nHelper.GetMessage("CustomizeColumnWindow.NameCannotBeSame"));

            IList<ColumnDef> columns = ColumnSetting.Columns;
            // Custom columns are the ones with a non-empty DisplayName; each one can be claimed by
            // at most one name because it is removed once matched.
            List<ColumnDef> unmatched = columns.Where(x => x.IsCustom()).ToList();
            var result = new ColumnDef[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                result[i] = unmatched.FirstOrDefault(x => x.DisplayName == names[i]);
                unmatched.Remove(result[i]);
            }
            // Second pass: unmatched names first reuse leftover custom columns in list order and
            // only then create new ones. Example: customs shown as A, B, C and names ["B", "X"]:
            // pass one keeps B; here A is renamed to X; C is dropped below.
            for (int i = 0; i < names.Length; i++)
            {
                if (result[i] != null)
                    continue;
                if (unmatched.Count > 0)
                {
                    result[i] = unmatched[0];
                    unmatched.RemoveAt(0);
                }
                else
                {
                    // Picks the smallest n whose "Custom" + n is used neither in the current list,
                    // which still holds the old customs, nor in result. With Custom1 and Custom2
                    // present, the new column is Custom3.
                    int n = 1;
                    while (columns.Any(x => x.Name == "Custom" + n) || result.Any(x => x != null && x.Name == "Custom" + n))
                        n++;
                    result[i] = new ColumnDef { Name = "Custom" + n, DataType = ColumnDataType.String, Categories = Categoies.Sample };
                }
                // Setting a non-empty DisplayName is what makes every column in result count as
                // custom from now on.
                result[i].DisplayName = names[i];
            }

            // All old customs are removed, and the new ones are appended in the order of names, so
            // custom columns end up after all other columns. The list comes from Columns, so the
            // setting must not be frozen.
            foreach (ColumnDef col in columns.Where(x => x.IsCustom()).ToList())
                columns.Remove(col);
            foreach (ColumnDef col in result)
                columns.Add(col);
        }
    }

    /// <summary>
    /// 列的默认值: 固定文本, 或 (日期列) 当前时间.
    /// </summary>
    [Serializable]
    public class ColumnDefaultValue
    {
        public string Value { get; set; }

        public bool IsNow { get; set; }

        public string AsString(DateTime now)
        {
            // IsNow takes precedence over Value; the date is written as date-only invariant text,
            // the same form AsString uses for Date columns.
            return IsNow ? now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : (Value ?? string.Empty);
        }
    }

    /// <summary>
    /// 列定义: 名称、类型、显示格式与用途.
    /// </summary>
    [Serializable]
    public class ColumnDef
    {
        public ColumnDef()
        {
            // Created here so DefaultValue is not null on a new column, which DeepClone relies on.
            DefaultValue = new ColumnDefaultValue();
        }

        public string Name { get; set; }

        /// <summary>
        /// 用户自定义列的显示名; 为空时使用本地化名称.
        /// </summary>
        public string DisplayName { get; set; }

        public ColumnDataType DataType { get; set; }

        public ColumnHelper.Categoies Categories { get; set; }

        public ColumnDefaultValue DefaultValue { get; set; }

        /// <summary>
        /// 显示格式 (数值与日期).
        /// </summary>
        public string FormatString { get; set; }

        /// <summary>
        /// 用户自定义的列 (有自己的显示名).
        /// </summary>
        public bool IsCustom()
        {
            return !string.IsNullOrEmpty(DisplayName);
        }

        /// <summary>
        /// A custom column shows its own text; any other column looks up the message key "Column."
        /// + Name.
        /// </summary>
        public string GetLocalizedName()
        {
            return string.IsNullOrEmpty(DisplayName) ? I18nHelper.GetMessage("Column." + Name) : DisplayName;
        }

        public ColumnDef DeepClone()
        {
            // MemberwiseClone copies the strings and enums; DefaultValue is rebuilt so that the
            // clone and the original do not share a mutable default.
            var clone = (ColumnDef)MemberwiseClone();
            clone.DefaultValue = new ColumnDefaultValue { Value = DefaultValue.Value, IsNow = DefaultValue.IsNow };
            return clone;
        }

        public bool IsDateOrTime()
        {
            return DataType == ColumnDataType.Date || DataType == ColumnDataType.Time;
        }

        /// <summary>
        /// 保存的文本转为显示的文本.
        /// </summary>
        public string Format(string value)
        {
            // Without a format string, stored text is shown as it is; null becomes an empty
            // string.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(FormatString))
                return value ?? string.Empty;
            object parsed = Parse(value);
            IFormattable formattable = parsed as IFormattable;
            // Values that failed to parse come back as the original string, and Color is not
            // IFormattable, so both are shown unchanged. Example: Float column, FormatString
            // "0.00", "3.14159" gives 3.14159 and then "3.14", or "3,14" under a comma-decimal
            // culture.
            return formattable == null ? value : formattable.ToString(FormatString, CultureInfo.CurrentCulture);
        }

        public string Format(object value)
        {
            // A string is taken as stored text; any other value is first turned into stored text
            // by AsString and then formatted.
            return value == null ? string.Empty : Format(value as string ?? AsString(value));
        }

        /// <summary>
        /// 保存的文本转为值: 数值、日期、颜色或文本本身; 不能转换时为原文本.
        /// </summary>
        public object Parse(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            switch (DataType)
            {
                case ColumnDataType.Integer:
                    long l;
                    // Integer text is read into a long, so values beyond int range still parse.
                    return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? (object)l : value;
                case ColumnDataType.Float:
                case ColumnDataType.Decimal:
                    double d;
                    // Decimal columns are parsed as double as well, using the invariant culture,
                    // so "1.5" parses and "1,5" stays text.
                    return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : value;
                case ColumnDataType.Date:
                case ColumnDataType.Time:
                    DateTime t;
                    return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? (object)t : value;
                case ColumnDataType.Color:
                    // Unlike the other typed cases, this one has no TryParse fallback that returns
                    // the original text.
                    return ColorTranslator.FromHtml(value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// 值转为保存的文本.
        /// </summary>
        public string AsString(object value)
        {
            if (value == null)
                return null;
            if (value is Color)
                return ColorTranslator.ToHtml((Color)value);
            if (value is DateTime)
                return ((DateTime)value).ToString(DataType == ColumnDataType.Date ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            IFormattable formattable = value as IFormattable;
            // Numbers use the invariant culture, so 1.5 becomes "1.5" in every UI culture, which
            // keeps the text round-trippable through Parse.
            return formattable == null ? value.ToString() : formattable.ToString(null, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// 列设置: 全部列及各用途的列.
    /// </summary>
    [Serializable]
    public class ColumnSetting
    {
        private List<ColumnDef> columns = new List<ColumnDef>();

        /// <summary>
        /// Not serialized, so a deserialized setting always starts unfrozen.
        /// </summary>
        [NonSerialized]
        private bool isFrozen;

        public IList<ColumnDef> Columns
        {
            // When frozen, callers get a read-only wrapper; Add or Remove through it throws
            // NotSupportedException, while this class still reads the field directly.
            get { return isFrozen ? (IList<ColumnDef>)columns.AsReadOnly() : columns; }
        }

        /// <summary>
        /// 冻结后列表不可修改.
        /// </summary>
        public void Freeze()
        {
            isFrozen = true;
        }

        public ColumnDef[] GetColumns(ColumnHelper.Categoies category)
        {
            // Any shared bit is enough: a column flagged Sample | Query is returned for Sample,
            // for Query and for both.
            return columns.Where(x => (x.Categories & category) != 0).ToArray();
        }

        public ColumnDef[] GetSampleColumns() { return GetColumns(ColumnHelper.Categoies.Sample); }

        public ColumnDef[] GetAbsoluteReportColumns() { return GetColumns(ColumnHelper.Categoies.AbsoluteReport); }

        public ColumnDef[] GetAbsoluteReportSettingColumns() { return GetColumns(ColumnHelper.Categoies.AbsoluteReportSetting); }

        public ColumnDef[] GetSnpReportColumns() { return GetColumns(ColumnHelper.Categoies.SnpReport); }

        public ColumnDef[] GetSnpReportSettingColumns() { return GetColumns(ColumnHelper.Categoies.SnpReportSetting); }

        public ColumnDef[] GetHRMReportColumns() { return GetColumns(ColumnHelper.Categoies.HRMReport); }

        public ColumnDef[] GetQueryColumns() { return GetColumns(ColumnHelper.Categoies.Query); }

        public ColumnDef[] GetQueryCondColumns() { return GetColumns(ColumnHelper.Categoies.QueryCond); }

        public string[] SampleColumnNames()
        {
            return GetSampleColumns().Select(x => x.Name).ToArray();
        }

        /// <summary>
        /// 报告中的列 (绝对定量与 SNP 报告).
        /// </summary>
        public string[] ReportColumnNames()
        {
            // The mask also includes HRMReport; a column with several of these bits is still
            // listed only once.
            return GetColumns(ColumnHelper.Categoies.AbsoluteReport | ColumnHelper.Categoies.SnpReport | ColumnHelper.Categoies.HRMReport).Select(x => x.Name).ToArray();
        }

        public string[] ReportSettingColumnNames()
        {
            return GetColumns(ColumnHelper.Categoies.AbsoluteReportSetting | ColumnHelper.Categoies.SnpReportSetting).Select(x => x.Name).ToArray();
        }

        /// <summary>
        /// 复制 (未冻结).
        /// </summary>
        public ColumnSetting DeepClone()
        {
            var clone = new ColumnSetting();
            // Each column is cloned, so editing the copy never changes column definitions in this
            // setting.
            foreach (ColumnDef col in columns)
                clone.columns.Add(col.DeepClone());
            return clone;
        }
    }

    /// <summary>
    /// 已知列的名称.
    /// </summary>
    public static class KnownColumns
    {
        /// <summary>
        /// Each constant's value equals its identifier, so it can be compared with ColumnDef.Name.
        /// </summary>
        public const string SampleId = "SampleId";
        public const string SampleName = "SampleName";
        public const string Name = "Name";
        public const string Sex = "Sex";
        public const string Age = "Age";
        public const string Doctor = "Doctor";
        public const string Department = "Department";
        public const string BedNo = "BedNo";
        public const string HospitalName = "HospitalName";
        public const string SamplingTime = "SamplingTime";
        public const string Color = "Color";
        public const string Well = "Well";
        public const string FileName = "FileName";
        public const string ReportName = "ReportName";
        public const string ReportDate = "ReportDate";
        public const string TestItem = "TestItem";
        public const string Assay = "Assay";
        public const string Dye = "Dye";
        public const string Fluorescence = "Fluorescence";
        public const string Genotype = "Genotype";
        public const string Ct = "Ct";
        public const string CalculatedConcentration = "CalculatedConcentration";
        public const string ReferenceConcentration = "ReferenceConcentration";
        public const string ConcentrationConclusion = "ConcentrationConclusion";
        public const string ConcentrationUnit = "ConcentrationUnit";
        public const string StandardConcentration = "StandardConcentration";
        public const string AqConclusion = "AqConclusion";
        public const string AqTestResult = "AqTestResult";
        public const string AqCtResult = "AqCtResult";
        public const string AqReferenceValue = "AqReferenceValue";
        public const string AqReferenceCtValue = "AqReferenceCtValue";
        public const string MeltResult = "MeltResult";
        public const string MeltResultTxt = "MeltResultTxt";
        public const string MeltReference = "MeltReference";
        public const string MeltReferenceTxt = "MeltReferenceTxt";
        public const string MeltConclusion = "MeltConclusion";
        public const string QualityReference = "QualityReference";
        public const string QualityReferenceTxt = "QualityReferenceTxt";
        public const string QualityResult = "QualityResult";
        public const string QualityResultTxt = "QualityResultTxt";
    }
}
