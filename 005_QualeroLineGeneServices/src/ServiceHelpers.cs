/*
 * Collects small shared helpers: the dye set in use with a built-in fallback, fixed colour tables
 * for assays, samples and genotypes, concentration formatting, upkeep of the template list file,
 * and file-name utilities. DyeHelper and ConcentrationHelper keep static state that other code
 * assigns. The template list helper rewrites its whole file on each add.
 */
namespace Qualero.LineGene.Services
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Models;

    /// <summary>
    /// 使用中的染料 (启动时从染料配置文件读入).
    /// </summary>
    public static class DyeHelper
    {
        private static DyeCollection usedDyes;

        /// <summary>
        /// 没有染料配置文件时为默认染料: 通道 1~8.
        /// </summary>
        public static DyeCollection UsedDyes
        {
            get
            {
                // The fallback set is built lazily on the first read when nothing has been
                // assigned, then frozen and cached; assigning null makes the next read build it
                // again.
                if (usedDyes == null)
                {
                    usedDyes = new DyeCollection();
                    string[] names = { "FAM", "HEX", "ROX", "CY5", "CY5.5", "TAMRA", "JOE", "QUASAR705" };
                    for (int i = 0; i < names.Length; i++)
                        usedDyes.Add(new Dye(names[i], (byte)(i + 1), true));
                    usedDyes.Freeze();
                }
                return usedDyes;
            }
            set { usedDyes = value; }
        }
    }

    /// <summary>
    /// 颜色表.
    /// </summary>
    public static class ColorTables
    {
        /// <summary>
        /// This array has twelve entries, and DetectorColors refers to the same array, so changing
        /// an element changes both.
        /// </summary>
        public static readonly Color[] AssayColors =
        {
            Color.Blue, Color.Green, Color.Orange, Color.Red, Color.Purple, Color.Brown, Color.DeepPink, Color.Teal,
            Color.Olive, Color.Navy, Color.Maroon, Color.DarkCyan,
        };

        public static readonly Color[] SampleColors =
        {
            Color.LightBlue, Color.LightGreen, Color.LightSalmon, Color.Khaki, Color.Plum, Color.LightCoral,
            Color.PaleTurquoise, Color.Wheat, Color.LightPink, Color.PaleGreen,
        };

        /// <summary>
        /// This is the same array instance as SampleColors, not a copy.
        /// </summary>
        public static readonly Color[] WellColors = SampleColors;

        public static readonly Color[] DetectorColors = AssayColors;

        /// <summary>
        /// 基因型的颜色.
        /// </summary>
        public static class Genotype
        {
            public static readonly Color Undetermined = Color.Gray;
            public static readonly Color Homozygote1 = Color.Blue;
            public static readonly Color Homozygote2 = Color.Red;
            public static readonly Color Heterozygote = Color.Green;
            public static readonly Color NTC = Color.Black;

            public static Color GetColor(SnpGenotype genotype)
            {
                // Any genotype value without a case here, including Undetermined itself, falls to
                // the grey undetermined colour.
                switch (genotype)
                {
                    case SnpGenotype.Homozygote1:
                        return Homozygote1;
                    case SnpGenotype.Homozygote2:
                        return Homozygote2;
                    case SnpGenotype.Heterozygote:
                        return Heterozygote;
                    case SnpGenotype.NTC:
                        return NTC;
                    default:
                        return Undetermined;
                }
            }
        }
    }

    /// <summary>
    /// 浓度的显示.
    /// </summary>
    public static class ConcentrationHelper
    {
        /// <summary>
        /// 新建标准品的默认浓度.
        /// </summary>
        public static double DefaultStandardConcentration { get; set; }

        public static string Format(double concentration)
        {
            return Algorithms.Helper.Format(concentration);
        }
    }

    /// <summary>
    /// 模板库列表文件 (template_list.txt): 每行 "类别,名称,相对路径,孔数".
    /// </summary>
    public static class TemplateListFileHelper
    {
        public const string ListFileName = "template_list.txt";

        /// <summary>
        /// 列表文件的各行; 没有列表文件时为空列表.
        /// </summary>
        public static System.Collections.Generic.List<string> GetFileContent(string templateDir, string listDir)
        {
            string path = Path.Combine(listDir, ListFileName);
            if (!File.Exists(path))
                return new System.Collections.Generic.List<string>();
            // Lines that are blank or whitespace-only are dropped; the other lines keep their
            // original spacing.
            return File.ReadAllLines(path).Where(x => x.Trim().Length > 0).ToList();
        }

        /// <summary>
        /// 在列表中加入 (或替换同类别同名的) 一个模板.
        /// </summary>
        public static void UpdateTemplateListFile_Add(string templateDir, string category, string name, int wellCount, string relativePath, string listDir)
        {
            // An existing line is replaced when its first two comma fields equal category and name
            // exactly, case included. The new line is then appended at the end, so an updated
            // template moves to the bottom of the list.
            var lines = GetFileContent(templateDir, listDir)
                .Where(x => { string[] parts = x.Split(','); return !(parts.Length >= 2 && parts[0] == category && parts[1] == name); })
                .ToList();
            // For example, category A, name T1, path a/t1.fqd and 96 wells produce the line
            // "A,T1,a/t1.fqd,96".
            lines.Add(string.Join(",", new[] { category, name, relativePath, wellCount.ToString() }));
            if (!Directory.Exists(listDir))
                Directory.CreateDirectory(listDir);
            File.WriteAllLines(Path.Combine(listDir, ListFileName), lines.ToArray());
        }
    }

    /// <summary>
    /// 文件工具.
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// 删除文件 (不存在时不做什么).
        /// </summary>
        public static void Delete(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// 去掉文件名中不能用的字符.
        /// </summary>
        public static string AsFileName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            // The platform's invalid characters are extended with path separators and wildcard
            // characters, so the same set is removed on every platform. The result is then
            // trimmed, so " a:b?c " becomes "abc".
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string(name.Where(c => !invalid.Contains(c)).ToArray()).Trim();
        }
    }
}
