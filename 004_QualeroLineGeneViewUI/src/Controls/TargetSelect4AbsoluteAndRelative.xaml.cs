using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The targets (one line per assay) of an absolute or relative quantification experiment: check,
    /// task type and standard quantity. A change by the user raises an event; the set methods show a
    /// state without raising one.
    /// </summary>
    public partial class TargetSelect4AbsoluteAndRelative : UserControl
    {
        private readonly TargetListBinding binding;

        public TargetSelect4AbsoluteAndRelative()
        {
            InitializeComponent();
            binding = new TargetListBinding(reload);
            DetectorList = new ObservableCollection<TargetSelectViewModel>();
            TaskTypes = new List<KeyValuePair<AssayTaskType, string>>();
            dgTargets.ItemsSource = DetectorList;
        }

        public event Action<TargetSelectViewModel> OnTargetCheckChanged;

        public event Action<TargetSelectViewModel> OnTargetTaskChanged;

        public event Action<TargetSelectViewModel> OnTargetQuantityChanged;

        public ObservableCollection<TargetSelectViewModel> DetectorList { get; private set; }

        /// <summary>
        /// The task types offered, with their texts.
        /// </summary>
        public List<KeyValuePair<AssayTaskType, string>> TaskTypes { get; private set; }

        /// <summary>
        /// One line per assay of the experiment's detectors; follows the detector list.
        /// </summary>
        public void InitDataBind(DetectorViewModels detectors)
        {
            TaskTypes = TargetSelectControl.CreateTaskTypes(detectors.Experiment);
            binding.Bind(detectors);
        }

        /// <summary>
        /// Writes the value that is being typed into its target.
        /// </summary>
        public void CommitEdit()
        {
            TargetSelectControl.CommitFocusedText(this);
            dgTargets.CommitEdit();
        }

        public void setItemCheckStatus(TargetSelectViewModel target, bool isChecked)
        {
            binding.Silently(() => target.IsChecked = isChecked);
        }

        public void setItemTaskType(TargetSelectViewModel target, AssayTaskType taskType)
        {
            binding.Silently(() => target.TaskType = taskType);
        }

        public void setItemQuantity(TargetSelectViewModel target, double quantity)
        {
            binding.Silently(() => target.Quantity = quantity);
        }

        private void reload(DetectorViewModels detectors)
        {
            foreach (TargetSelectViewModel item in DetectorList)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }
            DetectorList.Clear();
            foreach (DetectorDisplayViewModels detector in detectors)
            {
                TargetSelectViewModel item = new TargetSelectViewModel(detector);
                item.PropertyChanged += Item_PropertyChanged;
                DetectorList.Add(item);
            }
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes made by the set methods, or by a handler while an event is being raised,
            // raise nothing.
            if (binding.IsSilent)
                return;
            TargetSelectViewModel target = (TargetSelectViewModel)sender;
            Action<TargetSelectViewModel> handler = null;
            if (e.PropertyName == "IsChecked")
                handler = OnTargetCheckChanged;
            else if (e.PropertyName == "TaskType")
                handler = OnTargetTaskChanged;
            else if (e.PropertyName == "Quantity")
                handler = OnTargetQuantityChanged;
            binding.Raise(handler, target);
        }
    }
}
