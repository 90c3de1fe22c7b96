using System;
using System.Windows.Forms;

namespace Qualero.LineGene
{
    /// <summary>
    /// 消息框. 设计器通过 <see cref="MsgBoxHelper.MsgBox"/> 调用, 测试可换成不弹窗的实现.
    /// </summary>
    public interface IMsgBox
    {
        void ShowError(string message);

        MsgBoxResult ShowYesNo(string message);
    }

    /// <summary>
    /// 当前使用的消息框 (WinForms 设计器专用; WPF 一侧的 Qualero.LineGene.MsgBoxHelper 是命名空间,
    /// 所以这个类只在设计器程序集里).
    /// </summary>
    public static class MsgBoxHelper
    {
        private static IMsgBox msgBox = new DefaultMsgBox();

        public static IMsgBox MsgBox
        {
            get { return msgBox; }
            set { msgBox = value; }
        }
    }

    /// <summary>
    /// 用 WinForms MessageBox 显示的消息框.
    /// </summary>
    public class DefaultMsgBox : IMsgBox
    {
        /// <summary>
        /// 消息框标题.
        /// </summary>
        public string MsgBoxCaption { get; set; }

        public void ShowError(string message)
        {
            MessageBox.Show(message, MsgBoxCaption ?? string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public MsgBoxResult ShowYesNo(string message)
        {
            DialogResult result = MessageBox.Show(message, MsgBoxCaption ?? string.Empty, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return result == DialogResult.Yes ? MsgBoxResult.Yes : MsgBoxResult.No;
        }
    }
}
