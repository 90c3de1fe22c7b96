/*
 * A modal dialog for choosing the paper used by new templates, offering every PaperNames value.
 * The caller assigns Setting before showing it to preselect a paper, and reads Setting after an OK
 * result. The OK click copies the combo selection into the setting object that is held, so an
 * object the caller assigned is changed in place, while Cancel leaves it as it was.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Qualero.LineGene;

namespace Qualero.LineGene.Reports.Designer
{
    /// <summary>
    /// 设计器设置: 新建模板用的纸张. 确定时返回 DialogResult.OK, <see cref="Setting"/> 里是选中的纸张.
    /// </summary>
    public class ReportSettingForm : Form
    {
        private readonly ComboBox cmbTemplate;
        private ReportSetting setting = new ReportSetting();

        public ReportSettingForm()
        {
            Text = I18nHelper.GetMessage("ReportDesigner.Settings");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 100);

            Label lblTemplate = new Label();
            lblTemplate.Text = I18nHelper.GetMessage("ReportDesigner.Settings.Template");
            lblTemplate.Location = new Point(12, 18);
            lblTemplate.AutoSize = true;

            cmbTemplate = new ComboBox();
            cmbTemplate.Name = "cmbTemplate";
            cmbTemplate.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbTemplate.Location = new Point(110, 14);
            cmbTemplate.Width = 238;
            cmbTemplate.FormattingEnabled = true;
            // Items are the enum values themselves and this handler only changes their displayed
            // text, so SelectedItem stays a PaperNames that can be unboxed on OK.
            cmbTemplate.Format += (sender, e) => e.Value = GetPaperText((PaperNames)e.ListItem);
            foreach (PaperNames paper in Enum.GetValues(typeof(PaperNames)))
            {
                cmbTemplate.Items.Add(paper);
            }

            Button btnOK = new Button();
            btnOK.Name = "btnOK";
            btnOK.Text = I18nHelper.GetMessage("ReportDesigner.OK");
            btnOK.DialogResult = DialogResult.OK;
            btnOK.Location = new Point(192, 62);
            // Pressing Enter also clicks this button because it is the AcceptButton. In both cases
            // the handler runs before ShowDialog returns OK, so Setting already holds the chosen
            // paper.
            btnOK.Click += (sender, e) => setting.Template = (PaperNames)cmbTemplate.SelectedItem;

            Button btnCancel = new Button();
            btnCancel.Text = I18nHelper.GetMessage("ReportDesigner.Cancel");
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(273, 62);

            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblTemplate, cmbTemplate, btnOK, btnCancel });
        }

        /// <summary>
        /// 显示和返回的设置; 设为 null 时显示当前纸张.
        /// </summary>
        public ReportSetting Setting
        {
            get { return setting; }
            set
            {
                // With null, a new setting copies the helper's current Template rather than
                // DefaultTemplate, so the combo shows the paper in use. Assigning the selection
                // afterwards highlights that paper.
                setting = value ?? new ReportSetting { Template = ReportSettingHelper.Template };
                cmbTemplate.SelectedItem = setting.Template;
            }
        }

        /// <summary>
        /// 纸张的显示文字: 消息 "ReportDesigner.Paper.&lt;纸张&gt;".
        /// </summary>
        public static string GetPaperText(PaperNames paper)
        {
            // The enum member name is appended, so PaperNames.A4 looks up
            // "ReportDesigner.Paper.A4". Renaming a member therefore changes its message key.
            return I18nHelper.GetMessage("ReportDesigner.Paper." + paper);
        }
    }
}
