using System.ComponentModel;
using System.Windows.Controls;
using Qualero.LineGene.Models;
using Qualero.LineGene.View.Models.Enums;
using Qualero.LineGene.View.Models.ViewModels;
using Qualero.LineGene.View.UI.Common;

namespace Qualero.LineGene.View.Models.Models
{
    /// <summary>
    /// One open document of the main window: the home page, an experiment or a gene study. It
    /// holds the view model, the page shown in its tab and the navigator over that page's groups.
    /// </summary>
    public abstract class PcrDocument : INotifyPropertyChanged
    {
        private string title;
        private string tooltip;
        private string filePath;
        private bool isSelected;
        private bool isRunning;
        private Control mainPage;

        protected PcrDocument()
        {
            this.CloseAble = true;
        }

        protected PcrDocument(ExperimentViewModel experimentViewModel)
            : this()
        {
            this.ExperimentViewModel = experimentViewModel;
        }

        protected PcrDocument(GeneStudyInfoViewModel studyViewModel)
            : this()
        {
            this.StudyViewModel = studyViewModel;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public abstract PcrDocumentType DocumentType { get; }

        public string Id { get; set; }

        public ExperimentViewModel ExperimentViewModel { get; private set; }

        public GeneStudyInfoViewModel StudyViewModel { get; private set; }

        /// <summary>
        /// The experiment of the view model; null for the home page and gene studies.
        /// </summary>
        public Experiment Experiment
        {
            get { return this.ExperimentViewModel == null ? null : this.ExperimentViewModel.Experiment; }
        }

        public string Title
        {
            get { return this.title; }
            set { this.SetField(ref this.title, value, "Title"); }
        }

        public string Tooltip
        {
            get { return this.tooltip; }
            set { this.SetField(ref this.tooltip, value, "Tooltip"); }
        }

        /// <summary>
        /// The file the document was opened from or saved to; setting a path also makes it the
        /// tooltip of the tab.
        /// </summary>
        public string FilePath
        {
            get { return this.filePath; }
            set
            {
                this.SetField(ref this.filePath, value, "FilePath");
                if (!string.IsNullOrEmpty(value))
                    this.Tooltip = value;
            }
        }

        public bool IsSelected
        {
            get { return this.isSelected; }
            set { this.SetField(ref this.isSelected, value, "IsSelected"); }
        }

        public bool IsRunning
        {
            get { return this.isRunning; }
            set { this.SetField(ref this.isRunning, value, "IsRunning"); }
        }

        /// <summary>
        /// False for the home page, which stays open.
        /// </summary>
        public bool CloseAble { get; set; }

        /// <summary>
        /// True when the experiment was opened from the upper server, so saving uploads it again.
        /// </summary>
        public bool IsOpenServerExpr { get; set; }

        /// <summary>
        /// Archived experiments are shown read-only.
        /// </summary>
        public bool IsDocumentEditAble
        {
            get { return this.Experiment != null && !this.Experiment.IsArchivedExperiment(); }
        }

        /// <summary>
        /// The page shown in the document's tab. A main page with page groups gets a navigator.
        /// </summary>
        public Control MainPage
        {
            get { return this.mainPage; }
            set
            {
                this.mainPage = value;
                var pcrMainPage = value as IPcrMainPage;
                this.PcrPageNavigator = pcrMainPage == null ? null : new PcrPageNavigator(pcrMainPage);
            }
        }

        /// <summary>
        /// Null for the home page and once the document has been closed.
        /// </summary>
        public PcrPageNavigator PcrPageNavigator { get; internal set; }

        public StatusBarManger StatusBarManger { get; set; }

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetField<T>(ref T field, T value, string propertyName)
        {
            if (Equals(field, value))
                return;
            field = value;
            this.OnPropertyChanged(propertyName);
        }
    }
}
