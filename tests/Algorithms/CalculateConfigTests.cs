/*
 * Tests CalculateConfig, which loads analysis thresholds from an XML file of add elements with key
 * and value attributes into static properties, and writes them back. Each test works on a
 * calculate.cfg in a fresh temp folder. The tests check the file directly with LINQ to XML rather
 * than only through CalculateConfig. The last helper test drives XMLConfigHelper's read, get, set,
 * remove and save calls on a hand-written file.
 */
namespace Qualero.LineGene.Tests.Algorithms
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using Qualero.LineGene.Algorithms;
    using Xunit;

    /// <summary>
    /// xUnit never runs classes of one collection in parallel. These tests share CalculateConfig's
    /// static values, so they must not overlap.
    /// </summary>
    [Collection("CalculateConfig")]
    public class CalculateConfigTests
    {
        /// <summary>
        /// A new GUID folder means the file never exists yet, so the first SetThreshold always
        /// takes its defaults path.
        /// </summary>
        private static string NewConfigPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), "linegene-cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "calculate.cfg");
        }

        /// <summary>
        /// Single throws if the key is missing or appears twice, so each lookup also checks that
        /// the key occurs exactly once.
        /// </summary>
        private static string ValueOf(string path, string key)
        {
            return XDocument.Load(path).Descendants("add").Single(x => (string)x.Attribute("key") == key).Attribute("value").Value;
        }

        /// <summary>
        /// Edits the file behind CalculateConfig's back, the way a hand edit would.
        /// </summary>
        private static void SetValue(string path, string key, string value)
        {
            var doc = XDocument.Load(path);
            doc.Descendants("add").Single(x => (string)x.Attribute("key") == key).SetAttributeValue("value", value);
            doc.Save(path);
        }

        [Fact]
        public void SetThreshold_WritesDefaultsThenReadsChangedValuesAndWriteThresholdSaves()
        {
            string path = NewConfigPath();
            // The path has no file yet, so this call writes the defaults and loads them.
            CalculateConfig.SetThreshold(path);

            Assert.True(File.Exists(path));
            Assert.Equal(10, CalculateConfig.SDTimes);
            Assert.Equal("300", ValueOf(path, "FlrStartEndDiff"));
            Assert.Equal("0.55", ValueOf(path, "HighConDeltaQProb"));

            // The second SetThreshold must keep these edits rather than reset them to defaults:
            // 250.5 and False are read back.
            SetValue(path, "FlrStartEndDiff", "250.5");
            SetValue(path, "IsSD10", "False");
            CalculateConfig.SetThreshold(path);
            Assert.Equal(250.5, CalculateConfig.FlrStartEndDiff);
            Assert.False(CalculateConfig.IsSD10);

            // WriteThreshold saves the current static value, and reloading proves the round trip.
            CalculateConfig.MaxTmCount = 4;
            CalculateConfig.WriteThreshold(path);
            Assert.Equal("4", ValueOf(path, "MaxTmCount"));
            CalculateConfig.SetThreshold(path);
            Assert.Equal(4, CalculateConfig.MaxTmCount);
        }

        [Fact]
        public void SetThreshold_UnderACommaCultureWritesPoints_WriteThresholdAddsAKeyMissingFromTheFile()
        {
            string path = NewConfigPath();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as its decimal separator. The file must still hold "0.55", and
            // that text must read back as 0.55.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                CalculateConfig.SetThreshold(path);
                Assert.Equal("0.55", ValueOf(path, "HighConDeltaQProb"));
                CalculateConfig.SetThreshold(path);
                Assert.Equal(0.55, CalculateConfig.HighConDeltaQProb);
            }
            finally
            {
                // The culture is restored even on failure, so later tests on this thread parse
                // numbers as before.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            var doc = XDocument.Load(path);
            // The key is dropped from the file, so WriteThreshold has to add it rather than only
            // update it.
            doc.Descendants("add").Single(x => (string)x.Attribute("key") == "MaxTmCount").Remove();
            doc.Save(path);
            CalculateConfig.SetThreshold(path);
            CalculateConfig.MaxTmCount = 5;
            CalculateConfig.WriteThreshold(path);
            Assert.Equal("5", ValueOf(path, "MaxTmCount"));
        }

        [Fact]
        public void ConfigHelper_ReadsChangesAndRemovesKeysInAFileWithAComment()
        {
            string path = NewConfigPath();
            // The comment node sits among the add elements, so the helper must skip non-element
            // nodes.
            File.WriteAllText(path, "<?xml version=\"1.0\"?>\n<calculate>\n  <!-- thresholds -->\n  <add key=\"a\" value=\"1\" />\n  <add key=\"b\" value=\"2\" />\n</calculate>\n");
            var xml = XMLConfigHelper.readXml(path);

            Assert.Equal("2", XMLConfigHelper.getNode(xml, "b"));
            XMLConfigHelper.setNode(xml, "b", "3");
            XMLConfigHelper.removeNode(xml, "a");
            Assert.True(XMLConfigHelper.SaveXml(xml, path));
            Assert.Equal("3", ValueOf(path, "b"));
            Assert.DoesNotContain(XDocument.Load(path).Descendants("add"), x => (string)x.Attribute("key") == "a");
        }

        [Fact]
        public void SetThreshold_ReplacesAnUnreadableFileWithDefaults()
        {
            string path = NewConfigPath();
            // The content cannot be parsed as XML, so SetThreshold rewrites the file with
            // defaults, and MinThreshold comes back as 100 on disk and in memory.
            File.WriteAllText(path, "not xml");
            CalculateConfig.SetThreshold(path);

            Assert.Equal(100, CalculateConfig.MinThreshold);
            Assert.Equal("100", ValueOf(path, "MinThreshold"));
        }
    }
}
