/*
 * One result row for display, followed by the view models behind it: a row holds a list of well
 * view models, and each well view model owns an ordered list of per-assay line items. Each line
 * item keeps a back-reference to its owning well view model and reads Well and Experiment through
 * it, so that reference must be set before those properties are read. DisplayedTaskType,
 * DisplayedDyes and the two display strings raise PropertyChanged. The other properties do not, so
 * a binding will not see later changes to them.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// Groups the well view models shown on one row; RowNumber is a plain value with no change
    /// notification.
    /// </summary>
    public class AnalysisResultItemModel
    {
        //一行，显示结果

        /// <summary>
        /// 孔
        /// </summary>
        public List<AnalysisWellCellDspViewModel> Wells
        {
            get { return wells; }
            set
            {
                // Replaces the whole list instead of copying into it, so the caller's list becomes
                // the row's list.
                wells = value;
            }
        }

        List<AnalysisWellCellDspViewModel> wells = new List<AnalysisWellCellDspViewModel>();


        public int RowNumber
        {
            get;
            set;
        }

    }

    /// <summary>
    /// 孔显示对象，一孔对应多个CellModel(例如：FAM, ROX ... )，一孔内按指标排序
    /// </summary>
    public class AnalysisWellCellDspViewModel : ViewModelBase
    {

        /// <summary>
        /// The well is fixed at construction, but Experiment is left null until a caller assigns
        /// it, and line items read it through their back-reference.
        /// </summary>
        public AnalysisWellCellDspViewModel(Well w)
        {
            Well = w;
        }

        /// <summary>
        /// 每行的对象
        /// </summary>
        public List<AnalysisWellCellRowDspViewModel> DisplayItems
        {
            // Read-only: the list instance never changes, so Add, Remove and Clear are the
            // intended ways to edit it.
            get { return displayItems; }
        }

        /// <summary>
        /// 什么数据， 通常是ct
        /// </summary>
        public IList<AssayTaskType> DisplayedTaskType
        {
            get
            {
                return _displayedTaskType;
            }
            set
            {
                _displayedTaskType = value;
                OnPropertyChanged("DisplayedTaskType");
            }
        }

        /// <summary>
        /// 什么数据， 通常是Ct
        /// </summary>
        IList<AssayTaskType> _displayedTaskType = new List<AssayTaskType>();

        /// <summary>
        /// 显示什么染料
        /// </summary>
        IList<string> _displayedDye = new List<string>();

        /// <summary>
        /// 显示什么染料
        /// </summary>
        public IList<string> DisplayedDyes
        {
            get
            {
                return _displayedDye;
            }
            set
            {
                _displayedDye = value;
                OnPropertyChanged("DisplayedDyes");
            }
        }

        /// <summary>
        /// Re-points the item's back-reference to this well before appending, so an item built with
        /// the parameterless constructor or for another well will read Well and Experiment from
        /// this one. A null item throws, and adding the same item twice lists it twice.
        /// </summary>
        public void Add(AnalysisWellCellRowDspViewModel crvm)
        {
            if (crvm.AnalysisWellCellDspViewModel != this)
                crvm.AnalysisWellCellDspViewModel = this;

            this.DisplayItems.Add(crvm);
        }

        /// <summary>
        /// Only removes the item from the list; its back-reference still points here.
        /// </summary>
        public void Remove(AnalysisWellCellRowDspViewModel crvm)
        {
            this.DisplayItems.Remove(crvm);
        }

        public void Clear()
        {
            this.DisplayItems.Clear();
        }

        public Well Well
        {
            get;
            set;
        }

        public Experiment Experiment
        {
            get;
            set;
        }

        /// <summary>
        /// displayitemslist
        /// </summary>
        List<AnalysisWellCellRowDspViewModel> displayItems = new List<AnalysisWellCellRowDspViewModel>();
    }

    /// <summary>
    /// One assay's result line inside a well, with its text, colours, image and ordering value.
    /// </summary>
    public class AnalysisWellCellRowDspViewModel : ViewModelBase
    {
        public AnalysisWellCellRowDspViewModel(AnalysisWellCellDspViewModel awcdvm)
        {
            AnalysisWellCellDspViewModel = awcdvm;
        }

        /// <summary>
        /// 默认构造函数
        /// </summary>
        public AnalysisWellCellRowDspViewModel()
        {
        }

        /// <summary>
        /// 有无Assay信息, 判断为空格
        /// </summary>
        public bool IsEmpty
        {
            // A line with no assay is treated as a blank cell.
            get { return this.Assay == null; }
        }

        /// <summary>
        /// 行展示对象的上级类
        /// </summary>
        public AnalysisWellCellDspViewModel AnalysisWellCellDspViewModel
        {
            get;
            set;
        }

        public Experiment Experiment
        {
            get
            {
                // Throws NullReferenceException if no owning well view model has been set, as
                // after the parameterless constructor with no later Add.
                return this.AnalysisWellCellDspViewModel.Experiment;
            }
        }

        /// <summary>
        /// 此行所对指标结果
        /// </summary>
        public CtWcResult AnalysisResult
        {
            get;
            set;
        }

        /// <summary>
        /// 熔解分析结果
        /// </summary>
        public MeltPeakInfo[] MeltPeaks
        {
            get;
            set;
        }

        /// <summary>
        /// 通用汇总结果列表
        /// </summary>
        public List<string> ResultSummrayLists
        {
            get;
            set;
        }

        /// <summary>
        /// 获取本行所属孔
        /// </summary>
        public Well Well
        {
            get
            {
                return this.AnalysisWellCellDspViewModel.Well;
            }
        }

        /// <summary>
        /// 获取本行所属指标
        /// </summary>
        public Assay Assay
        {
            get;
            set;
        }

        /// <summary>
        /// 显示顺序
        /// </summary>
        public int DisplayIndex
        {
            // Holds the ordering value only; this class does not sort DisplayItems by it.
            get;
            set;
        }

        /// <summary>
        /// UI展示图片
        /// </summary>
        public BitmapImage Image
        {
            get;
            set;
        }


        string _DisplayStringLeft;
        /// <summary>
        /// Display background text
        /// </summary>
        public string DisplayStringLeft
        {
            get { return _DisplayStringLeft; }
            set
            {
                // Raises PropertyChanged on every assignment, even when the value is the same.
                _DisplayStringLeft = value;
                OnPropertyChanged("DisplayStringLeft");
            }
        }


        string _DisplayStringRight;
        /// <summary>
        /// Display background text
        /// </summary>
        public string DisplayStringRight
        {
            get { return _DisplayStringRight; }
            set
            {
                _DisplayStringRight = value;
                OnPropertyChanged("DisplayStringRight");
            }
        }

        /// <summary>
        /// 背景色字体颜色
        /// </summary>
        public System.Windows.Media.Color TextColor
        {
            get;
            set;
        }


        /// <summary>
        /// 背景色
        /// </summary> 
        public System.Windows.Media.Color TextBackColor
        {
            get;
            set;
        }



    }
}
