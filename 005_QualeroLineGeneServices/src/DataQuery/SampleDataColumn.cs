/*
 * One named cell of an exported row; cells sharing an ID form one row, and values over 100
 * characters are stored in ColumnValue2.
 */
namespace Qualero.LineGene.Services.DataQuery
{
    public class SampleDataColumn
    {
        public int ID { get; set; }
        public string ColumnName { get; set; }
        public string ColumnValue { get; set; }
        public string ColumnValue2 { get; set; }
    }
}
