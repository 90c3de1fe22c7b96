/*
 * Callback that is handed the changed TargetSelectViewModel itself, rather than a sender and event
 * arguments.
 */
using Qualero.LineGene.View.Models.ViewModels;

namespace Qualero.LineGene.View.UI.Controls
{
    public delegate void TargetSelectItemChanged(TargetSelectViewModel changedTarget);
}
