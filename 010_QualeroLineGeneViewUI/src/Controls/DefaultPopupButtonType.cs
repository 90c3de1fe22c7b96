/*
 * Names the button sets a popup can offer, from single buttons and pairs to None, Close and
 * Custom.
 */
using System.Windows;
using System.Windows.Controls;


namespace Qualero.LineGene.View.UI.Controls
{
    public enum DefaultPopupButtonType
    {
        OK, 
        OKCancel, 
        Yes, 
        YesNo,
        YesNoCanel,
        None,
        Close,
        Custom
    }
}
