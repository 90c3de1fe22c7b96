// Stand-in for the outside WPFToolkit library (DataGrid family): the value types of the grid
// (cell info, column length and the named settings), each converting to and from WPF's own.
using Sys = System.Windows.Controls;

namespace Microsoft.Windows.Controls
{
    /// <summary>One cell of a grid: its row item and its column.</summary>
    public struct DataGridCellInfo
    {
        private readonly Sys.DataGridCellInfo _info;

        public DataGridCellInfo(object item, Sys.DataGridColumn column)
        {
            _info = new Sys.DataGridCellInfo(item, column);
        }

        public DataGridCellInfo(Sys.DataGridCell cell)
        {
            _info = new Sys.DataGridCellInfo(cell);
        }

        private DataGridCellInfo(Sys.DataGridCellInfo info)
        {
            _info = info;
        }

        public object Item { get { return _info.Item; } }

        public Sys.DataGridColumn Column { get { return _info.Column; } }

        public static implicit operator Sys.DataGridCellInfo(DataGridCellInfo info) { return info._info; }

        public static implicit operator DataGridCellInfo(Sys.DataGridCellInfo info) { return new DataGridCellInfo(info); }

        public override bool Equals(object obj)
        {
            return obj is DataGridCellInfo ? _info.Equals(((DataGridCellInfo)obj)._info) : _info.Equals(obj);
        }

        public override int GetHashCode() { return _info.GetHashCode(); }
    }

    /// <summary>The width of a grid column.</summary>
    public struct DataGridLength
    {
        private readonly Sys.DataGridLength _length;

        public DataGridLength(double pixels)
        {
            _length = new Sys.DataGridLength(pixels);
        }

        public DataGridLength(double value, Sys.DataGridLengthUnitType type)
        {
            _length = new Sys.DataGridLength(value, type);
        }

        private DataGridLength(Sys.DataGridLength length)
        {
            _length = length;
        }

        public static DataGridLength Auto { get { return Sys.DataGridLength.Auto; } }

        public static DataGridLength SizeToHeader { get { return Sys.DataGridLength.SizeToHeader; } }

        public double DisplayValue { get { return _length.DisplayValue; } }

        public static implicit operator Sys.DataGridLength(DataGridLength length) { return length._length; }

        public static implicit operator DataGridLength(Sys.DataGridLength length) { return new DataGridLength(length); }

        public static implicit operator DataGridLength(double pixels) { return new DataGridLength(pixels); }
    }

    /// <summary>The units of a DataGridLength, as WPF's own values.</summary>
    public static class DataGridLengthUnitType
    {
        /// <summary>
        /// These are WPF's enum values kept as constants of a static class, unlike the toolkit,
        /// where DataGridLengthUnitType is an enum, so no variable can be typed as this class.
        /// </summary>
        public const Sys.DataGridLengthUnitType Auto = Sys.DataGridLengthUnitType.Auto;
        public const Sys.DataGridLengthUnitType Pixel = Sys.DataGridLengthUnitType.Pixel;
        public const Sys.DataGridLengthUnitType SizeToCells = Sys.DataGridLengthUnitType.SizeToCells;
        public const Sys.DataGridLengthUnitType SizeToHeader = Sys.DataGridLengthUnitType.SizeToHeader;
        public const Sys.DataGridLengthUnitType Star = Sys.DataGridLengthUnitType.Star;
    }

    /// <summary>What a click selects, as WPF's own values.</summary>
    public static class DataGridSelectionUnit
    {
        public const Sys.DataGridSelectionUnit Cell = Sys.DataGridSelectionUnit.Cell;
        public const Sys.DataGridSelectionUnit FullRow = Sys.DataGridSelectionUnit.FullRow;
        public const Sys.DataGridSelectionUnit CellOrRowHeader = Sys.DataGridSelectionUnit.CellOrRowHeader;
    }

    /// <summary>Which headers a grid shows, as WPF's own values.</summary>
    public static class DataGridHeadersVisibility
    {
        public const Sys.DataGridHeadersVisibility All = Sys.DataGridHeadersVisibility.All;
        public const Sys.DataGridHeadersVisibility Column = Sys.DataGridHeadersVisibility.Column;
        public const Sys.DataGridHeadersVisibility Row = Sys.DataGridHeadersVisibility.Row;
        public const Sys.DataGridHeadersVisibility None = Sys.DataGridHeadersVisibility.None;
    }
}
