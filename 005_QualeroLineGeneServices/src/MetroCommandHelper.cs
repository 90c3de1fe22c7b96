/*
 * Reads a command file written by the Metro UI and turns its first line into a MetroCommand.
 */
using System;
using System.IO;
using Qualero.LineGene.Commons.Log;
using System.Text;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    public class MetroCommandHelper
    {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 解析MetroCommand命令
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static MetroCommand ParseMetroCommand(string filePath)
        {
            // A missing file, an empty first line, too few fields or an IOException each return
            // null; other exceptions reach the caller.
            if (!File.Exists(filePath))
            {
                return null;
            }
            try
            {
                // FileShare.Read lets other readers keep the file open at the same time, and
                // disposing the StreamReader also closes this stream.
                FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                string fileContent = string.Empty;
                using (StreamReader reader = new StreamReader(fs, Encoding.UTF8))
                {
                    fileContent = reader.ReadLine();
                    
                }
                if (string.IsNullOrEmpty(fileContent))
                {
                    return null;
                }
                MetroCommand m = GetMetroCommandByString(fileContent);
                return m;
            }
            catch (IOException e)
            {
                logger.Error(e);
                return null;
            }
        }

        private static MetroCommand GetMetroCommandByString(string fileContent)
        {
            // Fields are comma-separated and trimmed. OPEN, a.exp, 9600 gives Command OPEN,
            // Parameter a.exp and PlateType 9600. With only two fields PlateType stays null, and
            // any fields after the third are ignored.
            string[] contents = fileContent.Split(',');
            if (contents.Length < 2)
            {
                return null;
            }
            MetroCommand m = new MetroCommand();
            m.Command = contents[0].Trim();
            m.Parameter = contents[1].Trim();
            if (contents.Length > 2)
            {
                m.PlateType = contents[2].Trim();
            }
            return m;
        }
    }
}
