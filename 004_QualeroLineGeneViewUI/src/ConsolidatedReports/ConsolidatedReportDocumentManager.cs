/*
 * Builds a paginated FixedDocument for the consolidated report from a list of item types.
 * CreateDocument gets one WPF control per type through GetControl. GetControl reuses cached
 * controls across calls and refreshes the amplification and relative-quantity graphs only when
 * their settings differ from the last accepted snapshot. AddToDoc packs controls onto 720-wide
 * ReportPageControl pages by measured height, and splits table-like IReportPagingControl items row
 * by row across pages using fresh control instances. The size-test path instead puts each control
 * on its own unbounded page. Pages are numbered after layout, and only then are the current
 * settings recorded, so the change checks inside GetControl compare against the previous document.
 */
using Qualero.LineGene.View.Models.Models;
using Qualero.LineGene.View.UI.ConsolidatedReports.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Qualero.LineGene.View.UI.ConsolidatedReports
{
    /// <summary>
    /// 综合报告单文档管理器.
    /// </summary>
    internal class ConsolidatedReportDocumentManager
    {
        /// <summary>
        /// Snapshot of the graph type used the last time a document containing the amplification
        /// curve was built; null until then, which makes IsAmpCurveSettingChanged report a change.
        /// </summary>
        private AmpCurveSettingViewModel _lastAmpCurveSetting = null;
        /// <summary>
        /// Snapshot of the relative-quantity graph and plot types from the last document that
        /// included PlotRelativeResult; null until the first such document.
        /// </summary>
        private RqCurveSettingViewModel _lastRqCurveSetting = null;

        public AmpCurveSettingViewModel AmpCurveSetting { get; set; }

        /// <summary>
        /// Only GraphType is compared, so other members of the settings object never trigger a
        /// refresh; once a snapshot exists AmpCurveSetting is read directly and must be set.
        /// </summary>
        public bool IsAmpCurveSettingChanged()
        {
            if (_lastAmpCurveSetting == null) return true;
            else if (_lastAmpCurveSetting.GraphType != AmpCurveSetting.GraphType) return true;
            else return false;
        }

        /// <summary>
        /// Copies the value into a separate snapshot object instead of keeping a reference, so
        /// later edits to AmpCurveSetting still show up as changes.
        /// </summary>
        private void AcceptAmpCurveSettingChange()
        {
            if (_lastAmpCurveSetting == null) _lastAmpCurveSetting = new AmpCurveSettingViewModel();
            _lastAmpCurveSetting.GraphType = AmpCurveSetting.GraphType;
        }

        public RqCurveSettingViewModel RqCurveSetting { get; set; }

        /// <summary>
        /// Reports a change when no snapshot exists or when either GraphType or PlotType differs
        /// from the values accepted with the last document.
        /// </summary>
        public bool IsRqCurveSettingChanged()
        {
            if (_lastRqCurveSetting == null) return true;
            else if (_lastRqCurveSetting.GraphType != RqCurveSetting.GraphType) return true;
            else if (_lastRqCurveSetting.PlotType != RqCurveSetting.PlotType) return true;
            else return false;
        }

        /// <summary>
        /// Stores copies of both compared values; CreateDocument calls this after layout, so
        /// GetControl has already compared against the previous snapshot.
        /// </summary>
        private void AcceptRqCurveSettingChange()
        {
            if (_lastRqCurveSetting == null) _lastRqCurveSetting = new RqCurveSettingViewModel();
            _lastRqCurveSetting.GraphType = RqCurveSetting.GraphType;
            _lastRqCurveSetting.PlotType = RqCurveSetting.PlotType;
        }


        /// <summary>
        /// Report body width in device-independent units, used for page controls, minimum table
        /// widths and for measuring controls whose height is not yet known.
        /// </summary>
        private const int PageWidth = 720;
        private const int CtrlTitleHeight = 20;
        private readonly ExperimentViewModel experModel;
        private readonly string experFileName;
        /// <summary>
        /// One reusable control per item type, kept across CreateDocument calls; paging controls
        /// are never stored because they are re-sliced and duplicated across pages.
        /// </summary>
        private Dictionary<ConsolidatedReportItemType, System.Windows.FrameworkElement> _ctrlCaches = new Dictionary<ConsolidatedReportItemType, System.Windows.FrameworkElement>();

        /// <summary>
        /// 初始化ConsolidatedReportDocumentManager类的新实例.
        /// </summary>
        public ConsolidatedReportDocumentManager(ExperimentViewModel experModel, string experFileName)
        {
            this.experModel = experModel;
            this.experFileName = experFileName;
        }

        /// <summary>
        /// 创建文档.
        /// </summary>
        /// <param name="itemTypes">报告单子项类型的集合.</param>
        /// <returns>文档.</returns>
        public FixedDocument CreateDocument(IEnumerable<ConsolidatedReportItemType> itemTypes, bool isSizeTest = false)
        {
            var doc = new FixedDocument();
            // Controls are fetched or created up front, in the caller's order, before any page
            // exists.
            var itemCtrls = itemTypes.Select(x => new KeyValuePair<ConsolidatedReportItemType, System.Windows.FrameworkElement>(x, GetControl(x))).ToArray();

            if (isSizeTest) AddToDocForSizeTest(doc, itemCtrls);
            else AddToDoc(doc, itemCtrls);
            // Numbering needs the final page count, so it runs after all pages exist; index is
            // 1-based, and the cast relies on CreatePageControl putting a ReportPageControl as the
            // first child of every FixedPage.
            int index = 0;
            foreach (PageContent page in doc.Pages)
            {
                var ctrl = (ReportPageControl)page.Child.Children[0];
                ctrl.SetPageInfo(doc.Pages.Count, ++index);
            }

            // Snapshots are accepted only for graphs that were part of this document and only
            // after GetControl has checked them, so a graph left out now is still refreshed the
            // next time it is included.
            if (itemTypes.Contains(ConsolidatedReportItemType.AmpCurve))
                AcceptAmpCurveSettingChange();
            if (itemTypes.Contains(ConsolidatedReportItemType.PlotRelativeResult))
                AcceptRqCurveSettingChange();

            return doc;
        }

        /// <summary>
        /// A cached control is returned as built, except that the two setting-driven graphs are
        /// re-rendered when their settings changed; new controls are cached unless they implement
        /// IReportPagingControl.
        /// </summary>
        private System.Windows.FrameworkElement GetControl(ConsolidatedReportItemType itemType)
        {
            if (_ctrlCaches.ContainsKey(itemType))
            {
                var ctrl = _ctrlCaches[itemType];
                if(itemType == ConsolidatedReportItemType.AmpCurve)
                {
                    if(IsAmpCurveSettingChanged()) ((ReportAmplificationCurveControl)ctrl).UpdateView(AmpCurveSetting);
                }
                else if(itemType == ConsolidatedReportItemType.PlotRelativeResult)
                {
                    if(IsRqCurveSettingChanged()) ((ReportRelativeControl)ctrl).UpdateView(RqCurveSetting);
                }
                return ctrl;
            }

            var result = CreateReportControl(itemType);
            if (result as IReportPagingControl == null) _ctrlCaches.Add(itemType, result);
            return result;
        }

        /// <summary>
        /// Places each control alone on its own page whose height is set to double.MaxValue, so the
        /// page height does not limit the control.
        /// </summary>
        private void AddToDocForSizeTest(FixedDocument doc, KeyValuePair<ConsolidatedReportItemType, System.Windows.FrameworkElement>[] itemCtrls)
        {
            foreach (var item in itemCtrls)
            {
                var ctrl = item.Value;
                var itemType = item.Key;
                // A WPF element can have only one parent, and a cached control may still sit on a
                // page from an earlier document.
                RemoveFromParent(ctrl);

                var ctrlTitle = GetControlTitle(itemType);
                var pageCtrl = CreatePageControl(doc);
                pageCtrl.Height = double.MaxValue;
                pageCtrl.AddChildElement(ctrl, ctrlTitle);
            }
        }

        /// <summary>
        /// Greedy packing: tracks the current page and its remaining body height, adds a control
        /// there if it fits whole, and otherwise opens a new page; paging controls are handed to
        /// AddPagingCtrlToPageCtrl with the same page state by reference.
        /// </summary>
        private void AddToDoc(FixedDocument doc, KeyValuePair<ConsolidatedReportItemType, System.Windows.FrameworkElement>[] itemCtrls)
        {
            ReportPageControl pageCtrl = null;
            double availablePageBodyHeight = 0d;
            foreach (var item in itemCtrls)
            {
                var ctrl = item.Value;
                var itemType = item.Key;
                RemoveFromParent(ctrl);

                var pagingCtrl = ctrl as IReportPagingControl;
                // All rows are shown first so the measured height covers the whole table, which
                // the average row height below is derived from.
                if (pagingCtrl != null) pagingCtrl.UpdateView(0, pagingCtrl.GetTotalCount());

                var ctrlTitle = GetControlTitle(itemType);
                double ctrlTitleHeight;
                double desiredHeight = GetControlDesiredHeight(ctrl, ctrlTitle, out ctrlTitleHeight);

                if (pagingCtrl == null)
                {
                    // A control taller than a whole page still gets a fresh page; the remaining
                    // height then goes negative, which forces the next control onto a new page.
                    if (pageCtrl != null && availablePageBodyHeight >= desiredHeight)
                    {
                        pageCtrl.AddChildElement(ctrl, ctrlTitle);
                        availablePageBodyHeight -= desiredHeight;
                    }
                    else
                    {
                        pageCtrl = CreatePageControl(doc);
                        pageCtrl.AddChildElement(ctrl, ctrlTitle);
                        availablePageBodyHeight = pageCtrl.GetPageBodyHeight() - desiredHeight;
                    }
                }
                else
                {
                    // Average row height from the full measurement, e.g. desired 535, title 35,
                    // header 30 and 20 rows give (535 - 35 - 30) / 20 = 23.5.
                    double ctrlRowHeight = (desiredHeight - ctrlTitleHeight - pagingCtrl.GetHeaderHeight()) / pagingCtrl.GetTotalCount();
                    AddPagingCtrlToPageCtrl(doc, itemType, pagingCtrl, ctrlTitle, ref pageCtrl, ref availablePageBodyHeight, ctrlRowHeight, ctrlTitleHeight, 0);
                }
            }
        }

        /// <summary>
        /// Places rows from index onward, starting a new page when fewer than three rows fit below
        /// title and header. If the rest fits, the control goes in whole; otherwise it shows as
        /// many whole rows as fit and a new instance continues on a new page by recursion. Example:
        /// 300 left, title 35, header 30, row 23.5, 20 rows: 235 holds 10 rows, so rows 0-9 go here
        /// and rows 10-19 continue.
        /// </summary>
        private void AddPagingCtrlToPageCtrl(FixedDocument doc, ConsolidatedReportItemType itemType, IReportPagingControl pagingCtrl, string ctrlTitle, ref ReportPageControl pageCtrl, ref double availablePageBodyHeight,
            double rowHeight, double ctrlTitleHeight, int index)
        {
            // Height still needed for the unplaced rows plus the table header and the title.
            double desiredHeight = pagingCtrl.GetHeaderHeight() + rowHeight * (pagingCtrl.GetTotalCount() - index) + ctrlTitleHeight;
            double ctrlAvailableHeight = availablePageBodyHeight - ctrlTitleHeight - pagingCtrl.GetHeaderHeight();
            if (pageCtrl == null || ctrlAvailableHeight < rowHeight * 3)
            {
                pageCtrl = CreatePageControl(doc);
                availablePageBodyHeight = pageCtrl.GetPageBodyHeight();
                ctrlAvailableHeight = availablePageBodyHeight - ctrlTitleHeight - pagingCtrl.GetHeaderHeight();
            }

            if (availablePageBodyHeight >= desiredHeight)
            {
                pageCtrl.AddChildElement((System.Windows.FrameworkElement)pagingCtrl, ctrlTitle);
                availablePageBodyHeight -= desiredHeight;
            }
            else
            {
                // Truncation keeps only whole rows, and the clamp stops the slice from running
                // past the last row.
                int count = (int)(ctrlAvailableHeight / rowHeight);
                if (count + index > pagingCtrl.GetTotalCount()) count = pagingCtrl.GetTotalCount() - index;
                pagingCtrl.UpdateView(index, count);
                pageCtrl.AddChildElement((System.Windows.FrameworkElement)pagingCtrl, ctrlTitle);

                index += count;
                if (index >= pagingCtrl.GetTotalCount()) return;
                // Clearing the page makes the recursive call open a new one; a new instance is
                // needed because the control just placed now belongs to this page, and the cast
                // requires CreateReportControl to return a paging control for this type.
                pageCtrl = null;
                pagingCtrl = CreateReportControl(itemType) as IReportPagingControl;
                pagingCtrl.UpdateView(index, pagingCtrl.GetTotalCount() - index);
                AddPagingCtrlToPageCtrl(doc, itemType, pagingCtrl, ctrlTitle, ref pageCtrl, ref availablePageBodyHeight,
                    rowHeight, ctrlTitleHeight, index);
            }
        }

        /// <summary>
        /// The title is the localized message keyed by the enum name; the base information block
        /// gets no title, which also gives it the smaller title allowance when measured.
        /// </summary>
        private static string GetControlTitle(ConsolidatedReportItemType itemType)
        {
            string ctrlTitle = I18nHelper.GetMessage("ConsolidatedReportItemType." + itemType.ToString());
            if (itemType == ConsolidatedReportItemType.ExperimentBaseInfo) ctrlTitle = null;
            return ctrlTitle;
        }

        /// <summary>
        /// Adds 35 for a titled control and 15 otherwise; a control that has already been laid out
        /// reports its ActualHeight, and any other is measured at page width with unlimited height.
        /// </summary>
        private static double GetControlDesiredHeight(System.Windows.FrameworkElement ctrl, string ctrlTitle, out double ctrlTitleHeight)
        {
            ctrlTitleHeight = string.IsNullOrEmpty(ctrlTitle) ? 15 : 35;
            if (ctrl.ActualHeight > 0) return ctrl.ActualHeight + ctrlTitleHeight;
            else
            {
                ctrl.Measure(new System.Windows.Size(PageWidth, double.MaxValue));
                return ctrl.DesiredSize.Height + ctrlTitleHeight;
            }
        }

        /// <summary>
        /// Each page is a PageContent holding a non-interactive FixedPage with margins and one
        /// ReportPageControl of 720 by 1000 units; the page is appended to the document before the
        /// control is returned.
        /// </summary>
        private ReportPageControl CreatePageControl(FixedDocument doc)
        {
            var page = new PageContent();
            var fixedPage = new FixedPage()
            {
                Margin = new System.Windows.Thickness(40, 35, 10, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                IsHitTestVisible = false,
            };
            var pageCtrl = new ReportPageControl(experModel)
            {
                Width = PageWidth,
                Height = 1000,
            };
            fixedPage.Children.Add(pageCtrl);
            ((System.Windows.Markup.IAddChild)page).AddChild(fixedPage);
            doc.Pages.Add(page);
            return pageCtrl;
        }

        /// <summary>
        /// Detaches the control from a Viewbox, FixedPage or Panel parent; with any other kind of
        /// parent it stays attached.
        /// </summary>
        private static void RemoveFromParent(System.Windows.FrameworkElement ctrl)
        {
            if (ctrl.Parent != null)
            {
                var viewbox = ctrl.Parent as System.Windows.Controls.Viewbox;
                if (viewbox != null)
                    viewbox.Child = null;
                else
                {
                    var fixedPage = ctrl.Parent as System.Windows.Documents.FixedPage;
                    if (fixedPage != null)
                        fixedPage.Children.Remove(ctrl);
                    else
                    {
                        var panel = ctrl.Parent as System.Windows.Controls.Panel;
                        if (panel != null) panel.Children.Remove(ctrl);
                    }
                }
            }
        }

        /// <summary>
        /// Factory for each item type: graphs get fixed heights (720, or 400 for the relative
        /// graph), tables get the page width as minimum grid width, and every control is bound to
        /// the experiment model; the two setting-driven graphs read the current settings here, and
        /// an unknown type throws NotImplementedException naming it.
        /// </summary>
        private System.Windows.FrameworkElement CreateReportControl(ConsolidatedReportItemType itemType)
        {
            if (itemType == ConsolidatedReportItemType.ExperimentBaseInfo)
            {
                var ctrl = new ReportExperimentBaseInfoControl();
                ctrl.UpdateView(experModel, experFileName);
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.Detector)
            {
                var ctrl = new ReportDetectorControl();
                ctrl.ExperimentViewModel = experModel;
                ctrl.UpdateView();
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.Sample)
            {
                var ctrl = new ReportSampleControl();
                ctrl.SetDataGridMinWidth(PageWidth);
                ctrl.ExperimentViewModel = experModel;
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.PlotPlate)
            {
                var ctrl = new ReportPlateControl();
                ctrl.ExperimentViewModel = experModel;
                ctrl.SetDataGridMinWidth(PageWidth);
                ctrl.UpdateView();
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.TablePlate)
            {
                var ctrl = new ReportWellTableControl();
                ctrl.ExperimentViewModel = experModel;
                ctrl.SetDataGridMinWidth(PageWidth);
                ctrl.WellTableKind = ReportWellTableKind.Plate;
                ctrl.Initialize();
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.TableQuanResult)
            {
                var ctrl = new ReportWellTableControl();
                ctrl.ExperimentViewModel = experModel;
                ctrl.SetDataGridMinWidth(PageWidth);
                ctrl.WellTableKind = ReportWellTableKind.CtResult;
                ctrl.Initialize();
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.MeltResult)
            {
                var ctrl = new ReportWellTableControl();
                ctrl.ExperimentViewModel = experModel;
                ctrl.SetDataGridMinWidth(PageWidth);
                ctrl.WellTableKind = ReportWellTableKind.MeltResult;
                ctrl.Initialize();
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.AmpCurve)
            {
                var ctrl = new ReportAmplificationCurveControl();
                ctrl.Height = 720;
                ctrl.ExperimentViewModel = experModel;
                try
                {
                    ctrl.UpdateView(AmpCurveSetting);
                }
                catch { }
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.RunProgram)
            {
                var ctrl = new ReportRunProgramControl();
                ctrl.UpdateView(experModel);
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.MeltingCurve)
            {
                var ctrl = new ReportMeltGraphControl();
                ctrl.Height = 720;
                ctrl.ExperimentViewModel = experModel;
                ctrl.UpdateView(true);
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.DerivativeMeltingCurve)
            {
                var ctrl = new ReportMeltGraphControl();
                ctrl.Height = 720;
                ctrl.ExperimentViewModel = experModel;
                ctrl.UpdateView(false);
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.HRMAlignedResult)
            {
                var ctrl = new ReportHRMGraphControl();
                ctrl.Height = 720;
                ctrl.ExperimentViewModel = experModel;
                ctrl.UpdateView(true);
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.HRMDifferenceResult)
            {
                var ctrl = new ReportHRMGraphControl();
                ctrl.Height = 720;
                ctrl.ExperimentViewModel = experModel;
                ctrl.UpdateView(false);
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.StandardCurve)
            {
                var ctrl = new ReportStandardControl();
                ctrl.Height = 720;
                ctrl.ExperimentViewModel = experModel;
                ctrl.UpdateView();
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.PlotSnpResult)
            {
                var ctrl = new ReportSnpGraphControl();
                ctrl.Height = 720;
                ctrl.ExperimentViewModel = experModel;
                ctrl.UpdateView();
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.PlotRelativeResult)
            {
                var ctrl = new ReportRelativeControl();
                ctrl.Height = 400;
                ctrl.ExperimentViewModel = experModel;
                ctrl.UpdateView(RqCurveSetting);
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.TableRelativeResult)
            {
                var ctrl = new ReportRqAnalysisResultTableControl();
                ctrl.ExperimentViewModel = experModel;
                ctrl.SetDataGridMinWidth(PageWidth);
                return ctrl;
            }
            else if (itemType == ConsolidatedReportItemType.TableSnpResult)
            {
                var ctrl = new ReportSnpAnalysisResultTableControl();
                ctrl.ExperimentViewModel = experModel;
                ctrl.SetDataGridMinWidth(PageWidth);
                return ctrl;
            }
            else throw new NotImplementedException(itemType.ToString());
        }

    }
}
