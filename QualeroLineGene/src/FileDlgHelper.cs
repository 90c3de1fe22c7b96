/*
 * Builds an open or save dialog and applies the filter and options to it. It shows the dialog
 * through a delegate that can be replaced, then wraps the chosen file names in a FileDlgResult.
 * Open and Save both pass through Show, which reads the names before the dialog is disposed. Open
 * dialogs always allow selecting several files. A save dialog asks before overwriting unless the
 * options turn that off.
 */
using System;
using System.Windows.Forms;

namespace Qualero.LineGene
{
    /// <summary>
    /// 打开/保存文件对话框 (WinForms). 打开时可以选多个文件.
    /// </summary>
    public static class FileDlgHelper
    {
        /// <summary>
        /// By default the dialog is shown modally. Setting ShowDialog replaces this for every later
        /// call.
        /// </summary>
        private static Func<FileDialog, DialogResult> showDialog = dlg => dlg.ShowDialog();

        /// <summary>
        /// 显示对话框并返回结果; 测试可换成不弹窗的实现 (例如直接填入 FileName).
        /// </summary>
        public static Func<FileDialog, DialogResult> ShowDialog
        {
            get { return showDialog; }
            set { showDialog = value; }
        }

        public static FileDlgResult Open(string filter, Action<FileDlgOptions> configure = null)
        {
            return Show(new OpenFileDialog(), filter, configure);
        }

        public static FileDlgResult Save(string filter, Action<FileDlgOptions> configure = null)
        {
            return Show(new SaveFileDialog(), filter, configure);
        }

        private static FileDlgResult Show(FileDialog dlg, string filter, Action<FileDlgOptions> configure)
        {
            // The options start with their defaults before the callback runs, so the callback only
            // sets what differs.
            FileDlgOptions options = new FileDlgOptions();
            if (configure != null)
            {
                configure(options);
            }
            using (dlg)
            {
                // A filter without "|" (e.g. a message key whose text is missing) would throw: it is left out.
                if (filter != null && filter.Contains("|"))
                {
                    dlg.Filter = filter;
                }
                // A null directory or file name becomes an empty string, which leaves the dialog's
                // own default in place.
                dlg.InitialDirectory = options.InitialDirectory ?? string.Empty;
                dlg.FileName = options.DefaultFileName ?? string.Empty;
                SaveFileDialog saveDlg = dlg as SaveFileDialog;
                if (saveDlg != null)
                {
                    saveDlg.OverwritePrompt = options.OverwritePrompt;
                }
                OpenFileDialog openDlg = dlg as OpenFileDialog;
                if (openDlg != null)
                {
                    openDlg.Multiselect = true;
                }
                // FileNames is read inside the using block, before the dialog is disposed. Any
                // result other than OK gives a result with null names, which callers treat as
                // cancelled.
                return ShowDialog(dlg) == DialogResult.OK ? new FileDlgResult(dlg.FileNames) : new FileDlgResult(null);
            }
        }
    }

    /// <summary>
    /// 对话框的初始设置.
    /// </summary>
    public class FileDlgOptions
    {
        public FileDlgOptions()
        {
            // Overwriting an existing file asks the user first unless a caller sets this to false.
            OverwritePrompt = true;
        }

        public string InitialDirectory { get; set; }

        public string DefaultFileName { get; set; }

        /// <summary>
        /// 保存时文件已存在是否询问覆盖.
        /// </summary>
        public bool OverwritePrompt { get; set; }
    }

    /// <summary>
    /// 对话框的结果.
    /// </summary>
    public class FileDlgResult
    {
        private readonly string[] filenames;

        public FileDlgResult(string[] filenames)
        {
            this.filenames = filenames;
        }

        /// <summary>
        /// 选中的 (第一个) 文件; 取消时为 null.
        /// </summary>
        public string GetFilename()
        {
            // Returns null when the dialog was cancelled or no name was chosen. Otherwise it
            // returns only the first name.
            return filenames == null || filenames.Length == 0 ? null : filenames[0];
        }

        /// <summary>
        /// 打开时选中的全部文件; 取消时为 null.
        /// </summary>
        public string[] GetFilenames()
        {
            return filenames;
        }
    }
}
