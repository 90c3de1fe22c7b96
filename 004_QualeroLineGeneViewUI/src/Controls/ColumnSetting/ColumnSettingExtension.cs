using System.Collections.Generic;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.View.UI.Controls.ColumnSetting
{
    public static class ColumnSettingExtension
    {
        /// <summary>
        /// The sample information columns of the setting, in their order.
        /// </summary>
        public static IEnumerable<ColumnDef> GetSampleColumns(this Qualero.LineGene.Models.ColumnSetting setting)
        {
            return setting.GetSampleColumns();
        }
    }
}
