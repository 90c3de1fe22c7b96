using Qualero.LineGene.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 扫描方式工具类
    /// </summary>
    public static class ScanMethodHelper
    {
        /// <summary>
        /// 解析扫描方式
        /// </summary>
        /// <param name="scanMethod">扫描方式字符串</param>
        /// <returns>扫描方式</returns>
        public static ScanMethod Parse(string scanMethod)
        {
            var result = new ScanMethod();
            result.IsScanAll = true;

            if (scanMethod == null) return result;

            string[] parts = scanMethod.Split(',');
            if (parts[0].ToLower() == "scanrow")
            {
                result.IsScanAll = false;
                // At most 16 flags are read and extra ones are ignored; any value other than
                // exactly "1" leaves that line unset.
                for (int i = 0; i < Math.Min(parts.Length - 1, 16); i++)
                {
                    if (parts[i + 1] == "1")
                        result.SetScanLine(i, true);
                }
            }

            return result;
        }

        /// <summary>
        /// 扫描方式转字符串
        /// </summary>
        /// <param name="scanMethod">扫描方式</param>
        /// <returns>扫描方式字符串</returns>
        public static string AsString(ScanMethod scanMethod)
        {
            var buf = new StringBuilder();
            buf.Append(scanMethod.IsScanAll ? "ScanAll" : "ScanRow");
            var lines = new List<string>();
            if (!scanMethod.IsScanAll)
            {
                for (int i = 0; i < 16; i++) 
                    lines.Add(scanMethod.IsScanLine(i) ? "1" : "0");

                // Trailing zeros are trimmed, so a ScanRow with no lines selected becomes plain
                // "ScanRow", which Parse reads back as a row scan with nothing set.
                while (lines.Count > 0 && lines[lines.Count - 1] == "0")
                    lines.RemoveAt(lines.Count - 1);
            }
            foreach (string line in lines) buf.Append(",").Append(line);
            return buf.ToString();
        }
    }
}
