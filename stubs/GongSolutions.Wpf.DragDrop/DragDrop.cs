// Stand-in for the outside gong-wpf-dragdrop library: attached properties that make an ItemsControl a
// drag source and a drop target, the drop-target interface and the default handler that moves the
// dragged items from the source list to the target list at the drop position.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>Decides whether a drag may drop on a target, and carries the drop out.</summary>
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }

    /// <summary>What is being dragged, and from where.</summary>
    public class DragInfo
    {
        public DragInfo(ItemsControl visualSource, IEnumerable sourceCollection, IList<object> sourceItems)
        {
            VisualSource = visualSource;
            SourceCollection = sourceCollection;
            SourceItems = sourceItems;
        }

        public ItemsControl VisualSource { get; private set; }

        public IEnumerable SourceCollection { get; private set; }

        public IList<object> SourceItems { get; private set; }

        /// <summary>The dragged item, or the list of them when there are several.</summary>
        public object Data { get { return SourceItems.Count == 1 ? SourceItems[0] : SourceItems; } }
    }

    public interface IDropInfo
    {
        object Data { get; }

        DragInfo DragInfo { get; }

        UIElement VisualTarget { get; }

        IEnumerable TargetCollection { get; }

        object TargetItem { get; }

        /// <summary>Where in the target collection the items go.</summary>
        int InsertIndex { get; }

        Point DropPosition { get; }

        DragDropEffects Effects { get; set; }
    }

    internal class DropInfo : IDropInfo
    {
        internal DropInfo(DragInfo dragInfo, ItemsControl target, DragEventArgs e)
        {
            DragInfo = dragInfo;
            VisualTarget = target;
            TargetCollection = target.ItemsSource ?? target.Items;
            DropPosition = e.GetPosition(target);
            InsertIndex = target.Items.Count;
            FrameworkElement container = DragDrop.ContainerAt(target, e.OriginalSource as DependencyObject);
            if (container != null)
            {
                int index = target.ItemContainerGenerator.IndexFromContainer(container);
                if (index >= 0)
                {
                    TargetItem = target.Items[index];
                    // Only the pointer's height within the item decides whether the drop goes
                    // before or after it, even when the items are laid out side by side. The
                    // library also handles horizontal item panels by using the pointer's
                    // horizontal position.
                    InsertIndex = e.GetPosition(container).Y > container.ActualHeight / 2 ? index + 1 : index;
                }
            }
        }

        public object Data { get { return DragInfo.Data; } }
        public DragInfo DragInfo { get; private set; }
        public UIElement VisualTarget { get; private set; }
        public IEnumerable TargetCollection { get; private set; }
        public object TargetItem { get; private set; }
        public int InsertIndex { get; private set; }
        public Point DropPosition { get; private set; }
        public DragDropEffects Effects { get; set; }
    }

    /// <summary>Moves the dragged items out of their list into the target list at the insert index.</summary>
    public class DefaultDropHandler : IDropTarget
    {
        /// <summary>
        /// This sets only Effects. The library's default handler also sets an insertion adorner
        /// that marks the drop position, and this stub has no adorners.
        /// </summary>
        public virtual void DragOver(IDropInfo dropInfo)
        {
            dropInfo.Effects = dropInfo.DragInfo != null && EditableList(dropInfo.TargetCollection) != null
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            IList target = EditableList(dropInfo.TargetCollection);
            if (dropInfo.DragInfo == null || target == null)
                return;
            IList source = EditableList(dropInfo.DragInfo.SourceCollection);
            int insertIndex = dropInfo.InsertIndex;
            List<object> items = dropInfo.DragInfo.SourceItems.ToList();
            if (source != null)
            {
                foreach (object item in items)
                {
                    int index = source.IndexOf(item);
                    if (index < 0)
                        continue;
                    if (source == target && index < insertIndex)
                        insertIndex--;
                    source.RemoveAt(index);
                }
            }
            foreach (object item in items)
                target.Insert(Math.Min(insertIndex++, target.Count), item);
        }

        private static IList EditableList(IEnumerable collection)
        {
            ICollectionView view = collection as ICollectionView;
            IList list = (view != null ? view.SourceCollection : collection) as IList;
            return list == null || list.IsReadOnly || list.IsFixedSize ? null : list;
        }
    }

    public static class DragDrop
    {
        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        private static readonly IDropTarget _defaultDropHandler = new DefaultDropHandler();
        private static Point _dragStart;
        private static DragInfo _pending;
        private static DragInfo _dragging;

        public static IDropTarget DefaultDropHandler { get { return _defaultDropHandler; } }

        public static bool GetIsDragSource(UIElement target) { return (bool)target.GetValue(IsDragSourceProperty); }

        public static void SetIsDragSource(UIElement target, bool value) { target.SetValue(IsDragSourceProperty, value); }

        public static bool GetIsDropTarget(UIElement target) { return (bool)target.GetValue(IsDropTargetProperty); }

        public static void SetIsDropTarget(UIElement target, bool value) { target.SetValue(IsDropTargetProperty, value); }

        public static IDropTarget GetDropHandler(UIElement target) { return (IDropTarget)target.GetValue(DropHandlerProperty); }

        public static void SetDropHandler(UIElement target, IDropTarget value) { target.SetValue(DropHandlerProperty, value); }

        /// <summary>The item container of an ItemsControl that holds the element, if any.</summary>
        internal static FrameworkElement ContainerAt(ItemsControl itemsControl, DependencyObject element)
        {
            while (element != null && !(element is Visual))
                element = LogicalTreeHelper.GetParent(element);
            return element == null ? null : ItemsControl.ContainerFromElement(itemsControl, element) as FrameworkElement;
        }

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= DragSource_MouseDown;
            element.PreviewMouseMove -= DragSource_MouseMove;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += DragSource_MouseDown;
                element.PreviewMouseMove += DragSource_MouseMove;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement element = (UIElement)d;
            element.AllowDrop = (bool)e.NewValue;
            element.PreviewDragOver -= DropTarget_DragOver;
            element.PreviewDrop -= DropTarget_Drop;
            if ((bool)e.NewValue)
            {
                element.PreviewDragOver += DropTarget_DragOver;
                element.PreviewDrop += DropTarget_Drop;
            }
        }

        private static void DragSource_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _pending = null;
            ItemsControl source = sender as ItemsControl;
            FrameworkElement container = source == null ? null : ContainerAt(source, e.OriginalSource as DependencyObject);
            if (container == null || e.ClickCount > 1)
                return;
            object item = source.ItemContainerGenerator.ItemFromContainer(container);
            if (item == DependencyProperty.UnsetValue)
                return;
            IList selected = source is MultiSelector ? ((MultiSelector)source).SelectedItems
                : source is ListBox ? ((ListBox)source).SelectedItems : null;
            List<object> items = selected != null && selected.Contains(item)
                ? source.Items.Cast<object>().Where(selected.Contains).ToList()
                : new List<object> { item };
            _pending = new DragInfo(source, source.ItemsSource ?? source.Items, items);
            _dragStart = e.GetPosition(source);
        }

        private static void DragSource_MouseMove(object sender, MouseEventArgs e)
        {
            if (_pending == null || e.LeftButton != MouseButtonState.Pressed || _pending.VisualSource != sender)
                return;
            Vector moved = e.GetPosition(_pending.VisualSource) - _dragStart;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            _dragging = _pending;
            _pending = null;
            try
            {
                System.Windows.DragDrop.DoDragDrop(_dragging.VisualSource, new DataObject(typeof(DragInfo), _dragging),
                    DragDropEffects.Move | DragDropEffects.Copy);
            }
            finally
            {
                _dragging = null;
            }
        }

        private static DropInfo MakeDropInfo(object sender, DragEventArgs e)
        {
            ItemsControl target = sender as ItemsControl;
            DragInfo dragInfo = e.Data.GetDataPresent(typeof(DragInfo)) ? (DragInfo)e.Data.GetData(typeof(DragInfo)) : _dragging;
            return target == null || dragInfo == null ? null : new DropInfo(dragInfo, target, e);
        }

        private static IDropTarget HandlerOf(object sender)
        {
            return GetDropHandler((UIElement)sender) ?? DefaultDropHandler;
        }

        private static void DropTarget_DragOver(object sender, DragEventArgs e)
        {
            DropInfo dropInfo = MakeDropInfo(sender, e);
            if (dropInfo != null)
            {
                HandlerOf(sender).DragOver(dropInfo);
                e.Effects = dropInfo.Effects;
            }
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private static void DropTarget_Drop(object sender, DragEventArgs e)
        {
            DropInfo dropInfo = MakeDropInfo(sender, e);
            if (dropInfo != null)
            {
                HandlerOf(sender).DragOver(dropInfo);
                if (dropInfo.Effects != DragDropEffects.None)
                    HandlerOf(sender).Drop(dropInfo);
                e.Effects = dropInfo.Effects;
            }
            e.Handled = true;
        }
    }
}
