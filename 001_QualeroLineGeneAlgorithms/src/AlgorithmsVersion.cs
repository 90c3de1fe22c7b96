/*
 * Builds the version label "STD  V-" plus the creation date of the running assembly's file as
 * yyyyMMdd, so the label follows that file's timestamp.
 */
using System;
using System.IO;
using System.Reflection; 
 
namespace Qualero.LineGene.Algorithms
{
    public static class AlgorithmsVersion
    {
        public static string Version
        {
            get
            {
                string version = File.GetCreationTime(System.Reflection.Assembly.GetExecutingAssembly().Location).ToString("yyyyMMdd");

                return "STD  V-" + version;
            }
        }
    }
}
