using System;
using System.ComponentModel;
using System.Windows;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Controllers;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// The one run of the program: its controller and the document that owns it. Views learn
    /// from it when a run is required, starts and completes.
    /// </summary>
    public class RunExperimentManager : INotifyPropertyChanged
    {
        private static readonly RunExperimentManager instance = new RunExperimentManager();

        private bool _isRunRequired;

        /// <summary>
        /// Set from the start of the controller's run to its end: the run context reports running
        /// only once the run service has begun, after the views have been told.
        /// </summary>
        private volatile bool _isRunStarted;

        private RunExperimentManager()
        {
        }

        public static RunExperimentManager Instance
        {
            get { return instance; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<PcrDocument> OnRunRequired;

        public event Action<PcrDocument> OnRunStarted;

        public event Action<PcrDocument> OnRunCompleted;

        public RunExperimentController RunExperimentController { get; private set; }

        public PcrDocument OwnerDocument { get; private set; }

        public IExperimentRunContext RunExperimentContext
        {
            get { return RunExperimentController == null ? null : RunExperimentController.RunExperimentContext; }
        }

        public bool IsRunning
        {
            get { return _isRunStarted || (RunExperimentContext != null && RunExperimentContext.IsRunning); }
        }

        /// <summary>
        /// Set while a requested run waits for the instrument to connect.
        /// </summary>
        public bool IsRunRequired
        {
            get { return _isRunRequired; }
            set
            {
                _isRunRequired = value;
                OnPropertyChanged("IsRunRequired");
            }
        }

        /// <summary>
        /// Makes controller the current one, for the run of document.
        /// </summary>
        public void NewController(RunExperimentController controller, PcrDocument document)
        {
            if (RunExperimentController != null)
            {
                RunExperimentController.RunStarted -= Controller_RunStarted;
                RunExperimentController.RunStopped -= Controller_RunStopped;
            }
            RunExperimentController = controller;
            OwnerDocument = document;
            controller.RunStarted += Controller_RunStarted;
            controller.RunStopped += Controller_RunStopped;
            OnPropertyChanged("RunExperimentController");
        }

        public void FireOnRunRequired()
        {
            var handler = OnRunRequired;
            if (handler != null) handler(OwnerDocument);
        }

        public void FireOnRunCompleted()
        {
            var handler = OnRunCompleted;
            if (handler != null) handler(OwnerDocument);
        }

        private void Controller_RunStarted(object sender, EventArgs e)
        {
            _isRunStarted = true;
            var document = OwnerDocument;
            InvokeOnUIThread(() =>
            {
                var handler = OnRunStarted;
                if (handler != null) handler(document);
                OnPropertyChanged("IsRunning");
            });
        }

        private void Controller_RunStopped(object sender, EventArgs e)
        {
            _isRunStarted = false;
            InvokeOnUIThread(() => OnPropertyChanged("IsRunning"));
        }

        /// <summary>
        /// The run goes on a worker thread; the views hear of it on the user interface thread.
        /// </summary>
        private static void InvokeOnUIThread(Action action)
        {
            if (Application.Current.Dispatcher.CheckAccess())
                action();
            else
                Application.Current.Dispatcher.BeginInvoke(action);
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
