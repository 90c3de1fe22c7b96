using Qualero.LineGene.Models;
using Qualero.LineGene.Services;
using Qualero.LineGene.View.Models.Models;

namespace Qualero.LineGene.View.UI.Common
{
    /// <summary>
    /// Shows the warnings the instrument reports during the run of a document (faults that do not
    /// stop the run), each once, as a message of the document.
    /// </summary>
    public class RunWarningMessageManager
    {
        private readonly PcrDocument _document;
        private InstrumentFaltType _shownFalt = InstrumentFaltType.None;

        public RunWarningMessageManager(PcrDocument document)
        {
            _document = document;
        }

        public void ShowIfExists()
        {
            var manager = RunExperimentManager.Instance;
            if (manager.OwnerDocument != _document || manager.RunExperimentContext == null)
                return;

            var falt = manager.RunExperimentContext.Falt;
            if (falt == _shownFalt || !InstrumentFaltHelper.IsWarning(falt))
                return;

            _shownFalt = falt;
            MessageManager.Instance.Message = new MessageButtonContext(_document, falt.GetEnumText())
            {
                DefaultButtons = new DefaultButtonModel { DefaultButtons = Controls.DefaultPopupButtonType.OK }
            };
        }
    }
}
