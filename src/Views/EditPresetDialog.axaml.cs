/*
 * Code-behind for the preset editing dialog, built on a ReactiveUI window. While the window is
 * active, it closes the window when the view model raises its close interaction. In the current
 * options list, a tunnelled left press records the item under the pointer and where the press
 * began. Moving past a small threshold starts a drag that carries the selected options. DragOver
 * scrolls near the edges and places an insertion line, and Drop turns the pointer position into an
 * index for the view model's move methods. A release with no drag instead collapses a
 * multi-selection to the pressed item. The shared drag fields are cleared by ResetDragState at
 * each press and release.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.ReactiveUI;
using Avalonia.VisualTree;
using FCModHub.Models;
using FCModHub.ViewModels;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;

// <!- This code is for the EditPresetDialog.
// It implements custom drag and drop functionality for reordering options within the selected options list box.
// It also handles the enter key press in the tag text box to update the option's tag without inserting a newline.-->

namespace FCModHub.Views;

public partial class EditPresetDialog : ReactiveWindow<EditPresetViewModel>, IDisposable
{
    #region Drag and Drop Fields
    /// <summary>
    /// Option whose container received the last left press; a release that ends no drag uses it to
    /// narrow the selection.
    /// </summary>
    private ModOptionViewModel? _candidateDragItem;
    /// <summary>
    /// Press event kept because DragDrop.DoDragDrop must be started from the pointer event that
    /// began the gesture.
    /// </summary>
    private PointerPressedEventArgs? _initialPointerArgsForDrag;
    /// <summary>
    /// Press position in list box coordinates, the origin for the drag threshold test.
    /// </summary>
    private Point _dragStartMousePosition;
    private bool _isReadyToDrag;
    /// <summary>
    /// Distance in device-independent pixels the pointer must travel before a drag begins; compared
    /// squared in PointerMoved.
    /// </summary>
    private const double DragThreshold = 5.0;

    /// <summary>
    /// Cached controls; Dispose sets all three to null.
    /// </summary>
    private Border? _dropIndicatorLine;
    private ScrollViewer? _scrollViewer;
    private ListBox? _currentOptionsListBox;
    /// <summary>
    /// Set only by Dispose(true); the pointer move and release handlers return early once it is
    /// set.
    /// </summary>
    private bool _disposed;
    #endregion

    public EditPresetDialog()
    {
        // Both resource sets are registered before InitializeComponent, so they already exist when
        // the markup is loaded.
        AddConverterResources();
        AddTemplateResources();
        InitializeComponent();

        // The handler runs on each activation, and the interaction registration is disposed with
        // that activation's disposables at deactivation.
        this.WhenActivated(disposables =>
        {
            // The close handler is registered only if the DataContext is the edit view model at
            // activation time.
            if (DataContext is EditPresetViewModel vm)
            {
                vm.CloseDialogInteraction.RegisterHandler(interaction =>
                {
                    // The interaction's input becomes the dialog result; SetOutput then completes
                    // the interaction for the view model side.
                    Close(interaction.Input);
                    interaction.SetOutput(Unit.Default);
                }).DisposeWith(disposables);
            }
        });

        // Initialize UI Elements
        _currentOptionsListBox = this.FindControl<ListBox>("CurrentOptionsListBox");
        // If no control named CurrentOptionsListBox exists, no drag handlers are attached and
        // reordering by drag is off.
        if (_currentOptionsListBox != null)
        {
            _currentOptionsListBox.AddHandler(DragDrop.DragOverEvent, CurrentOptionsListBox_DragOver, RoutingStrategies.Bubble);
            _currentOptionsListBox.AddHandler(DragDrop.DropEvent, CurrentOptionsListBox_Drop, RoutingStrategies.Bubble);
            _currentOptionsListBox.AddHandler(DragDrop.DragLeaveEvent, CurrentOptionsListBox_DragLeave, RoutingStrategies.Bubble);

            // The press handler is tunnelled so it runs before the item containers handle the
            // press and change the selection; move and release bubble.
            _currentOptionsListBox.AddHandler(PointerPressedEvent, CurrentOptionsListBox_PointerPressed, RoutingStrategies.Tunnel);
            _currentOptionsListBox.AddHandler(PointerMovedEvent, CurrentOptionsListBox_PointerMoved, RoutingStrategies.Bubble);
            _currentOptionsListBox.AddHandler(PointerReleasedEvent, CurrentOptionsListBox_PointerReleased, RoutingStrategies.Bubble);
        }
        _dropIndicatorLine = this.FindControl<Border>("DropIndicatorLine");
    }

    private void AvailableOptionsItem_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses on items whose DataContext is not a catalogue ModOption are ignored. A Ctrl or
        // Shift press is left to the list, since selecting here first would collapse the
        // selection it extends.
        if (sender is Control control && control.DataContext is ModOption pressedOption && e.KeyModifiers == KeyModifiers.None)
        {
            ViewModel!.SelectedAvailableOption = pressedOption;
        }

        // A right press toggles the details panel; opening it also sets it expanded, while closing
        // leaves the expanded flag as it was.
        if (e.GetCurrentPoint(sender as Control).Properties.IsRightButtonPressed)
        {
            if (DataContext is EditPresetViewModel vm)
            {
                // This re-selects the option even when a modifier is held, which the check above
                // skips, provided the sender is a Border.
                if (sender is Border border && border.DataContext is ModOption option)
                {
                    vm.SelectedAvailableOption = option;
                }

                if (vm.IsAvailableOptionsDetailsPanelVisible)
                {
                    vm.IsAvailableOptionsDetailsPanelVisible = false;
                }
                else
                {
                    vm.IsAvailableOptionsDetailsPanelVisible = true;
                    vm.IsAvailableOptionsDetailsPanelExpanded = true;
                }
            }
            // Handled here so the right press goes no further along its route.
            e.Handled = true;
        }
    }

    public void SeparatorLabelTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter || e.Key == Key.Return)
        {
            if (sender is TextBox textBox)
            {
                if (textBox.DataContext is ModOptionViewModel viewModel)
                {
                    // The option bound to this text box gets the box's text as its tag, with null
                    // text stored as an empty string.
                    viewModel.Tag = textBox.Text ?? string.Empty;
                }
            }
            // Runs the apply command only when the window's DataContext is the edit view model,
            // and only when the view model's SeparatorLabel is non-blank. The check reads
            // vm.SeparatorLabel, not the text box, so an empty or whitespace label skips the command.
            if (DataContext is EditPresetViewModel vm)
            {
                if (sender is TextBox && !string.IsNullOrWhiteSpace(vm.SeparatorLabel))
                {
                    vm.ApplySeparatorLabelCommand.Execute(null);
                }
            }
            e.Handled = true;
            // Moving focus to the options list takes it out of the text box once Enter has been
            // processed.
            _currentOptionsListBox?.Focus();
        }
    }

  
        /// <summary>
        /// Disarms any pending drag. It runs at the start of every press and at the end of every
        /// release, so a candidate from an earlier gesture cannot start a drag.
        /// </summary>
        private void ResetDragState()
        {
            _isReadyToDrag = false;
            _candidateDragItem = null;
            _initialPointerArgsForDrag = null;
            _dragStartMousePosition = default;
        }

        private void CurrentOptionsListBox_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            ResetDragState();
            var pointerPoint = e.GetCurrentPoint(sender as Control);
            if (!pointerPoint.Properties.IsLeftButtonPressed)
            {
                return;
            }

            // Presses are considered only when the list box's own DataContext is the edit view
            // model.
            if (!(sender is ListBox listBox && listBox.DataContext is EditPresetViewModel viewModel))
            {
                return;
            }

            // Walks up the visual tree from the element that was hit toward the list box to find
            // the item container. A press on empty space or on the scroll bar finds none and arms
            // no drag.
            Visual? originalSource = e.Source as Visual;
            ListBoxItem? clickedListBoxItem = null;
            while (originalSource != null && originalSource != listBox)
            {
                if (originalSource is ListBoxItem foundItem)
                {
                    clickedListBoxItem = foundItem;
                    break;
                }
                originalSource = originalSource.GetVisualParent();
            }

            if (clickedListBoxItem?.DataContext is ModOptionViewModel itemData)
            {
                _candidateDragItem = itemData;
                _initialPointerArgsForDrag = e;
                _dragStartMousePosition = pointerPoint.Position;
                _isReadyToDrag = true;

                // Left unhandled by default so the list box still applies its normal click
                // selection.
                e.Handled = false;

                // Pressing an item that is already part of a multi-selection, with neither Ctrl
                // nor Shift held, is marked handled. This stops the list from collapsing the
                // selection, so the whole selection can be dragged. If no drag follows,
                // PointerReleased collapses it instead.
                if (listBox.SelectedItems != null && listBox.SelectedItems.Count > 1 && listBox.SelectedItems.Contains(itemData))
                {
                    if ((e.KeyModifiers & KeyModifiers.Control) == 0 && (e.KeyModifiers & KeyModifiers.Shift) == 0)
                    {
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// async void because it awaits DoDragDrop; later move events during the drag see
        /// _isReadyToDrag false and do nothing.
        /// </summary>
        private async void CurrentOptionsListBox_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (_disposed) return;
            if (sender == null) return;

            if (_isReadyToDrag && _initialPointerArgsForDrag != null)
            {
                if (sender is ListBox listBox)
                {
                    var currentPoint = e.GetCurrentPoint(listBox);
                    // If the left button is no longer down, for example because it was released
                    // where this list did not see it, the armed drag is dropped.
                    if (!currentPoint.Properties.IsLeftButtonPressed)
                    {
                        ResetDragState();
                        return;
                    }

                    // Squared distance against the squared threshold avoids a square root. A move
                    // of (3, 4) gives 25, which is not above 25, so no drag starts; (4, 4) gives
                    // 32 and starts one.
                    Point delta = currentPoint.Position - _dragStartMousePosition;
                    if (delta.X * delta.X + delta.Y * delta.Y > DragThreshold * DragThreshold)
                    {
                        var initialArgsForDrag = _initialPointerArgsForDrag;
                        // Cleared before the await so that no second drag can start while this one
                        // runs.
                        _isReadyToDrag = false;

                        List<ModOptionViewModel>? optionsToDrag = null;
                        if (listBox.SelectedItems != null && listBox.SelectedItems.Count > 0)
                        {
                            // The payload is the whole current selection, not only the pressed
                            // option.
                            optionsToDrag = listBox.SelectedItems.Cast<ModOptionViewModel>().ToList();
                        }

                        if (optionsToDrag != null && optionsToDrag.Any())
                        {
                            DataObject data = new DataObject();
                            // Stored under the list type's full name, which is the format key that
                            // DragOver and Drop look for.
                            data.Set(typeof(List<ModOptionViewModel>).FullName!, optionsToDrag);

                            await DragDrop.DoDragDrop(initialArgsForDrag, data, DragDropEffects.Move);
                        }
                        // After a drag the release handler finds _isReadyToDrag false, so it
                        // leaves the selection unchanged.
                        _initialPointerArgsForDrag = null;
                    }
                }
            }
        }

        private void CurrentOptionsListBox_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (_disposed) return;
            if (sender == null) return;

            // Only a press that armed a drag and never turned into one reaches the selection
            // change below.
            if (_isReadyToDrag && _initialPointerArgsForDrag != null && _candidateDragItem != null)
            {
                if (sender is ListBox listBox)
                {
                    // Modifiers are read from the stored press event, matching the test that
                    // deferred the selection change at press time.
                    bool wasControlPressedOnPress = (_initialPointerArgsForDrag.KeyModifiers & KeyModifiers.Control) != 0;
                    bool wasShiftPressedOnPress = (_initialPointerArgsForDrag.KeyModifiers & KeyModifiers.Shift) != 0;

                    if (!wasControlPressedOnPress && !wasShiftPressedOnPress)
                    {
                        // Completes the deferred click: a plain press inside a multi-selection
                        // ends with only the pressed option selected.
                        if (listBox.SelectedItems != null && listBox.SelectedItems.Count > 1 && listBox.SelectedItems.Contains(_candidateDragItem))
                        {
                            listBox.SelectedItems.Clear();
                            listBox.SelectedItems.Add(_candidateDragItem);
                        }
                    }
                }
            }
            ResetDragState();
        }

        private void CurrentOptionsListBox_DragLeave(object? sender, DragEventArgs e)
        {
            if (_dropIndicatorLine != null) _dropIndicatorLine.IsVisible = false;
        }

        private void CurrentOptionsListBox_DragOver(object? sender, DragEventArgs e)
        {
            // Hidden first so every early return below leaves the line hidden.
            if (_dropIndicatorLine != null) _dropIndicatorLine.IsVisible = false;

            // Accepted payloads are a list of options or a single option, each keyed by its type's
            // full name.
            if (!e.Data.Contains(typeof(List<ModOptionViewModel>).FullName!) && !e.Data.Contains(typeof(ModOptionViewModel).FullName!))
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            // This checks the window's DataContext, not the list box's, unlike the press handler.
            if (!(sender is ListBox listBox && DataContext is EditPresetViewModel viewModel))
            {
                e.DragEffects = DragDropEffects.None;
                return;
            }

            e.DragEffects = DragDropEffects.Move;

            // The list's ScrollViewer is looked up once and cached for later DragOver and Drop
            // calls.
            if (_scrollViewer == null)
            {
                _scrollViewer = listBox.FindDescendantOfType<ScrollViewer>(false);
            }

            if (_scrollViewer != null)
            {
                double mouseYInListBox = e.GetPosition(listBox).Y;
                double listBoxHeight = listBox.Bounds.Height;
                // The auto-scroll band is 15% of the list height, capped at 30. A 400-high list
                // gets min(30, 60) = 30; a 100-high list gets 15.
                double edgeSize = Math.Min(30, listBoxHeight * 0.15);
                double scrollSpeed = 10;

                // Each DragOver event inside the top band scrolls up by 10, but never below offset
                // 0.
                if (mouseYInListBox < edgeSize && _scrollViewer.Offset.Y > 0)
                {
                    double newOffsetY = Math.Max(0, _scrollViewer.Offset.Y - scrollSpeed);
                    if (Math.Abs(newOffsetY - _scrollViewer.Offset.Y) > 0.001) _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, newOffsetY);
                }
                else if (mouseYInListBox > listBoxHeight - edgeSize && _scrollViewer.Offset.Y < _scrollViewer.Extent.Height - _scrollViewer.Viewport.Height)
                {
                    // The maximum offset is extent minus viewport, floored at 0. With extent 1000
                    // and viewport 400 the maximum is 600, so an offset of 595 moves to min(600,
                    // 605) = 600.
                    double maxScrollableY = (_scrollViewer.Extent.Height - _scrollViewer.Viewport.Height);
                    if (maxScrollableY < 0) maxScrollableY = 0;
                    double newOffsetY = Math.Min(maxScrollableY, _scrollViewer.Offset.Y + scrollSpeed);
                    if (Math.Abs(newOffsetY - _scrollViewer.Offset.Y) > 0.001) _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, newOffsetY);
                }
            }

            if (_dropIndicatorLine == null) return;
            Point dropPositionInListBox = e.GetPosition(listBox);
            double effectiveScrollOffsetY = _scrollViewer?.Offset.Y ?? 0;

            // -1 marks that no line position has been found yet.
            double lineY = -1;
            bool indicatorTargetFound = false;

            // Item bounds are shifted by the scroll offset into list-visible coordinates. Indexes
            // with no realized container are skipped.
            for (int i = 0; i < listBox.ItemCount; i++)
            {
                if (listBox.ContainerFromIndex(i) is ListBoxItem item)
                {
                    Rect itemRectRelativeToScrollableContent = item.Bounds;
                    double itemTopViewRelative = itemRectRelativeToScrollableContent.Top - effectiveScrollOffsetY;
                    double itemBottomViewRelative = itemRectRelativeToScrollableContent.Bottom - effectiveScrollOffsetY;
                    double itemMidYViewRelative = itemTopViewRelative + itemRectRelativeToScrollableContent.Height / 2;

                    // Above an item's midpoint the line goes at that item's top and the search
                    // stops; otherwise it goes at the item's bottom and the search continues. With
                    // items at 0–20 and 20–40 and pointer y 25, item 0's midpoint 10 gives 20,
                    // then item 1's midpoint 30 stops at its top, 20.
                    if (dropPositionInListBox.Y < itemMidYViewRelative) { lineY = itemTopViewRelative; indicatorTargetFound = true; break; }
                    else { lineY = itemBottomViewRelative; indicatorTargetFound = true; }
                }
            }
            // For an empty list, a pointer within the list's bounds puts the line at the top.
            if (!indicatorTargetFound && listBox.ItemCount == 0)
            {
                if (listBox.Bounds.Contains(dropPositionInListBox)) { lineY = 0; indicatorTargetFound = true; }
            }

            // A position above the visible top, such as the top of an item scrolled partly out of
            // view, leaves the line hidden.
            if (indicatorTargetFound && lineY >= -0.5)
            {
                double yAdjusted = lineY - _dropIndicatorLine.Bounds.Height / 2;
                double maxPossibleYForLineCenter = listBox.Bounds.Height - _dropIndicatorLine.Bounds.Height;
                yAdjusted = Math.Max(0, yAdjusted);
                double finalYClampedToMaxVisible = Math.Min(yAdjusted, maxPossibleYForLineCenter);
                double finalYAbsoluteClamp = Math.Max(0, finalYClampedToMaxVisible);
                _dropIndicatorLine.Margin = new Thickness(0, finalYAbsoluteClamp, 0, 0);
                _dropIndicatorLine.IsVisible = true;
            }
            else
            {
                _dropIndicatorLine.IsVisible = false;
            }
        }

        private void CurrentOptionsListBox_Drop(object? sender, DragEventArgs e)
        {
            if (_dropIndicatorLine != null) _dropIndicatorLine.IsVisible = false;

            if (!(DataContext is EditPresetViewModel viewModel)) { return; }
            if (!(sender is ListBox listBox)) { return; }

            Point dropPositionRelativeToListBox = e.GetPosition(listBox);
            // The index comes from the same midpoint rule DragOver uses for the line, so a drop
            // lands where the line was shown.
            int dropTargetIndex = CalculateDropTargetIndex(listBox, dropPositionRelativeToListBox, viewModel);
            object? droppedDataPayload = null;
            bool draggedDataIsCollection = false;

            // The list payload is checked first, so a data object holding both formats is moved as
            // a collection.
            if (e.Data.Contains(typeof(List<ModOptionViewModel>).FullName!))
            {
                droppedDataPayload = e.Data.Get(typeof(List<ModOptionViewModel>).FullName!);
                draggedDataIsCollection = true;
            }
            else if (e.Data.Contains(typeof(ModOptionViewModel).FullName!))
            {
                droppedDataPayload = e.Data.Get(typeof(ModOptionViewModel).FullName!);
            }

            if (droppedDataPayload == null) { e.DragEffects = DragDropEffects.None; return; }

            if (dropTargetIndex != -1)
            {
                List<ModOptionViewModel>? actuallyMovedItems = null;

                if (draggedDataIsCollection && droppedDataPayload is List<ModOptionViewModel> draggedOptionsCollection && draggedOptionsCollection.Any())
                {
                    // A copy of the dragged list is taken before the move call, and that copy is
                    // what is reselected afterwards.
                    actuallyMovedItems = draggedOptionsCollection.ToList();
                    viewModel.MoveOptions(draggedOptionsCollection, dropTargetIndex);
                }
                else if (!draggedDataIsCollection && droppedDataPayload is ModOptionViewModel singleDraggedOption)
                {
                    actuallyMovedItems = new List<ModOptionViewModel> { singleDraggedOption };
                    viewModel.MoveOption(singleDraggedOption, dropTargetIndex);
                }

                if (actuallyMovedItems != null && actuallyMovedItems.Any())
                {
                    viewModel.SafelyUpdateSelectedItems(actuallyMovedItems);
                }
            }
            e.DragEffects = DragDropEffects.None;
        }

        /// <summary>
        /// Returns an insertion index in the range 0 to CurrentPresetOptions.Count. It is the first
        /// realized item whose midpoint lies below the pointer, or one past the last realized item.
        /// With three items 20 high, no scrolling and pointer y 45, the midpoints 10, 30 and 50
        /// give index 2.
        /// </summary>
        private int CalculateDropTargetIndex(ListBox listBox, Point dropPositionInListBox, EditPresetViewModel viewModel)
        {
            int dropTargetIndex = -1;
            if (_scrollViewer == null)
            {
                _scrollViewer = listBox.FindDescendantOfType<ScrollViewer>(false);
            }
            double effectiveScrollOffsetY = _scrollViewer?.Offset.Y ?? 0;

            for (int i = 0; i < listBox.ItemCount; i++)
            {
                if (listBox.ContainerFromIndex(i) is ListBoxItem item)
                {
                    Rect itemRect = item.Bounds;
                    double itemMidYInDocumentSpace = itemRect.Top - effectiveScrollOffsetY + itemRect.Height / 2;

                    if (dropPositionInListBox.Y < itemMidYInDocumentSpace) { dropTargetIndex = i; break; }
                    else { dropTargetIndex = i + 1; }
                }
            }
            if (listBox.ItemCount == 0) { if (listBox.Bounds.Contains(dropPositionInListBox)) { dropTargetIndex = 0; } }
            // If no realized container set an index and the pointer is within the list's bounds,
            // the options are appended at the end.
            if (dropTargetIndex == -1) { if (listBox.Bounds.Contains(dropPositionInListBox)) { dropTargetIndex = viewModel.CurrentPresetOptions.Count; } }

            // Clamping maps any remaining -1 to 0, so a pointer outside the bounds with no
            // realized items inserts at the front.
            if (dropTargetIndex > viewModel.CurrentPresetOptions.Count) { dropTargetIndex = viewModel.CurrentPresetOptions.Count; }
            if (dropTargetIndex < 0) { dropTargetIndex = 0; }

            return dropTargetIndex;
        }

        // <!-- Dispose resources -->
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing. Dispose(false) neither detaches handlers nor sets
            // _disposed.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Unsubscribe from events
                    if (_currentOptionsListBox != null)
                    {
                        // Removes the six handlers added in the constructor, using the same
                        // delegates.
                        _currentOptionsListBox.RemoveHandler(DragDrop.DragOverEvent, CurrentOptionsListBox_DragOver);
                        _currentOptionsListBox.RemoveHandler(DragDrop.DropEvent, CurrentOptionsListBox_Drop);
                        _currentOptionsListBox.RemoveHandler(DragDrop.DragLeaveEvent, CurrentOptionsListBox_DragLeave);
                        _currentOptionsListBox.RemoveHandler(PointerPressedEvent, CurrentOptionsListBox_PointerPressed);
                        _currentOptionsListBox.RemoveHandler(PointerMovedEvent, CurrentOptionsListBox_PointerMoved);
                        _currentOptionsListBox.RemoveHandler(PointerReleasedEvent, CurrentOptionsListBox_PointerReleased);
                    }

                    // Clear references

                    _scrollViewer = null;
                    _dropIndicatorLine = null;
                    _currentOptionsListBox = null;
                    _candidateDragItem = null;
                    _initialPointerArgsForDrag = null;

                    _disposed = true;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Calls GC.SuppressFinalize after the managed cleanup.
            GC.SuppressFinalize(this);
        }
    }
