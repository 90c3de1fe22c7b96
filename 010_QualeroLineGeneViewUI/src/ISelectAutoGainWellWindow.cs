/*
 * Dialog contract built on IMyWindow: a caller assigns the experiment through Exper, shows the
 * dialog, then reads SelectedWellName.
 */
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI
{
    /// <summary>
    /// 一键自动增益参考孔选择
    /// </summary>
    public interface ISelectAutoGainWellWindow : IMyWindow
    {
        Experiment Exper
        {
            set;
            get;
        }
        /// <summary>
        /// 选择的参考孔名称
        /// </summary>
        string SelectedWellName
        {
            get;
            set;
        }
    }
}
