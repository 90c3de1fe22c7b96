/*
 * Parses the custom report XML into a Custom1ReportConfig by walking nested elements. Read finds
 * the first report element. ExecuteReadSubtree walks the elements inside it and hands each one to
 * a handler that fills the object it is given. Handlers for nested sections call
 * ExecuteReadSubtree again, following the nesting report, then kits, templates and fields, then
 * kit, then detectors and results, then result. Elements with unknown names are passed to
 * LogUnkonwElement, which does nothing, or are simply not handled. A section missing from the file
 * leaves its list null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Qualero.LineGene.Services.CustomReport201604
{
    internal class Custom1ReportConfigReader
    {
        public Custom1ReportConfig Read(string xmlFilePath)
        {
            // The file reader is disposed as soon as parsing ends, so the returned config holds no
            // open handle.
            using (var reader = new XmlTextReader(xmlFilePath))
            {
                return Read(reader);
            }
        }

        public Custom1ReportConfig Read(XmlReader reader)
        {
            // Returns null when the document has no report element, so callers must check for
            // null.
            if (reader.ReadToDescendant("report"))
            {
                var result = new Custom1ReportConfig();
                ExecuteReadSubtree(reader, result, OnReadReport);
                return result;
            }
            return null;
        }

        private void OnReadReport(XmlReader reader, Custom1ReportConfig config)
        {
            // Elements with any other name are ignored here without being logged.
            if (reader.Name == "kits")
            {
                config.Kits = new List<CrKit>();
                ExecuteReadSubtree(reader, config.Kits, OnReadKits);
            }
            else if (reader.Name == "templates")
            {
                config.Templates = new List<CrTemplate>();
                ExecuteReadSubtree(reader, config.Templates, OnReadTemplates);
            }
            else if (reader.Name == "fields")
            {
                config.Fields = new List<CrField>();
                ExecuteReadSubtree(reader, config.Fields, OnReadFields);
            }
        }

        private void OnReadKits(XmlReader reader, List<CrKit> kits)
        {
            if (reader.Name == "kit")
            {
                var kit = new CrKit { Detectors = new List<CrDetector>() };
                kits.Add(kit);
                // The kit is added before its children are read so it is kept even if it has no
                // detectors or results; without a detectors section its detector list is empty.
                kit.Name = reader.GetAttribute("name");
                ExecuteReadSubtree(reader, kit, OnReadKit);
            }
            else
            {
                LogUnkonwElement(reader.Name);
            }
        }

        private void OnReadKit(XmlReader reader, CrKit kit)
        {
            if (reader.Name == "detectors")
            {
                // A second detectors element would replace the list read from the first one.
                kit.Detectors = new List<CrDetector>();
                ExecuteReadSubtree(reader, kit.Detectors, OnReadDetectors);
            }
            else if (reader.Name == "results")
            {
                kit.Results = new List<CrResult>();
                ExecuteReadSubtree(reader, kit.Results, OnReadResults);
            }
        }

        private void OnReadDetectors(XmlReader reader, List<CrDetector> detectors)
        {
            // An SNP detector always gets two dyes, in the order dye1 then dye2, and an IC
            // detector gets one. This order sets the character positions in the condition string
            // that Custom1ReportKitResultHelper builds. A missing attribute adds a null dye.
            if (reader.Name == "snpDetector")
            {
                var detector = new CrDetector(CrDetectorType.SNP){ Dyes = new List<string>()};
                detectors.Add(detector);
                detector.Name = reader.GetAttribute("name");
                detector.Dyes.Add(reader.GetAttribute("dye1"));
                detector.Dyes.Add(reader.GetAttribute("dye2"));
            }
            else if (reader.Name == "icDetector")
            {
                var detector = new CrDetector(CrDetectorType.IC) { Dyes = new List<string>() };
                detectors.Add(detector);
                detector.Name = reader.GetAttribute("name");
                detector.Dyes.Add(reader.GetAttribute("dye"));
            }
            else
            {
                LogUnkonwElement(reader.Name);
            }
        }

        private void OnReadResults(XmlReader reader, List<CrResult> results)
        {
            if (reader.Name == "result")
            {
                var result = new CrResult();
                results.Add(result);
                // The cond attribute is read while the reader is still on the result element,
                // before the subtree walk moves it on.
                result.Cond = reader.GetAttribute("cond");
                ExecuteReadSubtree(reader, result, OnReadResult);
            }
            else
            {
                LogUnkonwElement(reader.Name);
            }
        }

        private void OnReadResult(XmlReader reader, CrResult result)
        {
            if (reader.Name == "geneType")
            {
                // ReadString returns the element's text content and advances the reader past it.
                result.GeneType = reader.ReadString();
            }
            else if (reader.Name == "medication")
            {
                result.Medication = reader.ReadString();
            }
            else if (reader.Name == "metabolismVelocity")
            {
                result.MetabolismVelocity = reader.ReadString();
            }
            else
            {
                LogUnkonwElement(reader.Name);
            }
        }

        private void OnReadTemplates(XmlReader reader, List<CrTemplate> templates)
        {
            if (reader.Name == "template")
            {
                var template = new CrTemplate();
                templates.Add(template);
                template.FileName = reader.GetAttribute("fileName");
                // The kits attribute must be present, or Split fails on null. Blank entries are
                // dropped, but kept entries are not trimmed, so "A, B" gives "A" and " B".
                template.KitNames = reader.GetAttribute("kits").Split(',').Where(x=>x.Trim().Length > 0).ToList();
            }
            else
            {
                LogUnkonwElement(reader.Name);
            }
        }

        private void OnReadFields(XmlReader reader, List<CrField> fields)
        {
            if (reader.Name == "field")
            {
                var field = new CrField();
                fields.Add(field);
                field.Name = reader.GetAttribute("name");
                field.NameInReport = reader.GetAttribute("nameInReport");
            }
            else
            {
                LogUnkonwElement(reader.Name);
            }
        }

        /// <summary>
        /// Attributes must be read by the caller before this is called, because ReadSubtree moves
        /// the reader. The subtree reader starts on the element it was opened on, so the first
        /// element seen is that element itself. isFirst skips it, so the handler receives only the
        /// content inside. A nested walk advances the same underlying reader, so after it returns
        /// the outer loop continues past the nested element.
        /// </summary>
        private static void ExecuteReadSubtree<T>(XmlReader reader, T arg, Action<XmlReader, T> handler)
        {
            reader = reader.ReadSubtree();
            var isFirst = true;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (isFirst)
                    {
                        isFirst = false;
                        continue;
                    }
                    handler(reader, arg);
                }
            }
        }

        /// <summary>
        /// Null gives false; otherwise the comparison ignores case, so "TRUE" and "True" both give
        /// true.
        /// </summary>
        private static bool AsBoolean(string booleanString)
        {
            if (booleanString == null) return false;
            return "true".Equals(booleanString.ToLower());
        }

        private static void LogUnkonwElement(string elementName)
        {
        }
    }
}
