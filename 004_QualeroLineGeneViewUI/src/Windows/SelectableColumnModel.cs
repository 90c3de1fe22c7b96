/*
 * Wraps a SelectableColumn for binding. It exposes the column name, a display label, and the
 * column's SelectItems as editable newline-separated text. Changes to SelectedText are written
 * straight into the wrapped column.
 */
using System;
using System.Linq;
using Qualero.LineGene.Services;
using System.Xml.Serialization;

namespace Qualero.LineGene.View.UI.Windows {
    public class SelectableColumnModel {
        SelectableColumn column;
        public SelectableColumn Column {
            get {
                return column;
            }
        }
        public SelectableColumnModel(SelectableColumn col) {
            this.column = col;
        }

        public string Name {
            get {
                return column.ColumnName;
            }
        }
        public string DisplayName {
            get {
                // The localized name comes first and the column name follows in parentheses. With
                // ColumnName "A" and LocalizedName "B" the label is "B(A)".
                return string.Format("{1}({0})",column.ColumnName,column.LocalizedName);
            }
        }
        public string SelectedText {
            get {
                var txt = string.Join(Environment.NewLine, column.SelectItems);
                return txt;
            }
            // A null value is ignored and the existing items are kept. Otherwise the items are
            // replaced by the non-empty lines, duplicates dropped, in first-seen order. For
            // example, "x", "", "y", "x" becomes x, y.
            set {
                if (value == null) {
                    return;
                }
                this.column.SelectItems.Clear();
                var splitted = value.Split(new string[]{Environment.NewLine},StringSplitOptions.RemoveEmptyEntries);
                foreach (var eachLine in splitted) {
                    if (!column.SelectItems.Contains(eachLine)) {
                        column.SelectItems.Add(eachLine);
                    }
                }
            }
        }
    }
}
