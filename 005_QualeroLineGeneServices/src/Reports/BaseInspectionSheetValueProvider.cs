/*
 * Supplies field values to a printed inspection sheet built from one experiment. GetDataFieldValue
 * resolves a field name in a fixed order: a few known columns first, then sample columns, then
 * report columns, then report-setting columns. The values it reads depend on CurrentSample and
 * CurrentReport, which only subclasses can set, and on the print setting a subclass returns.
 * Column definitions looked up by name are cached per instance. The table and curve methods throw
 * unless a subclass overrides them.
 */
using Qualero.LineGene.Models;
using Qualero.LineGene.Reports;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Qualero.LineGene.Services.Reports
{
    public abstract class BaseInspectionSheetValueProvider : IInspectionSheetValueProvider
    {
        protected readonly Experiment Exper;

        /// <summary>
        /// Cache keyed by column name. A miss stores either the experiment's column or a bare
        /// ColumnDef holding only that name, so a name is searched once and lookups never return
        /// null.
        /// </summary>
        private Dictionary<string, ColumnDef> _cachedColumns = new Dictionary<string, ColumnDef>();

        public BaseInspectionSheetValueProvider(Experiment exper)
        {
            this.Exper = exper;
        }

        protected abstract ReportPrintSetting GetReportPrintSetting();

        public abstract void SetCurrentInspectionSheet(int index);

        protected Sample CurrentSample
        {
            get;
            set;
        }


        protected ExperReportItem CurrentReport
        {
            get;
            set;
        }

        public int OffsetHeight
        {
            get;
            set;
        }

        public ExperimentType ExperType
        {
            get { return this.Exper.Properties.ExperimentType; }
        }

        public int OffsetWidth
        {
            get;
            set;
        }

        public int InspectionSheetCount
        {
            get;
            set;
        }

        /// <summary>
        /// The first matching source wins, and null is returned when no source matches. A field may
        /// be given by internal or localized column name.
        /// </summary>
        public virtual string GetDataFieldValue(string name)
        {
            if (this.IsColumn(name, KnownColumns.Well))
            {
                // Requires CurrentReport to be set; unlike the later branches, this one does not
                // check it for null.
                return this.Exper.Plate.GetWellName(CurrentReport.WellIndex);
            }
            else if (this.IsColumn(name, KnownColumns.ConcentrationUnit))
            {
                // With no unit on the experiment, the first entry of the comma-separated localized
                // ConcentrationUnits message is used; for example "a,b" gives "a".
                if (!string.IsNullOrEmpty(Exper.Properties.ConcentrationUnit))
                    return Exper.Properties.ConcentrationUnit;
                else
                    return I18nHelper.GetMessage("ConcentrationUnits").Split(',').First();
            }
            else if (this.IsColumn(name, KnownColumns.ReportDate))
                return this.GetColumn(KnownColumns.ReportDate).Format(this.GetColumn(KnownColumns.ReportDate).AsString(System.DateTime.Now));
            else if (this.IsColumn(name, KnownColumns.TestItem))
                return CurrentReport.DetectorName;

            // Sample columns match on internal or localized name. A value is produced only when
            // CurrentSample is set; otherwise the search moves on to report columns.
            var col = this.Exper.ColumnSetting.GetSampleColumns().FirstOrDefault(x => x.Name == name || x.GetLocalizedName() == name);
            if (col != null && CurrentSample != null)
                return col.Format(this.CurrentSample.Get(col.Name));

            col = GetReportColumns(name);
            if (col != null && CurrentReport != null)
                return col.Format(this.CurrentReport.Properties.Get(col.Name));

            col = GetReportSettingColumns(name);
            if (col != null)
            {
                // Setting columns read from the subclass's print setting and do not depend on a
                // current sample or report.
                return col.Format(GetReportPrintSetting().Properties.Get(col.Name));
            }

            return null;
        }

        public abstract ColumnDef GetReportColumns(string name);

        public abstract ColumnDef GetReportSettingColumns(string name);

        public virtual DataTable GetAbsoluteTestResult(string tag, string[] columnNames)
        {
            throw new System.NotImplementedException();
        }

        public virtual DataTable GetMeltTestResult(string tag, string[] columnNames)
        {
            throw new System.NotImplementedException();
        }

        public virtual IEnumerable<LineCurveData> GetAmplificationCurve(string tag)
        {
            throw new System.NotImplementedException();
        }

        public virtual IEnumerable<LineCurveData> GetMeltAmplificationCurve(string tag)
        {
            throw new System.NotImplementedException();
        }

        public virtual IEnumerable<LineCurveData> GetSnpTypingCurve(string tag)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Unknown names produce a new ColumnDef carrying only the name, which is cached like a
        /// real one. A column added to the experiment later is therefore not seen by this instance.
        /// </summary>
        protected ColumnDef GetColumn(string columnName)
        {
            if (!this._cachedColumns.ContainsKey(columnName))
            {
                var col = this.Exper.ColumnSetting.Columns.FirstOrDefault(x => x.Name == columnName);
                if (col == null)
                {
                    col = new ColumnDef() { Name = columnName };
                }

                this._cachedColumns[columnName] = col;
            }

            return _cachedColumns[columnName];
        }

        protected bool IsColumn(string reportFieldName, string columnName)
        {
            var col = GetColumn(columnName);
            // Checks both the internal name and the localized name, so a report template may use
            // either.
            return col.Name == reportFieldName || col.GetLocalizedName() == reportFieldName;
        }

        /// <summary>
        /// Returns the same fixed value for every tag unless a subclass overrides it.
        /// </summary>
        public virtual double GetPlotYMin(string tag)
        {
            var retV =2000F;


            return retV;
        }
    }
}
