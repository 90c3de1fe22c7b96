using System;
using System.ComponentModel;
using System.Windows;
using Qualero.LineGene.MsgBoxHelper;

namespace Qualero.LineGene.View.UI.Common
{
    public static class DialogInputHelper
    {
        /// <summary>
        /// Asks, while a dialog with unsaved input closes, whether to save it: Yes saves (and the
        /// dialog stays open when saving fails), No discards, Cancel keeps the dialog open.
        /// </summary>
        public static void ConfirmBeforeClose(Window dialog, CancelEventArgs e, Func<bool> save)
        {
            switch (MsgBox.ShowYesNoCancel(I18nHelper.GetMessage("ConfirmSaveChanges")))
            {
                case MsgBoxResult.Yes:
                    if (!save())
                        e.Cancel = true;
                    break;
                case MsgBoxResult.No:
                    break;
                default:
                    e.Cancel = true;
                    break;
            }
        }
    }
}
