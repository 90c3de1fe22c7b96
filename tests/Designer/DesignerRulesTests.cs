/*
 * Checks the report designer's command-line switches, the factory that makes a control and its
 * element from a common control name, and that the English resource assembly covers every message
 * key the designer uses. The tests share the Designer collection, so xUnit runs them one at a
 * time; this matters because ApplyArguments writes static settings in ReportSettingHelper.
 */
namespace Qualero.LineGene.Tests.Designer
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Qualero.LineGene.Reports;
    using Qualero.LineGene.Reports.Designer;
    using Xunit;

    /// <summary>
    /// 设计器的规则: 命令行开关, 逻辑控件与元素, 消息.
    /// </summary>
    [Collection("Designer")]
    public class DesignerRulesTests
    {
        [Fact]
        public void ApplyArguments_TakesTheSwitchesThatStartDesignerPasses()
        {
            // Switches take the form /Name:value and match regardless of case, as
            // /knowncontrolfile shows; ReportType 1 maps to Snp.
            Program.ApplyArguments(new[]
            {
                "/Lang:en", "/ReportType:1", "/TemplateDir:/cfg/report/Snp", "/SettingFile:/cfg/report/Snp/design_setting.cfg",
                "/knowncontrolfile:/cfg/report/Snp/report_known_controls.txt", "/cfg/report/Snp/default.rpt",
            });
            Assert.Equal(ReportType.Snp, ReportSettingHelper.ReportType);
            Assert.Equal("/cfg/report/Snp", ReportSettingHelper.ReportTemplateDir);
            Assert.Equal("/cfg/report/Snp/design_setting.cfg", ReportSettingHelper.SettingFilePath);
            Assert.Equal("/cfg/report/Snp/report_known_controls.txt", ReportSettingHelper.KnownControlFilePath);

            // A ReportType that is out of range or not a number is ignored, leaving the Snp set
            // before.
            Program.ApplyArguments(new[] { "/ReportType:9", "/ReportType:x" });
            Assert.Equal(ReportType.Snp, ReportSettingHelper.ReportType);
        }

        [Fact]
        public void CreateCtrl_MakesTheElementOfEachCommonControlAtTheDropPoint()
        {
            Dictionary<string, Type> elementTypes = new Dictionary<string, Type>
            {
                { ReportCtrlHelper.StaticText, typeof(ReportLabelElement) },
                { ReportCtrlHelper.DynamicText, typeof(ReportDataFieldElement) },
                { ReportCtrlHelper.Line, typeof(ReportLineElement) },
                { ReportCtrlHelper.AbsoluteResult, typeof(ReportTableElement) },
                { ReportCtrlHelper.AmplificationCurve, typeof(ReportCurveElement) },
                { ReportCtrlHelper.SnpCurve, typeof(ReportCurveElement) },
            };
            // The names are compared as sequences, so they must match the six keys in the same
            // order.
            Assert.Equal(elementTypes.Keys, ReportCtrlHelper.GetAllCommonCtrlNames());
            foreach (string name in ReportCtrlHelper.GetAllCommonCtrlNames())
            {
                // Each control is disposed after its element is checked for the name and the drop
                // point.
                using (ReportCtrl ctrl = ReportCtrlHelper.CreateCtrl(name, new Point(30, 40)))
                {
                    Assert.IsType(elementTypes[name], ctrl.GetElement());
                    Assert.Equal(name, ctrl.GetElement().CtrlName);
                    Assert.Equal(new Point(30, 40), ctrl.GetElement().Location);
                }
            }
            Assert.Throws<ArgumentException>(() => ReportCtrlHelper.CreateCtrl("Nothing", Point.Empty));
        }

        /// <summary>
        /// 设计器用到的每个消息键在 en\Resources.dll 里都有英文.
        /// </summary>
        [Fact]
        public void Messages_HaveAnEnglishTextForEveryDesignerKey()
        {
            // The en satellite assembly is looked up beside the designer's CodeBase path.
            string path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Program).Assembly.CodeBase).LocalPath), "en", "Resources.dll");
            LocalizedMessageProvider messages = new LocalizedMessageProvider();
            messages.Registry(Assembly.LoadFrom(path), null);

            // The keys are fixed ones plus Control., ReportDesigner.Paper. and
            // ReportDesigner.Property. entries. These are built from the common controls, every
            // PaperNames member, and every property that itself declares
            // LocalizedDisplayNameAttribute in the element assembly.
            List<string> keys = new List<string> { "AppTitle", "ReportFileFilter", "ConfirmDeleteSelectedControls", "ConfirmDiscardSaveTemplate",
                "KnownControl." + ReportCtrlHelper.StaticText, "KnownControl." + ReportCtrlHelper.DynamicText };
            keys.AddRange(ReportCtrlHelper.GetAllCommonCtrlNames().Select(x => "Control." + x));
            keys.AddRange(Enum.GetNames(typeof(PaperNames)).Select(x => "ReportDesigner.Paper." + x));
            keys.AddRange(typeof(LocalizedReportElement).Assembly.GetTypes()
                .SelectMany(x => x.GetProperties())
                .Where(x => x.IsDefined(typeof(LocalizedDisplayNameAttribute), false))
                .Select(x => "ReportDesigner.Property." + x.Name));

            // Null and empty texts both count as missing, and listing them makes a failure name
            // the keys.
            List<string> missing = keys.Where(x => string.IsNullOrEmpty(messages.GetMessage(x))).ToList();
            Assert.Empty(missing);
        }
    }
}
