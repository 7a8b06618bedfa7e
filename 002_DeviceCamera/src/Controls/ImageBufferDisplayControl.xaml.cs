/*
 * Code-behind for an image view that shows a view model's image on a pannable, zoomable canvas
 * carrying overlay and photomanipulation paths. Setting the DataContext binds it to an
 * ImageBufferDisplayViewModel, subscribes to its change events and adds checkable overlay items to
 * the context menu; later view model changes redraw the canvas transform, the stroke widths and
 * the photomanipulation shape. Left-dragging the canvas pans, the wheel zooms about the cursor and
 * a plain left click switches view, while dragging the photomanipulation path moves the region. A
 * right-click records the image position that the position and region menu items later act on.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;

using DeviceCamera.Mvvm;

namespace DeviceCamera.Controls
{
    public partial class ImageBufferDisplayControl : UserControl
    {
        private const double PathStrokeThickness = 2.0; // In pixels
        private const double MaxPositionUpdateDistance = 500.0; // In μm

        /// <summary>
        /// A drag is in progress exactly while the canvas holds mouse capture, which StartImageDrag
        /// takes and the left button release gives up.
        /// </summary>
        private bool IsDraggingImage => ImageCanvas.IsMouseCaptured;
        /// <summary>
        /// Offset of the view and screen-space mouse position when the drag began; each move
        /// computes the new offset from these, not from the previous move.
        /// </summary>
        private Point dragStartOffset;
        private Point dragStartPosition;
        /// <summary>
        /// Set once the mouse actually moves during a drag, so the button release can tell a pan
        /// from a click.
        /// </summary>
        private bool hasDragged;

        /// <summary>
        /// Region path offset and image-space mouse position when a region drag began;
        /// photomanipulationDragged is true from press to release of that drag.
        /// </summary>
        private Point photomanipulationOrigin;
        private Point photomanipulationStart;
        private bool photomanipulationDragged;

        /// <summary>
        /// Image position of the last right click; the add, update and region menu items act on
        /// this point rather than on where the mouse is when they are clicked.
        /// </summary>
        private Point rightMouseDownPosition;
        /// <summary>
        /// contextMenuOpened tracks the menu's open state; contextMenuWasOpened records at a left
        /// press whether that press only closed the menu, so its release does not switch view.
        /// </summary>
        private bool contextMenuOpened;
        private bool contextMenuWasOpened;
        /// <summary>
        /// Checkable overlay items added from the view model, kept so their path data can be
        /// combined and their enabled state set.
        /// </summary>
        private List<MenuItem> overlayMenuItems = new List<MenuItem>();

        private ImageBufferDisplayViewModel viewModel;
        /// <summary>
        /// Name of the nearby position found at the last right click, or null when none was near
        /// enough; read by the update menu item.
        /// </summary>
        private string positionToUpdate;

        // Stored as class instances instead of constructed on-the-fly to save a bit of time
        private SolidColorBrush photomanOnImageBrush = new SolidColorBrush(Colors.Yellow);
        /// <summary>
        /// Stroke for a region that is not active; an active region is drawn with the yellow brush
        /// above.
        /// </summary>
        private SolidColorBrush PhotomanOffImageBrush = new SolidColorBrush(Colors.White);

        public ImageBufferDisplayControl()
        {
            InitializeComponent();

            // All view model wiring waits for the DataContext, since the control has no view model
            // when constructed.
            DataContextChanged += This_DataContextChanged;
        }

        /// <summary>
        /// Records where the drag starts in container coordinates and the current view offset, then
        /// captures the mouse so moves and the release still arrive when the pointer leaves the
        /// canvas.
        /// </summary>
        private void StartImageDrag(Point mousePosition)
        {
            dragStartPosition = mousePosition;
            dragStartOffset.X = viewModel.ViewTransform.OffsetX;
            dragStartOffset.Y = viewModel.ViewTransform.OffsetY;

            ImageCanvas.CaptureMouse();
        }

        /// <summary>
        /// Coordinates relative to the canvas, which carries the view transform, so the result is
        /// in image pixels whatever the zoom and pan.
        /// </summary>
        private Point GetMouseImagePosition(MouseEventArgs e)
        {
            return e.GetPosition(ImageCanvas);
        }

        /// <summary>
        /// Coordinates relative to the untransformed container, used for panning so the measured
        /// movement is not altered by the offset it changes.
        /// </summary>
        private Point GetMouseScreenPosition(MouseEventArgs e)
        {
            return e.GetPosition(ImageContainer);
        }

        private void UpdatePhotomanipulation()
        {
            // We don't update the photomanipulation region when dragging, so that moving the mouse slightly past it doesn't make it reset
            if (photomanipulationDragged)
            {
                return;
            }

            // Without a region or metadata the path is hidden; otherwise the default shape is a
            // 20×20 square centred on the origin, running from -10 to +10.
            if (viewModel.PhotomanipulationRegion != null && viewModel.Metadata != null)
            {
                string pathData = "M -10 -10 l 20 0 l 0 20 l -20 0 Z";
                double rotation = 0;

                if (viewModel.PhotomanipulationRegion.Type == OverlayRegionType.Line)
                {
                    double lineLength = viewModel.PhotomanipulationRegion.Width;
                    rotation = viewModel.PhotomanipulationRegion.Rotation;

                    string scalex = lineLength.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    string halfWidth = (lineLength / 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Line region: a segment of the given width centred on the origin with a
                    // triangle at each end, e.g. width 100 runs from -50 to +50. Path markup
                    // takes invariant numbers.
                    pathData = "M 0 0 l -" + halfWidth + " 0 l -20 -10 l 0 20 l 20 -10 l " + scalex + " 0 l 20 10 l 0 -20 l -20 10 Z";
                }

                PhotomanipulationPath.Data = Geometry.Parse(pathData);

                PhotomanipulationPath.Visibility = Visibility.Visible;
                PhotomanipulationPath.Stroke = viewModel.PhotomanipulationRegion.Active ? photomanOnImageBrush : PhotomanOffImageBrush;

                // Moves the shape to the region's offset and rotates it by Rotation degrees about
                // that same point, so the rotation never shifts its position.
                var transform = new Matrix();

                transform.OffsetX = (double)(viewModel.PhotomanipulationRegion.OffsetX);
                transform.OffsetY = (double)(viewModel.PhotomanipulationRegion.OffsetY);

                transform.RotateAt(rotation, transform.OffsetX, transform.OffsetY);

                PhotomanipulationPath.RenderTransform = new MatrixTransform(transform);
            }
            else
            {
                PhotomanipulationPath.Visibility = Visibility.Hidden;
            }
        }

        private void This_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext == null)
            {
                return;
            }

            // The cast throws if the DataContext is some other type.
            viewModel = (ImageBufferDisplayViewModel)this.DataContext;

            viewModel.PropertyChanged += ImageBufferViewModel_PropertyChanged;
            viewModel.ViewTransform.PropertyChanged += ViewTransform_PropertyChanged;

            // A separator is added only when there are overlays, splitting them from the fixed
            // menu items.
            if (viewModel.Overlays.Count > 0)
            {
                ImageContextMenu.Items.Add(new Separator());
            }

            // Each overlay entry supplies its menu text at index 0 and its path markup at index 1;
            // the markup rides in Tag until the item is checked.
            foreach (var menuItemData in viewModel.Overlays)
            {
                var menuItem = new MenuItem();
                menuItem.Header = menuItemData[0];
                menuItem.Tag = menuItemData[1];
                menuItem.IsCheckable = true;
                menuItem.Click += OverlayMenuItem_Click;

                ImageContextMenu.Items.Insert(ImageContextMenu.Items.Count, menuItem);
                overlayMenuItems.Add(menuItem);
            }
        }

        private void ImageBufferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PhotomanipulationRegion")
            {
                UpdatePhotomanipulation();
            }
        }

        private void ViewTransform_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Transform")
            {
                // Canvas placement follows the view model's matrix, so the image and every path on
                // the canvas pan and zoom together.
                ImageCanvas.RenderTransform = new MatrixTransform(viewModel.ViewTransform.Transform);
            }
            else if (e.PropertyName == "Zoom")
            {
                // Thickness is divided by zoom to keep a constant on-screen width under the zoomed
                // transform, e.g. at zoom 4 it becomes 0.5 so the scaled stroke is still 2 pixels.
                OverlayPath.StrokeThickness = PathStrokeThickness / viewModel.ViewTransform.Zoom;
                PhotomanipulationPath.StrokeThickness = PathStrokeThickness / viewModel.ViewTransform.Zoom;
            }
            else if (e.PropertyName == "ImageSize")
            {
                // It's safer if the size of the overlay canvas (1x1) is not the size of the "usable" image area.
                // We don't want to hit-test zero-size dummy images while creating a photomanipulation region, for instance.
                // This ImageSize property helps with that
                if (viewModel.ViewTransform.ImageSize != null)
                {
                    // Translates the overlay path to the image centre, e.g. a 1024×768 image puts
                    // its origin at (512, 384).
                    OverlayPath.RenderTransform = new MatrixTransform(new Matrix(1, 0, 0, 1, viewModel.ViewTransform.ImageSize.Item1 / 2, viewModel.ViewTransform.ImageSize.Item2 / 2));
                }
                else
                {
                    OverlayPath.Visibility = Visibility.Hidden;
                    PhotomanipulationPath.Visibility = Visibility.Hidden;
                }
            }
        }

        private void ImageContainer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizes are truncated to whole pixels; the null check covers resize events before a
            // DataContext is set.
            viewModel?.ViewTransform.UpdateCanvasSize((int)e.NewSize.Width, (int)e.NewSize.Height);
        }

        private void ImageContainer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Zoom steps by a factor of 1.1 per wheel event in either direction, clamped to the
            // range 0.1 to 10.
            var mousePosition = GetMouseImagePosition(e);

            double newZoom;
            if (e.Delta > 0)
            {
                newZoom = Math.Min(viewModel.ViewTransform.Zoom * 1.1, 10.0);
            }
            else
            {
                newZoom = Math.Max(viewModel.ViewTransform.Zoom / 1.1, 0.1);
            }

            // Changes the offset by the image point times the zoom change, which keeps offset +
            // zoom × point fixed so the pixel under the cursor stays put; e.g. zoom 1 → 1.1 at
            // image x 100 with offset 0 gives offset -10, and -10 + 110 = 100.
            double newOffsetX = viewModel.ViewTransform.OffsetX - (mousePosition.X * newZoom - mousePosition.X * viewModel.ViewTransform.Zoom);
            double newOffsetY = viewModel.ViewTransform.OffsetY - (mousePosition.Y * newZoom - mousePosition.Y * viewModel.ViewTransform.Zoom);

            viewModel.ViewTransform.SetTransform(newZoom, newOffsetX, newOffsetY);

            // Continue dragging so it's as if we were holding the mouse at the same position relative to the image
            if (IsDraggingImage)
            {
                // Restarting from the current container position and new offset keeps the
                // following move deltas from jumping after the zoom changed the offset.
                StartImageDrag(GetMouseScreenPosition(e));
            }
        }

        private void ImageContainer_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            rightMouseDownPosition = GetMouseImagePosition(e);

            // A click outside the image's pixel range disables the position items and hides the
            // region submenu, since there is no image point to act on.
            if (rightMouseDownPosition.X < 0 || rightMouseDownPosition.Y < 0 ||
                    rightMouseDownPosition.X >= viewModel.Image.ImageWidth || rightMouseDownPosition.Y >= viewModel.Image.ImageHeight)
            {
                UpdatePositionMenuItem.Header = "Update position";
                UpdatePositionMenuItem.IsEnabled = false;
                AddNewPositionMenuItem.IsEnabled = false;

                PhotomanipulationSeparator.Visibility = Visibility.Collapsed;
                PhotomanipulationMenuItem.Visibility = Visibility.Collapsed;

                return;
            }

            AddNewPositionMenuItem.IsEnabled = true;
            foreach (var item in overlayMenuItems)
            {
                item.IsEnabled = true;
            }

            double distToPosition;
            // The view model returns the closest position's name and its distance; only a match
            // under 500 μm can be updated, and its distance is shown rounded to one decimal, e.g.
            // 12.34 becomes "12.3μm away".
            var positionName = viewModel.GetPositionToUpdate(rightMouseDownPosition.X, rightMouseDownPosition.Y, out distToPosition);
            if (positionName != null && distToPosition < MaxPositionUpdateDistance)
            {
                positionToUpdate = positionName;

                if (distToPosition != 0)
                {
                    UpdatePositionMenuItem.Header = "Update '" + positionName + "' (" + Math.Round(distToPosition, 1) + "μm away)";
                }
                else
                {
                    UpdatePositionMenuItem.Header = "Update '" + positionName + "'";
                }

                UpdatePositionMenuItem.IsEnabled = true;
            }
            else
            {
                positionToUpdate = null;

                UpdatePositionMenuItem.Header = "Update position";
                UpdatePositionMenuItem.IsEnabled = false;
            }

            // The submenu is rebuilt on every right click: one item per region name with the name
            // as Tag, plus a Disable item whose null Tag PhotomanRegionMenuItem_Click treats as
            // disable.
            var photomanRegions = viewModel.PhotomanipulationRegions;
            if (photomanRegions != null && photomanRegions.Count > 0)
            {
                PhotomanipulationMenuItem.Items.Clear();
                foreach (var regionName in photomanRegions)
                {
                    var item = new MenuItem() { Header = regionName, Tag = regionName };
                    item.Click += PhotomanRegionMenuItem_Click;
                    PhotomanipulationMenuItem.Items.Add(item);
                }
                var disableItem = new MenuItem() { Header = "Disable", Tag = null };
                disableItem.Click += PhotomanRegionMenuItem_Click;
                PhotomanipulationMenuItem.Items.Add(disableItem);

                PhotomanipulationSeparator.Visibility = Visibility.Visible;
                PhotomanipulationMenuItem.Visibility = Visibility.Visible;
            }
            else
            {
                PhotomanipulationSeparator.Visibility = Visibility.Collapsed;
                PhotomanipulationMenuItem.Visibility = Visibility.Collapsed;
            }
        }

        private void ImageCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Context menu might be opened while mouse is still "down" from the right-click, causing a "click"
            // to happen when the context menu is closed from the left click on the context menu.
            if (contextMenuOpened)
            {
                // Do not start a drag, we're just closing the menu
                contextMenuWasOpened = true;
            }
            else
            {
                contextMenuWasOpened = false;
            }

            // A second press during an existing drag does not restart it, so its start point stays
            // unchanged.
            if (IsDraggingImage)
            {
                return;
            }

            StartImageDrag(GetMouseScreenPosition(e));
        }

        private void ImageCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (IsDraggingImage)
            {
                var mousePosition = GetMouseScreenPosition(e);

                // Mouse also generates move events when we don't move it...
                if (mousePosition.X != dragStartPosition.X || mousePosition.Y != dragStartPosition.Y)
                {
                    // New offset = offset at drag start + total mouse movement since then, e.g.
                    // start offset 50 and a 20 pixel move to the right gives 70.
                    double newOffsetX = dragStartOffset.X + (mousePosition.X - dragStartPosition.X);
                    double newOffsetY = dragStartOffset.Y + (mousePosition.Y - dragStartPosition.Y);
                    viewModel.ViewTransform.SetTransform(viewModel.ViewTransform.Zoom, newOffsetX, newOffsetY);
                    hasDragged = true;
                    return;
                }
            }

            // Reached when not dragging or when the mouse has not moved, so the readout is shown
            // only while not panning.
            var mousePos = GetMouseImagePosition(e);
            viewModel?.ShowPixelInfo(mousePos.X, mousePos.Y);
        }

        private void ImageCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ending capture also ends IsDraggingImage.
            ImageCanvas.ReleaseMouseCapture();

            // Need the drag check so we don't swich view when dropping an item while dragging
            if (!hasDragged && !contextMenuWasOpened)
            {
                // Only a plain click, neither a pan nor the press that closed the context menu,
                // switches view.
                viewModel.SwitchView();
            }
            hasDragged = false;

            var mousePos = GetMouseImagePosition(e);
            viewModel?.ShowPixelInfo(mousePos.X, mousePos.Y);
        }

        private void ImageCanvas_MouseLeave(object sender, MouseEventArgs e)
        {
            viewModel?.HidePixelInfo();
        }

        private void View1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The view is assigned only when it differs, so clicking the current view sets
            // nothing.
            if (viewModel.View != 1)
            {
                viewModel.View = 1;
            }
        }

        private void View2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (viewModel.View != 2)
            {
                viewModel.View = 2;
            }
        }

        private void ImageContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            contextMenuOpened = true;
        }

        private void ImageContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            contextMenuOpened = false;
        }

        private void ZoomMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Each zoom item's Tag names a factor in percent or "Fit"; a Tag matching none of the
            // cases does nothing.
            string zoomFactor = ((MenuItem)sender).Tag.ToString();
            switch (zoomFactor)
            {
                case "50":
                    viewModel.ViewTransform.ZoomTo(0.5);
                    break;
                case "100":
                    viewModel.ViewTransform.ZoomTo(1);
                    break;
                case "Fit":
                    viewModel.ViewTransform.ZoomFit();
                    break;
                case "200":
                    viewModel.ViewTransform.ZoomTo(2);
                    break;
                case "400":
                    viewModel.ViewTransform.ZoomTo(4);
                    break;
                case "800":
                    viewModel.ViewTransform.ZoomTo(8);
                    break;
            }
        }

        private void OverlayMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var senderMenuItem = (MenuItem)sender;
            // With no image the item just clicked is unchecked again and the overlay is left as it
            // was.
            if (viewModel.Image.IsEmpty)
            {
                senderMenuItem.IsChecked = false;
                return;
            }

            // The markup of every checked item is concatenated in menu order and parsed as one
            // geometry; with none checked the overlay is hidden.
            string overlayPathData = "";
            foreach (var menuItem in overlayMenuItems)
            {
                if (menuItem.IsChecked)
                {
                    overlayPathData += menuItem.Tag?.ToString();
                }
            }

            if (overlayPathData != "")
            {
                OverlayPath.Data = Geometry.Parse(overlayPathData);
                OverlayPath.Visibility = Visibility.Visible;
            }
            else
            {
                OverlayPath.Visibility = Visibility.Hidden;
            }
        }

        private void AddNewPositionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Adds at the image point of the right click that opened the menu, not at the current
            // mouse position.
            viewModel?.AddNewPosition(rightMouseDownPosition.X, rightMouseDownPosition.Y);
        }

        private void UpdatePositionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the last right click found no position close enough.
            if (positionToUpdate != null)
            {
                viewModel?.UpdatePosition(positionToUpdate, rightMouseDownPosition.X, rightMouseDownPosition.Y);
            }
        }

        private void PhotomanipulationPath_MouseEnter(object sender, MouseEventArgs e)
        {
            var path = (Path)sender;
            // The hover doubles the stroke at the current zoom, and leaving sets it back, so a zoom
            // in between cannot leave it too thin.
            path.StrokeThickness = 2 * PathStrokeThickness / viewModel.ViewTransform.Zoom;
        }

        private void PhotomanipulationPath_MouseLeave(object sender, MouseEventArgs e)
        {
            var path = (Path)sender;
            // Restores the normal thickness at the current zoom.
            path.StrokeThickness = PathStrokeThickness / viewModel.ViewTransform.Zoom;
        }

        private void PhotomanipulationPath_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var path = (Path)sender;
            // A press while this path already holds capture is ignored, so a second button cannot
            // restart the drag from a new start point.
            if (path.IsMouseCaptured) // Prevent dragging when holding down more than one button
            {
                return;
            }

            // Marking the press handled stops bubbling handlers above the path from also acting on
            // it; the capture keeps moves and the release coming here.
            e.Handled = true;
            path.CaptureMouse();

            photomanipulationStart = GetMouseImagePosition(e);
            // The drag starts from the path's current offset, which UpdatePhotomanipulation set to
            // the region's position.
            photomanipulationOrigin.X = path.RenderTransform.Value.OffsetX;
            photomanipulationOrigin.Y = path.RenderTransform.Value.OffsetY;
            photomanipulationDragged = true;
        }

        private void PhotomanipulationPath_MouseMove(object sender, MouseEventArgs e)
        {
            var path = (Path)sender;
            if (!path.IsMouseCaptured)
            {
                return;
            }

            var mousePos = GetMouseImagePosition(e);
            // Only the offsets change, so the region's rotation is kept while it follows the mouse
            // by its image-space movement.
            var transform = path.RenderTransform.Value;
            transform.OffsetX = photomanipulationOrigin.X + (mousePos.X - photomanipulationStart.X);
            transform.OffsetY = photomanipulationOrigin.Y + (mousePos.Y - photomanipulationStart.Y);
            path.RenderTransform = new MatrixTransform(transform);
        }

        private void PhotomanipulationPath_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var path = (Path)sender;
            if (!path.IsMouseCaptured)
            {
                return;
            }

            e.Handled = true;
            var mousePos = GetMouseImagePosition(e);
            var transform = path.RenderTransform.Value;
            transform.OffsetX = photomanipulationOrigin.X + (mousePos.X - photomanipulationStart.X);
            transform.OffsetY = photomanipulationOrigin.Y + (mousePos.Y - photomanipulationStart.Y);
            path.RenderTransform = new MatrixTransform(transform);

            // The flag is cleared before the view model is told, so the region change it raises
            // can redraw the path instead of being ignored as mid-drag.
            photomanipulationDragged = false;
            // A null name passes only the new centre to the view model, with no region selected by
            // name.
            viewModel.SetPhotomanRegion(transform.OffsetX, transform.OffsetY, null);

            path.ReleaseMouseCapture();
        }

        private void PhotomanRegionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Disable carries a null Tag; any other item places its named region at the last
            // right-click point.
            if (((MenuItem)sender).Tag == null)
            {
                viewModel.DisablePhotomanRegion();
            }
            else
            {
                viewModel.SetPhotomanRegion(rightMouseDownPosition.X, rightMouseDownPosition.Y, ((MenuItem)sender).Tag as string);
            }
        }
    }
}
