/*
 * A list box that mirrors the controls of a bound design surface and keeps the two selections in
 * step in both directions. Binding subscribes to the surface's DocumentChanged event and rebuilds
 * the list, and the owner calls UpdateBecauseCurrentReportCtrlChanged when the surface selection
 * moves. The isUpdating flag marks selection changes made by this code, so they are not sent back
 * to the surface as user choices.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Qualero.LineGene;

namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 文档里已用的控件列表 ("元素名 (控件名)"); 选中一项即在设计面上选中该控件.
    /// </summary>
    public class UsedReportCtrlsCtrl : UserControl
    {
        private readonly ListBox lstCtrls;
        private ReportDesignCtrl designCtrl;
        private bool isUpdating;

        public UsedReportCtrlsCtrl()
        {
            lstCtrls = new ListBox();
            lstCtrls.Dock = DockStyle.Fill;
            lstCtrls.IntegralHeight = false;
            lstCtrls.FormattingEnabled = true;
            lstCtrls.Format += new ListControlConvertEventHandler(LstCtrls_Format);
            lstCtrls.SelectedIndexChanged += new EventHandler(LstCtrls_SelectedIndexChanged);
            Controls.Add(lstCtrls);
        }

        /// <summary>
        /// 列出 designCtrl 的控件; 其文档变化 (换文档, 加入或删除元素) 时列表自动更新.
        /// </summary>
        public void BindToReportDesignCtrl(ReportDesignCtrl designCtrl)
        {
            // Unhooks the previous surface first, so rebinding never leaves two handlers or lets
            // the old surface keep updating this list. A null argument is stored and then throws
            // on the subscription line.
            if (this.designCtrl != null)
            {
                this.designCtrl.DocumentChanged -= new EventHandler(DesignCtrl_DocumentChanged);
            }
            this.designCtrl = designCtrl;
            designCtrl.DocumentChanged += new EventHandler(DesignCtrl_DocumentChanged);
            UpdateBecauseDocumentChanged();
        }

        /// <summary>
        /// 选中设计面的当前控件对应的项.
        /// </summary>
        public void UpdateBecauseCurrentReportCtrlChanged()
        {
            isUpdating = true;
            try
            {
                lstCtrls.SelectedItem = designCtrl == null ? null : designCtrl.CurrentControl;
            }
            finally
            {
                isUpdating = false;
            }
        }

        /// <summary>
        /// 重新列出控件.
        /// </summary>
        public void UpdateBecauseDocumentChanged()
        {
            isUpdating = true;
            try
            {
                lstCtrls.BeginUpdate();
                // Clearing the items can raise SelectedIndexChanged. The flag set above keeps that
                // change from reaching the surface.
                lstCtrls.Items.Clear();
                if (designCtrl != null)
                {
                    lstCtrls.Items.AddRange(designCtrl.GetAllControls().ToArray());
                }
                lstCtrls.EndUpdate();
            }
            finally
            {
                isUpdating = false;
            }
            // This call comes after the flag is reset because the method sets and clears the flag
            // itself. It restores the highlight that the rebuild wiped.
            UpdateBecauseCurrentReportCtrlChanged();
        }

        private void DesignCtrl_DocumentChanged(object sender, EventArgs e)
        {
            UpdateBecauseDocumentChanged();
        }

        private void LstCtrls_Format(object sender, ListControlConvertEventArgs e)
        {
            ReportElement element = ((ReportCtrl)e.ListItem).GetElement();
            // An element without a control name shows its Type unchanged. Otherwise the localized
            // "Control.<name>" message is shown, and the list text becomes "<element name> (<that
            // text>)".
            string ctrlName = element.CtrlName == null ? element.Type : I18nHelper.GetMessage("Control." + element.CtrlName);
            e.Value = string.Format("{0} ({1})", element.Name, ctrlName);
        }

        private void LstCtrls_SelectedIndexChanged(object sender, EventArgs e)
        {
            ReportCtrl ctrl = lstCtrls.SelectedItem as ReportCtrl;
            if (isUpdating == false && designCtrl != null && ctrl != null)
            {
                designCtrl.SelectControl(ctrl, false);
            }
        }
    }
}
