/*
 * Reads and writes the selectable-column definitions file. Each line holds a column name, a
 * localized name and any number of selectable items, separated by tabs. Load keeps only the
 * entries that name a string-typed column in ColumnHelper.ColumnSetting, and it replaces the
 * stored localized name with the system's. Save writes the same tab layout back. GetAddableColumns
 * offers the string columns from the sample, report and report-setting lists that are not yet
 * selected and are not in a fixed set of known columns.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 可选列定义文件助手类
    /// </summary>
    public static class SelectableColumnHelper
    {
        public static string GetSaveFilePath()
        {
            return Path.Combine(AppHelper.Config.GetConfigDir(), "selectable_columns.txt");
        }

        private static IList<SelectableColumn> _Load()
        {
            var columns = new List<SelectableColumn>();

            string dataFile = GetSaveFilePath();

            if (!File.Exists(dataFile)) return columns;

            string[] lines = File.ReadAllLines(dataFile);
            foreach (string line in lines)
            {
                // Four spaces count as a tab, so a line written as "Name    Local\tA" splits into
                // Name, Local and A; empty and whitespace-only fields are dropped.
                string aLine = line.Replace("    ", "\t");
                string[] texts = aLine.Split(new[] { '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                texts = texts.Select(s => s.Trim()).Where(s => s != string.Empty).ToArray();
                // A line needs at least a column name and a localized name; every further field
                // becomes a selectable item.
                if (texts.Length < 2) continue;

                var selectableColumn = new SelectableColumn(texts[0], texts[1]);
                for (int i = 0; i < texts.Length - 2; i++) selectableColumn.AddSelectItem(texts[i + 2]);
                columns.Add(selectableColumn);
            }
            return columns;
        }

        /// <summary>
        /// 加载可选列
        /// </summary>
        public static IList<SelectableColumn> Load()
        {
            var columnsInSystem = ColumnHelper.ColumnSetting.Columns;
            IList<SelectableColumn> columns = _Load();
            var removeList = new List<SelectableColumn>();
            foreach (SelectableColumn column in columns)
            {
                var found = columnsInSystem.FirstOrDefault(x => x.Name == column.ColumnName);
                // Entries naming a missing or non-string column are dropped, and the localized
                // name always comes from the system definition rather than the file.
                if (found == null || found.DataType != ColumnDataType.String)
                {
                    removeList.Add(column);
                }
                else
                {
                    column.LocalizedName = found.GetLocalizedName();
                }
            }
            // Removal waits until after the loop, since changing a List during its own foreach
            // throws.
            foreach (SelectableColumn column in removeList) columns.Remove(column);
            return columns;
        }

        /// <summary>
        /// 保存可选列
        /// </summary>
        public static void Save(IEnumerable<SelectableColumn> columns)
        {
            string dataFile = GetSaveFilePath();

            var buf = new StringBuilder();
            foreach (SelectableColumn column in columns)
                buf.AppendFormat("{0}\t{1}\t{2}", column.ColumnName, column.LocalizedName, string.Join("\t", column.SelectItems)).AppendLine();
            File.WriteAllText(dataFile, buf.ToString());
        }

        /// <summary>
        /// 获取可添加列集合
        /// </summary>
        public static IEnumerable<ColumnDef> GetAddableColumns(IEnumerable<SelectableColumn> selectedColumns)
        {
            var columnSetting = ColumnHelper.ColumnSetting;
            string[] sampleColumns = columnSetting.SampleColumnNames();
            string[] reportColumns = columnSetting.ReportColumnNames();
            string[] reportSettingColumns = columnSetting.ReportSettingColumnNames();

            // Candidates are string columns that appear in at least one of the three name lists
            // and are not already among the selected columns.
            var avaliableColumns = columnSetting.Columns
                .Where(x => x.DataType == ColumnDataType.String)
                .Where(x => sampleColumns.Contains(x.Name) || reportColumns.Contains(x.Name) || reportSettingColumns.Contains(x.Name))
                .Where(x => !selectedColumns.Any(y => y.ColumnName == x.Name))
                .ToArray();
          
            // These known columns are never offered, even when they pass the filters above.
            return avaliableColumns.Where(x =>
                x.Name != KnownColumns.SampleId &&
                x.Name != KnownColumns.Sex &&
                x.Name != KnownColumns.HospitalName &&
                x.Name != KnownColumns.ReportName &&
                x.Name != KnownColumns.SampleName &&
                x.Name != KnownColumns.TestItem &&
                x.Name != KnownColumns.Assay &&
                x.Name != KnownColumns.ConcentrationUnit &&
                x.Name != KnownColumns.ConcentrationConclusion
                ).ToArray();
        }
    }
}
