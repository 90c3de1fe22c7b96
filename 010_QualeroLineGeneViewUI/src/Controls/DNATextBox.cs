/*
 * A text box that keeps DNA input in a normalised form: on each edit it uppercases the text, drops
 * every character other than A, G, T and C, and puts a space after every third base. It then moves
 * the caret so the text after the edit point stays in the same place, and raises the base
 * TextChanged event only when the formatted text differs from the last text it reported.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Text;

namespace Qualero.LineGene.View.UI.Controls
{
    /// <summary>
    /// DNA 输入框
    /// </summary>
    public class DNATextBox : TextBox
    {
        /// <summary>
        /// 重载
        /// </summary>
        /// <param name="e"></param>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // Setting Text below fires OnTextChanged again; this guard makes that nested call
            // return at once, so formatting never recurses.
            if (_isTextChanging) return;

            _isTextChanging = true;
            try
            {
                // Only the first change is used, and First throws if the change list is empty.
                TextChange change = e.Changes.First();

                // 选择位置移动至尾部，保留尾部不变
                int endIndex = 0;
                // endIndex is the number of characters after the inserted text. For example,
                // typing T at offset 3 of ACG gives ACGT with endIndex 0, which formats to ACG T
                // with the caret at 5.
                if (change.AddedLength > 0)
                    endIndex = this.Text.Length - change.Offset - change.AddedLength;

                // 格式化字符，添加空格分隔
                this.Text = this.FormatDNAText(this.Text);

                // 修改光标
                if (change.AddedLength > 0)
                    this.Select(this.Text.Length - endIndex, 0);
                else
                    this.Select(change.Offset, 0);

                // 触发事件
                if (this._rawText != this.Text)
                {
                    // An edit that formats back to the same string, such as typing a disallowed
                    // letter, is swallowed here and raises no event.
                    this._rawText = this.Text;
                    base.OnTextChanged(e);
                }
            }
            finally
            {
                _isTextChanging = false;
            }
        }

        /// <summary>
        /// 格式化字符串为标准DNA格式（按3个一组，添加空格）
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private string FormatDNAText(string s)
        {
            StringBuilder sb = new StringBuilder();

            // Uppercasing first lets lowercase acgt through.
            char[] cs = s.ToUpper().ToCharArray();
            int count = 0;
            foreach (char c in cs)
            {
                // The space is written before the fourth base is checked. ACGXT gives ACG T, while
                // ACGX leaves a trailing space that Trim removes.
                if (count == 3)
                {
                    sb.Append(" ");
                    count = 0;
                }

                if (AllowedChars.Contains(c))
                {
                    sb.Append(c);
                    count++;
                }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// 允许插入的字符
        /// </summary>
        private static readonly char[] AllowedChars = new char[] { 'A', 'G', 'T', 'C' };
        /// <summary>
        /// 是否正在处理
        /// </summary>
        private bool _isTextChanging = false;

        /// <summary>
        /// 原始值
        /// </summary>
        private string _rawText = string.Empty;


    }
}
