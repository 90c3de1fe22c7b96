/*
 * Checks that starting the report designer writes the known-controls file and launches
 * ReportDesigner.exe with the expected switches. Two executables are compiled at run time into a
 * temporary program folder: a launcher that sets up the config and a column setting and then calls
 * StartDesigner, and a fake designer that records its arguments. The launcher runs inside its own
 * application domain so that it is the entry assembly. The test then polls for the fake designer's
 * output and compares it, and the known-controls file, line by line. The temporary folder is
 * deleted at the end whether the test passes or fails.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.CodeDom.Compiler;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Microsoft.CSharp;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Reports;
    using Qualero.LineGene.Services;
    using Xunit;

    /// <summary>
    /// 从程序启动报告设计器 (InspectionSheetHelper.StartDesigner): 写出已知控件文件, 带开关启动程序目录下的
    /// ReportDesigner.exe. 程序目录取自入口程序集, 所以由一个临时编译的启动程序在单独的应用程序域里调用,
    /// 它旁边的 ReportDesigner.exe 是个只把收到的参数写进文件的替身.
    /// </summary>
    [Collection(ReportCollection.Name)]
    public class DesignerStartTests
    {
        /// <summary>
        /// Compiled into Launcher.exe; args[0] is the work root given to GenericAppConfig and
        /// args[1] is the ReportType as an integer. The expected "/Lang:en" switch is checked
        /// against the en-US UI culture set here. The seven columns mix categories so the
        /// known-controls file shows which are kept: Colour and Assay are not, while Dye, which has
        /// no category at all, is.
        /// </summary>
        private const string LauncherSource = @"
using System.Globalization;
using System.Threading;
using Qualero.LineGene;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.Services.Configs;

public static class Launcher
{
    public static void Main(string[] args)
    {
        Thread.CurrentThread.CurrentUICulture = new CultureInfo(""en-US"");
        AppHelper.Config = new GenericAppConfig(args[0]) { Setting = new SystemSetting() };
        ColumnSetting columns = new ColumnSetting();
        columns.Columns.Add(new ColumnDef { Name = KnownColumns.SampleId, DisplayName = ""Sample ID"", Categories = ColumnHelper.Categoies.Sample });
        columns.Columns.Add(new ColumnDef { Name = KnownColumns.Color, DisplayName = ""Colour"", Categories = ColumnHelper.Categoies.Sample });
        columns.Columns.Add(new ColumnDef { Name = KnownColumns.Assay, DisplayName = ""Assay"", Categories = ColumnHelper.Categoies.AbsoluteReport });
        columns.Columns.Add(new ColumnDef { Name = KnownColumns.CalculatedConcentration, DisplayName = ""Concentration"", Categories = ColumnHelper.Categoies.AbsoluteReport });
        columns.Columns.Add(new ColumnDef { Name = KnownColumns.HospitalName, DisplayName = ""Hospital"", Categories = ColumnHelper.Categoies.AbsoluteReportSetting });
        columns.Columns.Add(new ColumnDef { Name = KnownColumns.Dye, DisplayName = ""Dye"" });
        columns.Columns.Add(new ColumnDef { Name = KnownColumns.Genotype, DisplayName = ""Genotype"", Categories = ColumnHelper.Categoies.SnpReport });
        ColumnHelper.ColumnSetting = columns;
        InspectionSheetHelper.StartDesigner((ReportType)int.Parse(args[1]));
    }
}";

        /// <summary>
        /// Compiled as ReportDesigner.exe next to the launcher. It writes each argument on its own
        /// line to args.tmp and only then renames the file to designer_args.txt, so the polling
        /// test never reads a half-written file.
        /// </summary>
        private const string FakeDesignerSource = @"
public static class FakeDesigner
{
    public static void Main(string[] args)
    {
        string dir = System.AppDomain.CurrentDomain.BaseDirectory;
        System.IO.File.WriteAllLines(System.IO.Path.Combine(dir, ""args.tmp""), args);
        System.IO.File.Move(System.IO.Path.Combine(dir, ""args.tmp""), System.IO.Path.Combine(dir, ""designer_args.txt""));
    }
}";

        /// <summary>
        /// Builds an executable from source that references System.dll and the assembly file of
        /// each given type. If compilation fails, the test fails with every compiler error message
        /// joined by newlines.
        /// </summary>
        private static void Compile(string source, string output, params Type[] references)
        {
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerParameters parameters = new CompilerParameters();
                // Both programs need a Main entry point: the launcher is run with ExecuteAssembly
                // and the designer is started as a program.
                parameters.GenerateExecutable = true;
                parameters.OutputAssembly = output;
                parameters.ReferencedAssemblies.Add("System.dll");
                foreach (Type type in references)
                {
                    // Location is the assembly's file path on disk, so the generated code binds to
                    // the same LineGene assemblies the test itself loaded.
                    parameters.ReferencedAssemblies.Add(type.Assembly.Location);
                }
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, source);
                Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>().Select(x => x.ToString())));
            }
        }

        [Fact]
        public void StartDesignerWritesTheKnownControlsAndStartsTheDesignerWithItsSwitches()
        {
            ReportTestEnvironment.Init();
            // A fresh GUID in format "N" (32 hex digits) gives every run its own folder, so
            // leftovers from other runs cannot collide with it.
            string dir = Path.Combine(Path.GetTempPath(), "linegene-designer-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The program folder holds only the two compiled executables. The work root is
                // separate, so the expected switches can tell the designer's folder apart from the
                // template folder.
                string programDir = Path.Combine(dir, "program");
                string root = Path.Combine(dir, "work");
                Directory.CreateDirectory(programDir);
                string launcher = Path.Combine(programDir, "Launcher.exe");
                Compile(LauncherSource, launcher, typeof(AppHelper), typeof(Experiment), typeof(ReportType), typeof(I18nHelper));
                Compile(FakeDesignerSource, Path.Combine(programDir, "ReportDesigner.exe"));
                // The template folder is under the work root. The empty "default a4.rpt" is the
                // file expected as the designer's last argument.
                string templateDir = Path.Combine(root, "config", "report", "Absolute");
                Directory.CreateDirectory(templateDir);
                File.WriteAllText(Path.Combine(templateDir, "default a4.rpt"), string.Empty);

                // As the main window does for the absolute report: ReportType.User.
                AppDomain domain = AppDomain.CreateDomain("designer-start", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
                try
                {
                    // Running the launcher this way makes it the domain's entry assembly. The
                    // domain's ApplicationBase is the test's own folder, so the launcher's
                    // LineGene references resolve from there and not from the program folder.
                    domain.ExecuteAssembly(launcher, new[] { root, ((int)ReportType.User).ToString() });
                }
                finally
                {
                    // Unloading in finally releases the launcher's domain even when StartDesigner
                    // throws.
                    AppDomain.Unload(domain);
                }

                string argsFile = Path.Combine(programDir, "designer_args.txt");
                // The designer runs on its own, so the test waits up to 600 × 100 ms = 60 seconds
                // for its output file before asserting.
                for (int i = 0; i < 600 && !File.Exists(argsFile); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.True(File.Exists(argsFile), "The designer was not started.");
                string knownControls = Path.Combine(templateDir, "report_known_controls.txt");
                // The switches must arrive in exactly this order, one argument each, with the
                // template path last. A path with a space, such as "default a4.rpt", has to come
                // through as a single argument, or the fake designer would write it on two lines.
                Assert.Equal(new[]
                {
                    "/Lang:en",
                    "/ReportType:0",
                    "/TemplateDir:" + templateDir,
                    "/SettingFile:" + Path.Combine(templateDir, "design_setting.cfg"),
                    "/KnownControlFile:" + knownControls,
                    Path.Combine(templateDir, "default a4.rpt"),
                }, File.ReadAllLines(argsFile));
                // A caption and a field per column, by localized name; no colour, no assay (absolute
                // report), the dye taken from the column setting.
                Assert.Equal(new[]
                {
                    "Label,Concentration", "DataField,Concentration",
                    "Label,Dye", "DataField,Dye",
                    "Label,Hospital", "DataField,Hospital",
                    "Label,Sample ID", "DataField,Sample ID",
                }, File.ReadAllLines(knownControls));
            }
            finally
            {
                // The recursive delete removes the compiled executables and the whole work tree,
                // including the known-controls file written by the code under test.
                Directory.Delete(dir, true);
            }
        }
    }
}
