/*
 * Lets the user reorder the ListBox of presets selected for merging by dragging them, and closes
 * itself with a result when the view model asks. On a left press over a list item, PointerPressed
 * records the candidate item, the press event and the start point. PointerMoved starts a drag
 * carrying the whole current selection once the pointer has moved more than the threshold, and
 * PointerReleased instead collapses a multi-selection to the pressed item. DragOver auto-scrolls
 * near the edges and places the drop indicator line, and Drop turns the pointer position into an
 * insertion index with CalculateDropTargetIndex before asking the view model to move the items and
 * reselect them. The drag fields are shared by these handlers and cleared by ResetDragState at
 * each new press and at each release.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.ReactiveUI;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using Avalonia.Layout;
using FCModHub.ViewModels;
using FCModHub.Models;
using ReactiveUI;
using Serilog;
using DispatcherPriority = Avalonia.Threading.DispatcherPriority;

namespace FCModHub.Views
{
    public partial class MergePresetsDialog : ReactiveWindow<MergePresetsViewModel>, IDisposable
    {
        /// <summary>
        /// Data item under the pointer at press time; on release it is the item a multi-selection
        /// collapses to.
        /// </summary>
        private PresetToMerge? _candidateDragItem;
        /// <summary>
        /// Press event kept so DoDragDrop can start from the original press, and so its modifier
        /// keys can be read again on release.
        /// </summary>
        private PointerPressedEventArgs? _initialPointerArgsForDrag;
        /// <summary>
        /// Press position in ListBox coordinates, compared against later move positions.
        /// </summary>
        private Point _dragStartMousePosition;
        /// <summary>
        /// True from a left press on an item until the threshold is passed or the button is
        /// released; gates the start of a drag.
        /// </summary>
        private bool _isReadyToDrag = false;
        /// <summary>
        /// Compared in squared form, so the limit is 25 square units.
        /// </summary>
        private const double DragThreshold = 5.0;
        private Border? _dropIndicatorLine;
        private ScrollViewer? _scrollViewer;
        private ListBox? _selectedPresetsListBox;
        /// <summary>
        /// Set by Dispose; the pointer move and release handlers return at once when it is true.
        /// </summary>
        private bool _disposed;

        public MergePresetsDialog()
        {
            InitializeComponent();
            
            // The close handler is registered on each activation and removed again through the
            // disposables on deactivation.
            this.WhenActivated(disposables =>
            {
                if (ViewModel != null)
                {
                    ViewModel.CloseDialogInteraction.RegisterHandler(interaction =>
                    {
                        // Closes the window with the interaction input as its result, then
                        // completes the interaction so the view model's awaiting side continues.
                        Close(interaction.Input);
                        interaction.SetOutput(Unit.Default);
                    }).DisposeWith(disposables);
                }
            });
            
            // Get reference to selected presets ListBox
            _selectedPresetsListBox = this.FindControl<ListBox>("SelectedPresetsListBox");
            if (_selectedPresetsListBox != null)
            {
                _selectedPresetsListBox.AddHandler(DragDrop.DragOverEvent, SelectedPresetsListBox_DragOver, RoutingStrategies.Bubble);
                _selectedPresetsListBox.AddHandler(DragDrop.DropEvent, SelectedPresetsListBox_Drop, RoutingStrategies.Bubble);
                _selectedPresetsListBox.AddHandler(DragDrop.DragLeaveEvent, SelectedPresetsListBox_DragLeave, RoutingStrategies.Bubble);
                // Press uses the tunnel phase so it runs before the item's own press handling,
                // which is what lets setting Handled below keep an existing multi-selection
                // intact.
                _selectedPresetsListBox.AddHandler(PointerPressedEvent, SelectedPresetsListBox_PointerPressed, RoutingStrategies.Tunnel);
                _selectedPresetsListBox.AddHandler(PointerMovedEvent, SelectedPresetsListBox_PointerMoved, RoutingStrategies.Bubble);
                _selectedPresetsListBox.AddHandler(PointerReleasedEvent, SelectedPresetsListBox_PointerReleased, RoutingStrategies.Bubble);
            }
            // May stay null; every later use checks it.
            _dropIndicatorLine = this.FindControl<Border>("DropIndicatorLine");
        }

        /// <summary>
        /// Clears all drag bookkeeping so a stale press cannot start a drag later.
        /// </summary>
        private void ResetDragState()
        {
            _isReadyToDrag = false;
            _candidateDragItem = null;
            _initialPointerArgsForDrag = null;
            _dragStartMousePosition = default;
        }

        private void SelectedPresetsListBox_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            ResetDragState();

            // Position and button state relative to the sender, the same space PointerMoved
            // measures in.
            var currentPointInListBox = e.GetCurrentPoint(sender as Control);
            if (!currentPointInListBox.Properties.IsLeftButtonPressed)
                return;

            if (sender is not ListBox listBox)
                return;

            if (listBox.DataContext is not MergePresetsViewModel)
                return;

            // Walks up the visual tree from the hit element to the nearest ListBoxItem, stopping
            // at the ListBox itself, so presses on empty space or a scrollbar never arm a drag.
            Visual? source = e.Source as Visual;
            ListBoxItem? sourceListBoxItem = null;
            while (source != null && source != listBox)
            {
                if (source is ListBoxItem item) 
                {
                    sourceListBoxItem = item;
                    break;
                }
                source = source.GetVisualParent();
            }
            if (sourceListBoxItem == null) 
                return;

            _candidateDragItem = sourceListBoxItem.DataContext as PresetToMerge;

            if (_candidateDragItem != null)
            {
                _initialPointerArgsForDrag = e;
                _dragStartMousePosition = currentPointInListBox.Position;
                _isReadyToDrag = true;
                
                // Left unhandled by default so the ListBox applies its normal click selection.
                e.Handled = false; 
                 
                 // Pressing an already-selected item inside a multi-selection without Ctrl or
                 // Shift is marked handled, so the ListBox keeps the group selected and the whole
                 // group can be dragged; if no drag follows, PointerReleased collapses the
                 // selection instead.
                 if (listBox.SelectedItems != null && listBox.SelectedItems.Count > 1 && listBox.SelectedItems.Contains(_candidateDragItem) && (e.KeyModifiers & KeyModifiers.Control) == 0 && (e.KeyModifiers & KeyModifiers.Shift) == 0)
                 {
                    e.Handled = true;
                 }
            }
        }

        /// <summary>
        /// Async so it can await DoDragDrop; the disposed check keeps a late move from touching the
        /// cleared fields.
        /// </summary>
        private async void SelectedPresetsListBox_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (_disposed || sender == null)
                return;

            if (_isReadyToDrag && _initialPointerArgsForDrag != null)
            {
                if (sender is not ListBox listBox) 
                    return;
                
                var currentPointList = e.GetCurrentPoint(listBox);
                // If the button is no longer down, the release was not seen here, so the pending
                // drag is dropped.
                if (!currentPointList.Properties.IsLeftButtonPressed)
                {
                    ResetDragState();
                    return;
                }
                var currentPosition = currentPointList.Position;
                var distance = currentPosition - _dragStartMousePosition;

                // Squared distance avoids a square root: a move of (3,4) gives 25, which is not
                // over 25 and does not start a drag, while (4,4) gives 32 and does.
                if (distance.X * distance.X + distance.Y * distance.Y > DragThreshold * DragThreshold)
                {
                    var pressArgsForDragInitiation = _initialPointerArgsForDrag;
                    // The flag is cleared before awaiting so move events arriving during the drag
                    // cannot start a second one.
                    _isReadyToDrag = false; 

                    List<PresetToMerge>? itemsToDrag = null;

                    // The whole current selection is dragged, not only the pressed item, and every
                    // selected entry is cast to PresetToMerge.
                    if (listBox.SelectedItems != null && listBox.SelectedItems.Count > 0)
                    {
                        itemsToDrag = listBox.SelectedItems.Cast<PresetToMerge>().ToList();
                    }

                    if (itemsToDrag != null && itemsToDrag.Any())
                    {
                        var dataObject = new DataObject();
                        // Stored under the full type name of List<PresetToMerge>, the same key
                        // DragOver and Drop look for.
                        dataObject.Set(typeof(List<PresetToMerge>).FullName!, itemsToDrag);
                        // Resumes only after the drop or cancel has completed.
                        await DragDrop.DoDragDrop(pressArgsForDragInitiation, dataObject, DragDropEffects.Move);
                    }

                    _initialPointerArgsForDrag = null; 
                }
            }
        }

        private void SelectedPresetsListBox_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_disposed || sender == null)
                return;

            if (_isReadyToDrag && _initialPointerArgsForDrag != null && _candidateDragItem != null)
            {
                if (sender is not ListBox listBox) return;
                // Modifiers come from the stored press event, not the release, so the press
                // decides the outcome.
                bool ctrlDown = (_initialPointerArgsForDrag.KeyModifiers & KeyModifiers.Control) != 0;
                bool shiftDown = (_initialPointerArgsForDrag.KeyModifiers & KeyModifiers.Shift) != 0;

                if (!ctrlDown && !shiftDown)
                {
                    // Applies the selection change deferred at press time: a plain click on one
                    // item of a multi-selection ends with only that item selected.
                    if (listBox.SelectedItems != null && listBox.SelectedItems.Count > 1 && listBox.SelectedItems.Contains(_candidateDragItem))
                    {
                        listBox.SelectedItems.Clear();
                        listBox.SelectedItems.Add(_candidateDragItem);
                    }
                }
            }

            // Runs on every release, including when no drag was armed.
            ResetDragState();
        }
        
        private void SelectedPresetsListBox_DragLeave(object? sender, DragEventArgs e)
        {
            if (_dropIndicatorLine != null)
            {
                _dropIndicatorLine.IsVisible = false;
            }
        }

        /// <summary>
        /// The indicator is hidden first and shown again only when a position is found, so it never
        /// lingers at an old spot.
        /// </summary>
        private void SelectedPresetsListBox_DragOver(object? sender, DragEventArgs e)
        {
            if (_dropIndicatorLine != null) 
                _dropIndicatorLine.IsVisible = false;

            // Accepts either a list of presets or a single preset; anything else falls through to
            // the None effect at the end.
            if (e.Data.Contains(typeof(List<PresetToMerge>).FullName!) || e.Data.Contains(typeof(PresetToMerge).FullName!))
            {
                if (sender is ListBox listBox && this.DataContext is MergePresetsViewModel vm)
                {
                    e.DragEffects = DragDropEffects.Move;

                    if (_scrollViewer == null)
                    {
                        // Looked up lazily once and cached; CalculateDropTargetIndex shares the
                        // same cached instance.
                        _scrollViewer = listBox.FindDescendantOfType<ScrollViewer>();
                    }

                    if (_scrollViewer != null)
                    {
                        double dropPositionInListBoxViewportY = e.GetPosition(listBox).Y;
                        double listBoxViewportHeight = listBox.Bounds.Height;
                        // Edge zone is 15 percent of the list height, capped at 30: a 100-high
                        // list gets 15, a 400-high list gets 30.
                        double scrollMargin = Math.Min(30.0, listBoxViewportHeight * 0.15);
                        // Each DragOver event inside the zone scrolls by 10, so scroll speed
                        // follows how often DragOver fires.
                        double scrollAmount = 10.0;

                        if (dropPositionInListBoxViewportY < scrollMargin)
                        {
                            if (_scrollViewer.Offset.Y > 0)
                            {
                                double newScrollY = Math.Max(0, _scrollViewer.Offset.Y - scrollAmount);
                                // The offset is only assigned when it would change by more than
                                // 0.001.
                                if (Math.Abs(newScrollY - _scrollViewer.Offset.Y) > 0.001)
                                {
                                    _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, newScrollY);
                                }
                            }
                        }
                        else if (dropPositionInListBoxViewportY > (listBoxViewportHeight - scrollMargin))
                        {
                            if (_scrollViewer.Offset.Y < _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height)
                            {
                                // Largest valid offset, clamped to 0 when the content is shorter
                                // than the viewport.
                                double maxScrollY = _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height;
                                if (maxScrollY < 0) maxScrollY = 0;

                                double newScrollY = Math.Min(maxScrollY, _scrollViewer.Offset.Y + scrollAmount);
                                if (Math.Abs(newScrollY - _scrollViewer.Offset.Y) > 0.001)
                                {
                                    _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, newScrollY);
                                }
                            }
                        }
                    }

                    if (_dropIndicatorLine != null)
                    {
                        var pointInListBox = e.GetPosition(listBox); 
                        double currentScrollOffset = _scrollViewer?.Offset.Y ?? 0;
                        double indicatorYInViewportForPositioning = -1;
                        bool foundPosition = false;

                        // Scans containers in order, converting each one's bounds by the scroll
                        // offset. The first item whose midpoint lies below the pointer puts the
                        // line at that item's top; otherwise the line follows the bottom of the
                        // last item passed. For items at 0-20 and 20-40 with no scroll and the
                        // pointer at 25, item 0 gives its bottom 20, and item 1 (midpoint 30)
                        // gives its top 20. Indexes without a ListBoxItem container are skipped.
                        for (int i = 0; i < listBox.ItemCount; i++)
                        {
                            if (listBox.ContainerFromIndex(i) is ListBoxItem itemContainer)
                            {
                                Rect itemBoundsInViewport = itemContainer.Bounds;
                                double itemTopInViewport = itemBoundsInViewport.Top - currentScrollOffset;
                                double itemBottomInViewport = itemBoundsInViewport.Bottom - currentScrollOffset;
                                double itemMidPointInViewport = itemTopInViewport + itemBoundsInViewport.Height / 2;

                                if (pointInListBox.Y < itemMidPointInViewport)
                                {
                                    indicatorYInViewportForPositioning = itemTopInViewport;
                                    foundPosition = true;
                                    break; 
                                }
                                else
                                {
                                    indicatorYInViewportForPositioning = itemBottomInViewport;
                                    foundPosition = true; 
                                }
                            }
                        }


                        // An empty list shows the line at the top while the pointer is within the
                        // list bounds.
                        if (!foundPosition && listBox.ItemCount == 0)
                        {
                            if (listBox.Bounds.Contains(pointInListBox))
                            {
                                indicatorYInViewportForPositioning = 0; 
                                foundPosition = true;
                            }
                        }

                        // Negative positions, such as an item scrolled above the viewport, hide
                        // the line; -0.5 allows for rounding near zero.
                        if (foundPosition && indicatorYInViewportForPositioning >= -0.5) 
                        {
                            // Centres the line on the boundary and clamps it into the list: a
                            // boundary at 20 with a 2-high line gives 19.
                            double indicatorY = indicatorYInViewportForPositioning - _dropIndicatorLine.Bounds.Height / 2;
                            
                            double containerMaxY = listBox.Bounds.Height - _dropIndicatorLine.Bounds.Height;
                            indicatorY = Math.Max(0, indicatorY);
                            double finalIndicatorY = Math.Min(indicatorY, containerMaxY);
                            finalIndicatorY = Math.Max(0, finalIndicatorY);

                            // Positioned through its top margin, relative to the top of its
                            // container.
                            _dropIndicatorLine.Margin = new Thickness(0, finalIndicatorY, 0, 0);
                            _dropIndicatorLine.IsVisible = true;
                        }
                        else
                        {
                            _dropIndicatorLine.IsVisible = false;
                        }
                    }
                    // Returning keeps the Move effect; only unaccepted data reaches the None
                    // below.
                    return; 
                }
            }
            e.DragEffects = DragDropEffects.None;
        }

        private void SelectedPresetsListBox_Drop(object? sender, DragEventArgs e)
        {
            // The indicator is hidden first, whatever the drop outcome.
            if (_dropIndicatorLine != null) _dropIndicatorLine.IsVisible = false;

            if (this.DataContext is not MergePresetsViewModel vm) return;
            if (sender is not ListBox listBox) return;

            Point dropPositionInListBox = e.GetPosition(listBox); 
            // Uses the same midpoint rule as the indicator, so the drop lands where the line was
            // shown.
            int targetIndex = CalculateDropTargetIndex(listBox, dropPositionInListBox, vm);

            object? droppedData = null;
            bool isList = false;

            // A list payload takes precedence over a single preset when both keys are present.
            if (e.Data.Contains(typeof(List<PresetToMerge>).FullName!))
            {
                droppedData = e.Data.Get(typeof(List<PresetToMerge>).FullName!);
                isList = true;
            }
            else if (e.Data.Contains(typeof(PresetToMerge).FullName!))
            {
                droppedData = e.Data.Get(typeof(PresetToMerge).FullName!);
            }

            if (droppedData == null)
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            if (targetIndex != -1) 
            {
                List<PresetToMerge>? movedItems = null;
                if (isList && droppedData is List<PresetToMerge> draggedItems && draggedItems.Any())
                {
                    // A copy of the dragged list is kept so the reselection below works from its
                    // own list.
                    movedItems = draggedItems.ToList(); 
                    vm.MovePresets(draggedItems, targetIndex);
                }
                else if (!isList && droppedData is PresetToMerge singleDraggedItem)
                {
                    movedItems = new List<PresetToMerge> { singleDraggedItem };
                    vm.MovePreset(singleDraggedItem, targetIndex);
                }

                if (movedItems != null && movedItems.Any())
                {
                    // After the move, the view model reselects the moved items so the group stays
                    // selected at its new place.
                    vm.SafelyUpdateSelectedItems(movedItems);
                }
            }
            e.DragEffects = DragDropEffects.None; 
        }
        
        /// <summary>
        /// Returns the insertion index for a drop at the given point, using the same midpoint scan
        /// as DragOver: with items at 0-20 and 20-40, Y 25 gives 1 and Y 45 gives 2, after the last
        /// item. Afterwards the result is clamped to between 0 and the view model's
        /// SelectedPresetsToMerge count, which can differ from the ListBox's ItemCount.
        /// </summary>
        private int CalculateDropTargetIndex(ListBox listBox, Point dropPositionInListBox, MergePresetsViewModel viewModel)
        {
            int foundTargetIndex = -1;
            if (_scrollViewer == null)
            {
                _scrollViewer = listBox.FindDescendantOfType<ScrollViewer>();
            }
            double currentScrollOffset = _scrollViewer?.Offset.Y ?? 0;

            for (int i = 0; i < listBox.ItemCount; i++)
            {
                if (listBox.ContainerFromIndex(i) is ListBoxItem listBoxItem)
                {
                    Rect itemBoundsInViewport = listBoxItem.Bounds; 
                    double itemTopInViewport = itemBoundsInViewport.Top - currentScrollOffset;
                    double itemMidPointInViewport = itemTopInViewport + (itemBoundsInViewport.Height / 2);

                    if (dropPositionInListBox.Y < itemMidPointInViewport)
                    {
                        foundTargetIndex = i;
                        break; 
                    }
                    else
                    {
                        foundTargetIndex = i + 1;
                    }
                }
            }

            if (listBox.ItemCount == 0) 
            {
                // An empty list maps a drop inside its bounds to index 0.
                if (listBox.Bounds.Contains(dropPositionInListBox)) 
                    foundTargetIndex = 0;
            }
            
            // When no container matched, a drop inside the list bounds appends at the end.
            if (foundTargetIndex == -1)
            {
                 if (listBox.Bounds.Contains(dropPositionInListBox))
                 {
                     foundTargetIndex = viewModel.SelectedPresetsToMerge.Count;
                 }
            }
            
            if (foundTargetIndex > viewModel.SelectedPresetsToMerge.Count)
            {
                foundTargetIndex = viewModel.SelectedPresetsToMerge.Count;
            }
            if (foundTargetIndex < 0)
            {
                foundTargetIndex = 0;
            }
            
            return foundTargetIndex;
        }

        /// <summary>
        /// Acts only once, and only when called with disposing true. It removes the six handlers
        /// added in the constructor, drops the cached control and drag references, and sets
        /// _disposed so a pending PointerMoved returns early.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                // Unsubscribe from events
                if (_selectedPresetsListBox != null)
                {
                    _selectedPresetsListBox.RemoveHandler(DragDrop.DragOverEvent, SelectedPresetsListBox_DragOver);
                    _selectedPresetsListBox.RemoveHandler(DragDrop.DropEvent, SelectedPresetsListBox_Drop);
                    _selectedPresetsListBox.RemoveHandler(DragDrop.DragLeaveEvent, SelectedPresetsListBox_DragLeave);
                    _selectedPresetsListBox.RemoveHandler(PointerPressedEvent, SelectedPresetsListBox_PointerPressed);
                    _selectedPresetsListBox.RemoveHandler(PointerMovedEvent, SelectedPresetsListBox_PointerMoved);
                    _selectedPresetsListBox.RemoveHandler(PointerReleasedEvent, SelectedPresetsListBox_PointerReleased);
                }

                _scrollViewer = null;
                _dropIndicatorLine = null;
                _selectedPresetsListBox = null;
                _candidateDragItem = null;
                _initialPointerArgsForDrag = null;

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Standard dispose pattern: tells the garbage collector no finalization is needed for
            // this instance.
            GC.SuppressFinalize(this);
        }
    }
}
