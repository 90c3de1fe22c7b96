using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services.ExperimentEditHelpers;
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// The targets of an experiment, one line per detector with a check for each of its assays, the
    /// task type and the standard quantity. A change by the user raises an event; the set methods
    /// show a state without raising one.
    /// </summary>
    public partial class TargetSelectControl : UserControl
    {
        private readonly TargetListBinding binding;

        public TargetSelectControl()
        {
            InitializeComponent();
            binding = new TargetListBinding(reload);
            DetectorList = new ObservableCollection<DetectorSelectViewModel>();
            TaskTypes = new List<KeyValuePair<AssayTaskType, string>>();
            dgTargets.ItemsSource = DetectorList;
        }

        public event Action<DetectorSelectViewModel> OnTargetCheckChanged;

        public event Action<DetectorSelectViewModel> OnTargetTaskChanged;

        public event Action<DetectorSelectViewModel> OnTargetQuantityChanged;

        public ObservableCollection<DetectorSelectViewModel> DetectorList { get; private set; }

        /// <summary>
        /// The task types offered, with their texts.
        /// </summary>
        public List<KeyValuePair<AssayTaskType, string>> TaskTypes { get; private set; }

        /// <summary>
        /// One line per detector of the experiment; follows the detector list.
        /// </summary>
        public void InitDataBind(DetectorViewModels detectors)
        {
            TaskTypes = CreateTaskTypes(detectors.Experiment);
            binding.Bind(detectors);
        }

        /// <summary>
        /// Writes the value that is being typed into its target.
        /// </summary>
        public void CommitEdit()
        {
            CommitFocusedText(this);
            dgTargets.CommitEdit();
        }

        public void SetItemCheckStatus(DetectorSelectViewModel detector, bool? isChecked)
        {
            binding.Silently(() =>
            {
                detector.IsChecked = isChecked;
                if (isChecked.HasValue)
                {
                    foreach (AssaySelectViewModel assay in detector.AssayList)
                        assay.IsChecked = isChecked.Value;
                }
            });
        }

        public void SetTaskType(DetectorSelectViewModel detector, AssayTaskType taskType)
        {
            binding.Silently(() => detector.TaskType = taskType);
        }

        /// <summary>
        /// The same as SetTaskType.
        /// </summary>
        public void SetItemType(DetectorSelectViewModel detector, AssayTaskType taskType)
        {
            SetTaskType(detector, taskType);
        }

        public void SetItemQuantity(DetectorSelectViewModel detector, double quantity)
        {
            binding.Silently(() => detector.Quantity = quantity);
        }

        /// <summary>
        /// The task types that the experiment offers, with their localized texts.
        /// </summary>
        internal static List<KeyValuePair<AssayTaskType, string>> CreateTaskTypes(Experiment experiment)
        {
            AssayTaskType[] types = experiment == null ? new AssayTaskType[0] : experiment.GetAvailableTaskTypes();
            if (types.Length == 0)
            {
                types = new[] { AssayTaskType.Unknown, AssayTaskType.Standard, AssayTaskType.Negative, AssayTaskType.Positive, AssayTaskType.Water };
            }
            return types.Select(x => new KeyValuePair<AssayTaskType, string>(x, I18nHelper.GetEnumText(x))).ToList();
        }

        /// <summary>
        /// Pushes the text of the focused text box inside the control into its binding source.
        /// </summary>
        internal static void CommitFocusedText(FrameworkElement owner)
        {
            TextBox box = Keyboard.FocusedElement as TextBox;
            if (box == null || !owner.IsAncestorOf(box))
                return;
            var expression = box.GetBindingExpression(TextBox.TextProperty);
            if (expression != null)
                expression.UpdateSource();
        }

        private void reload(DetectorViewModels detectors)
        {
            foreach (DetectorSelectViewModel item in DetectorList)
            {
                item.PropertyChanged -= Detector_PropertyChanged;
                foreach (AssaySelectViewModel assay in item.AssayList)
                    assay.PropertyChanged -= Assay_PropertyChanged;
            }
            DetectorList.Clear();
            foreach (var group in detectors.GroupBy(x => x.Detector))
            {
                DetectorSelectViewModel item = new DetectorSelectViewModel(group);
                item.PropertyChanged += Detector_PropertyChanged;
                foreach (AssaySelectViewModel assay in item.AssayList)
                    assay.PropertyChanged += Assay_PropertyChanged;
                DetectorList.Add(item);
            }
        }

        private void Detector_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (binding.IsSilent)
                return;
            DetectorSelectViewModel detector = (DetectorSelectViewModel)sender;
            if (e.PropertyName == "IsChecked")
            {
                // The detector's check is passed on to all of its assays.
                SetItemCheckStatus(detector, detector.IsChecked);
                binding.Raise(OnTargetCheckChanged, detector);
            }
            else if (e.PropertyName == "TaskType")
            {
                binding.Raise(OnTargetTaskChanged, detector);
            }
            else if (e.PropertyName == "Quantity")
            {
                binding.Raise(OnTargetQuantityChanged, detector);
            }
        }

        private void Assay_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (binding.IsSilent || e.PropertyName != "IsChecked")
                return;
            DetectorSelectViewModel detector = ((AssaySelectViewModel)sender).DetectorSelectViewModel;
            // All assays checked checks the detector, none unchecks it, some leave it partly
            // checked.
            int count = detector.AssayList.Count(x => x.IsChecked);
            bool? isChecked = count == 0 ? false : count == detector.AssayList.Count ? true : (bool?)null;
            binding.Silently(() => detector.IsChecked = isChecked);
            binding.Raise(OnTargetCheckChanged, detector);
        }
    }
}
