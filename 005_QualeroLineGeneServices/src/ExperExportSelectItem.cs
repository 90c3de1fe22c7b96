/*
 * Represents one entry in an experiment export list: its display text, a selection flag and an
 * output file name. It raises PropertyChanged so a bound view can update. Both setters notify only
 * when the stored value really changes, and an item built as not selectable can never become
 * selected.
 */
using System.ComponentModel;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 实验导出选项信息
    /// </summary>
    public class ExperExportSelectItem : INotifyPropertyChanged
    {
        /// <summary>
        /// 导出选项
        /// </summary>
        public readonly ExperExportItems Item;

        /// <summary>
        /// 可选的
        /// </summary>
        public readonly bool IsSelectable = true;

        /// <summary>
        /// 导出选项显示文本
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// Starts false, and stays false when IsSelectable is false, because the setter then
        /// ignores every assignment.
        /// </summary>
        private bool _isSelected = false;

        /// <summary>
        /// 是否已勾选
        /// </summary>
        public bool IsSelected
        {
            get { return this._isSelected; }
            set
            {
                if (_isSelected != value && IsSelectable)
                {
                    this._isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        private string _fileName;
        public string FileName
        {
            get { return _fileName; }
            set
            {
                // Null is turned into an empty string before FileHelper.AsFileName. The comparison
                // uses the converted name, so assigning a value that converts to the current name
                // raises no event.
                var filename = FileHelper.AsFileName(value ?? string.Empty);
                if (_fileName != filename)
                {
                    _fileName = filename;
                    OnPropertyChanged("FileName");
                }
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="item">选项</param>
        /// <param name="text">显示文本</param>
        /// <param name="selectable">是否可选</param>
        public ExperExportSelectItem(ExperExportItems item, string text, bool selectable = true)
        {
            this.Item = item;
            this.Text = text;
            this.IsSelectable = selectable;
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
