/*
 * Looks up the reference gain values for one template in a CSV file chosen by instrument serial
 * number. The first row is skipped as a header. The first row whose first two cells equal the
 * category and name exactly supplies the gains. Null is returned, with a debug log, when the file
 * or a matching row is missing.
 */
using System.IO;
using System.Linq;
using Qualero.LineGene.Commons;
using Qualero.LineGene.Commons.Log;
using System.Text;

namespace Qualero.LineGene.Services
{
	/// <summary>
	/// 实验模块参考增益数组助手类
	/// </summary>
    public static class TemplateReferenceGainHelper
	{
        /// <summary>
        /// 获取指定种类、名称实验模板的参考增益值数组
        /// </summary>
        /// <returns>返回指定实验模板的参考增益值数组，未找到则方法返回null</returns>
        public static byte[] GetGain(string serialNo,string category, string name)
        {
            string referenceGainFilePath = AppHelper.Config.GetTemplateReferenceGainFilePath(serialNo);
            if (!File.Exists(referenceGainFilePath))
            {
                if (AppHelper.Logger != null && AppHelper.Logger.IsDebugEnabled)
                {
                    AppHelper.Logger.Debug(string.Format("Not found template reference gain file '{0}'.", referenceGainFilePath));
                }
                return null;
            }


            // The reader's encoding comes from EncodingHelper for "GBK", with Encoding.ASCII as
            // the second argument.
            using (var reader = new StreamReader(referenceGainFilePath, EncodingHelper.GetEncoding("GBK", Encoding.ASCII)))
            {
                var csvReader = new CsvReader(reader);
                csvReader.ReadLine(); //INFO:Skip the first line
                string[] texts = csvReader.ReadLine();
                while (texts != null)
                {
                    // Rows with fewer than three cells cannot hold a gain and are skipped.
                    if (texts.Length >= 3)
                    {
                        if (category == texts[0] && name == texts[1])
                        {
                            // Every cell after the first two becomes a byte, and empty cells
                            // become 0, so "A,B,10,,20" gives {10, 0, 20}; a non-numeric cell or a
                            // value above 255 makes byte.Parse throw.
                            byte[] gains = texts.Skip(2).ToArray().Select(x => x == string.Empty ? (byte)0 : byte.Parse(x)).ToArray();
                            return gains;
                        }
                    }
                    texts = csvReader.ReadLine();
                }
            }
            if (AppHelper.Logger != null && AppHelper.Logger.IsDebugEnabled)
            {
                AppHelper.Logger.Debug(
                    string.Format("Not found template reference gain for template 'serialNo={0},category={1},name={2}'",
                                  serialNo, category, name));
            }
            return null;
        }
	}
}
