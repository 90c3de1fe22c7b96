/*
 * Contract for one analysis-settings panel: it reports its category, initializes, tells whether it
 * changed, accepts changes and validates before saving.
 */
using Qualero.LineGene.View.Models;

namespace Qualero.LineGene.View.UI.Controls
{
    public interface IAnalysisSettingControl
    {
        AnalysisSettingCategory SettingCategory { get; }

        void Initialize();

        bool IsChanged();

        void AcceptChange();

        //return false,if not valid
        bool ValidateBeforeSave();
    }
}
