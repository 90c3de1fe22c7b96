using System.ComponentModel;
using System.Windows.Controls;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Views
{
    /// <summary>
    /// A page of a document's page group (SetupBaseInfoPage, SetupSampleInfoPage, SetupRunMethodPage,
    /// RunTemperaturePage): its data context is the part of the experiment view model that the page
    /// group names. By default the page is enabled while the document can be edited, set again when it
    /// is shown and when the document starts or stops running, and leaving it passes its edits on to
    /// the experiment.
    /// </summary>
    public class PcrSubPageBase : UserControl, IPcrSubPage
    {
        private IPcrMainPage _MainPage;

        #region IPcrSubPage 成员

        public IPcrMainPage MainPage
        {
            get { return _MainPage; }
            set
            {
                _MainPage = value;
                if (_MainPage == null)
                {
                    return;
                }
                _MainPage.BaseDocument.PropertyChanged += BaseDocument_PropertyChanged;
                OnMainPageSet(_MainPage.BaseDocument);
            }
        }

        public object Data_Context
        {
            get { return this.DataContext; }
            set { this.DataContext = value; }
        }

        public virtual void PageNavigated()
        {
            setEnable(MainPage.BaseDocument);
        }

        public virtual bool RequireNavigateOut()
        {
            // Edits reach the experiment before another page reads it.
            MainPage.BaseDocument.ExperimentViewModel.OnContentChanged();
            return true;
        }

        public bool RequireNavigateIn()
        {
            return true;
        }

        #endregion

        /// <summary>
        /// Called once the page has its main page.
        /// </summary>
        protected virtual void OnMainPageSet(PcrDocument doc)
        {
            setEnable(doc);
        }

        /// <summary>
        /// Called when the document starts or stops running.
        /// </summary>
        protected virtual void OnRunningChanged(PcrDocument doc)
        {
            setEnable(doc);
        }

        protected virtual void setEnable(PcrDocument doc)
        {
            this.IsEnabled = doc.IsDocumentEditAble;
        }

        private void BaseDocument_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsRunning")
            {
                OnRunningChanged(sender as PcrDocument);
            }
        }
    }
}
