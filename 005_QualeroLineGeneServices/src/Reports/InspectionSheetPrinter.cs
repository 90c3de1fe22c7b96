/*
 * Prints an experiment's inspection sheets through a WinForms PrintDocument, placing one or more
 * sheets per page from a report template. The constructor picks the print setting and value
 * provider for the report type. GetPrintDocument builds the document once, setting printer, paper
 * size, orientation and sheets per page. BeginPrint derives the page count from the provider's
 * sheet count, and each PrintPage call positions and renders that page's sheets until none remain.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;

namespace Qualero.LineGene.Services.Reports
{
  class InspectionSheetPrinter
  {
    private readonly ReportDocument Template;
    private PrintDocument _printDocument;
    private InspectionSheetRender _render;
    private IInspectionSheetValueProvider printValueProvider;
    public readonly ReportType _reportType;
     private readonly ReportPrintSetting _printSetting;
    public Experiment Exper { get; private set; }
    public IInspectionSheetValueProvider GetValueProvider()
    {
      return printValueProvider;
    }
    //初始为第一页
    private int _currentPage = 1;
    //打印未开始时总页数不确定，所以取一个大于1的初始值（这样CanPrint事件才能触发）
    private int _pageCount = 2;
    private int _reportCount = 0;
    private int _reportCountPerPage = 1;

    public InspectionSheetPrinter(Experiment exper,ReportType reportType, ReportDocument template)
    {
      Exper = exper;
      Template = template;
      _reportType = reportType;
      // Absolute and Melt share the absolute provider but read different print settings; any other
      // unlisted type is rejected.
      if (reportType == ReportType.Absolute)
      {
        _printSetting = exper.Report.Setting;
        printValueProvider = new AbsoluteInspectionSheetValueProvider(exper,reportType,_printSetting.IsPrintOneAssayPerReport);
      }
      else if (reportType == ReportType.Snp)
      {
        _printSetting = exper.Report.Setting;
        printValueProvider = new SnpInspectionSheetValueProvider(exper);
      }
      else if (reportType == ReportType.Melt)
      {
        _printSetting = exper.Report.MeltSetting;
        printValueProvider = new AbsoluteInspectionSheetValueProvider(exper,reportType,_printSetting.IsPrintOneAssayPerReport);
      }
      else if (reportType == ReportType.Custom1)
      {
        _printSetting = exper.Report.Custom1Setting;
        printValueProvider = new Custom1InspectionSheetValueProvider(exper);
      }
      else
        throw new NotImplementedException(reportType.ToString());
    }
    private PrintDocument CreatePrintDocument()
    {
       PrintDocument printDocument = new PrintDocument();
       printDocument.DefaultPageSettings.Landscape = true;
      // A named printer is applied only if it is installed; otherwise the system default stays.
      if (!_printSetting.IsDefaultPrinterUsed)
      {
        if (PrinterSettings.InstalledPrinters.OfType<string>().Any(x => x == _printSetting.PrinterName))
          printDocument.PrinterSettings.PrinterName = _printSetting.PrinterName;
      }

      PaperSize paperSize = null;
      // With A4 paper the template's paper name sets sheets per page and switches to portrait.
      // Other templates keep one sheet per landscape page. The per-page count is set here, so the
      // document must be created before printing begins.
      if (_printSetting.PaperName == "A4")
      {
        if (Template.PaperName == PaperNames.FourUp)
        {
          _reportCountPerPage = 2;
          printDocument.DefaultPageSettings.Landscape = false;
        }
        else if (Template.PaperName == PaperNames.SixUpOutOfPatient)
        {
          _reportCountPerPage = 3;
          printDocument.DefaultPageSettings.Landscape = false;
        }
        else if (Template.PaperName == PaperNames.NineUp)
        {
          _reportCountPerPage = 1;
          printDocument.DefaultPageSettings.Landscape = false;
        }
        paperSize = PaperSizeHelper.GetPaperSize("A4", printDocument);
      }
      else if (_printSetting.PaperName == "Template")
      {
        // "Template" means the template's own paper name chooses the size.
        paperSize = PaperSizeHelper.GetPaperSize(Template.PaperName.ToString(), printDocument);
      }
      else
      {
        paperSize = PaperSizeHelper.GetPaperSize(_printSetting.PaperName, printDocument);
      }
      printDocument.OriginAtMargins = false;
      printDocument.DefaultPageSettings.PaperSize = paperSize;
      printDocument.PrintPage += this.OnPrintPage;
      printDocument.BeginPrint += this.OnBeginPrint;
      return printDocument;
    }
    public PrintDocument GetPrintDocument()
    {
      if (_printDocument == null)
        _printDocument = CreatePrintDocument();
      return _printDocument;
    }
    private void OnBeginPrint(object sender, PrintEventArgs e)
    {
      _reportCount = printValueProvider.InspectionSheetCount;
      // Ceiling division: 5 sheets at 2 per page give (5 + 1) / 2 = 3 pages.
      _pageCount = (_reportCount + _reportCountPerPage - 1) / _reportCountPerPage;
      _currentPage = 1;
      _render = new InspectionSheetRender(printValueProvider);
    }

    private void OnPrintPage(object sender, PrintPageEventArgs e)
    {
      // Index of the first sheet on this page; page 3 at 2 per page starts at sheet 4.
      int _x = _reportCountPerPage * (_currentPage - 1);

      int contentHeight = _render.Context.Zoom(Template.Size.Height);

      // Mono leaves the printable area empty; the whole page is printable then.
      RectangleF printableArea = e.PageSettings.PrintableArea.IsEmpty ? e.PageBounds : e.PageSettings.PrintableArea;
      // Negative offsets shift drawing so the template origin lands at the physical page corner
      // instead of the printable area's corner.
      printValueProvider.OffsetWidth = (int)(0 - printableArea.Left);
      printValueProvider.OffsetHeight = (int)(0 - printableArea.Top);
      if (_reportCountPerPage > 1)
      {
        // Spreads leftover height evenly between sheets. With a printable height of 1100, content
        // 500 and 2 per page, the gap is (1100 - 1000) / 1 = 100, so each later sheet moves down
        // 600.
        contentHeight += (int)(printableArea.Height - contentHeight * _reportCountPerPage) / (_reportCountPerPage - 1);
      }
      // On the last page, stops early when fewer sheets remain than fit on the page.
      for (int j = 0; j < _reportCountPerPage && _x + j < _reportCount; j++)
      {
        if (j != 0) 
          printValueProvider.OffsetHeight += contentHeight;
        printValueProvider.SetCurrentInspectionSheet(_x + j);
        _render.Render(e.Graphics, Template);
      }
      // Pre-increment: after the last page, _currentPage exceeds _pageCount and printing ends.
      e.HasMorePages = ++_currentPage <= _pageCount;
    }

  }
}
