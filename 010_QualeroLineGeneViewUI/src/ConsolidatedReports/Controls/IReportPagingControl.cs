/*
 * Contract for a report control that shows count items starting at index, reports its total item
 * count, and gives its header height.
 */
using System.Windows;
using System.Windows.Controls;

namespace Qualero.LineGene.View.UI.ConsolidatedReports.Controls
{
    public interface IReportPagingControl
    {
        void UpdateView(int index, int count);
        int GetTotalCount();
        double GetHeaderHeight();
    }
}
