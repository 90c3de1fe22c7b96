// Stand-in for the outside DynamicDataDisplay library: the data sources that give a graph its points.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public interface IPointDataSource
    {
        /// <summary>The points in data coordinates.</summary>
        IEnumerable<Point> GetPoints();

        event EventHandler DataChanged;
    }

    /// <summary>A fixed list of points.</summary>
    public class RawDataSource : IPointDataSource
    {
        private readonly Point[] _points;

        public RawDataSource(params Point[] points)
        {
            _points = points ?? new Point[0];
        }

        public IEnumerable<Point> GetPoints() { return _points; }

        /// <summary>Never raised: the points are fixed.</summary>
        public event EventHandler DataChanged { add { } remove { } }
    }

    /// <summary>
    /// Points read from any sequence through an X and a Y mapping. A sequence that reports its changes
    /// (such as an ObservableCollection) makes the graph redraw.
    /// </summary>
    public class EnumerableDataSource<T> : IPointDataSource
    {
        private readonly IEnumerable<T> _data;
        private Func<T, double> _xMapping;
        private Func<T, double> _yMapping;
        private Func<T, Point> _xyMapping;

        public EnumerableDataSource(IEnumerable<T> data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            _data = data;
            INotifyCollectionChanged observable = data as INotifyCollectionChanged;
            if (observable != null)
                observable.CollectionChanged += (s, e) => RaiseDataChanged();
            if (typeof(T) == typeof(Point))
                _xyMapping = item => (Point)(object)item;
        }

        public void SetXMapping(Func<T, double> mapping)
        {
            _xMapping = mapping;
            _xyMapping = null;
            RaiseDataChanged();
        }

        public void SetYMapping(Func<T, double> mapping)
        {
            _yMapping = mapping;
            _xyMapping = null;
            RaiseDataChanged();
        }

        public IEnumerable<Point> GetPoints()
        {
            if (_xyMapping != null)
                return _data.Select(_xyMapping).ToList();
            if (_xMapping == null || _yMapping == null)
                return new Point[0];
            return _data.Select(item => new Point(_xMapping(item), _yMapping(item))).ToList();
        }

        public event EventHandler DataChanged;

        public void RaiseDataChanged() { DataChanged.Raise(this); }
    }
}
