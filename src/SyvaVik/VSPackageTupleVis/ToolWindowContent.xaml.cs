/*
 * Drives the tool window's WPF view: a variable list, a canvas that stacks images and polylines in
 * one grid under a zoomable, draggable viewbox, text areas and a status line. Callers fill it
 * through DisplayImageItem, AddImageItem and DisplayPolylineArray, while ClearWindow zeroes the
 * canvas size so that the next PrepareCanvas sizes it again. Wheel events zoom by a fixed factor
 * around the canvas centre, and each zoom or fit rescales polyline strokes so they keep their
 * on-screen width. Mouse down, move and up share a drag flag and anchor points; when not dragging,
 * moves read the pixel under the pointer. Size changes flip the grid layout between vertical and
 * horizontal.
 */
namespace SyvaVik.VSPackageTupleVis {
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Input;

    public partial class ToolWindowContent : UserControl {
        /// <summary>
        /// Service used to show variables and to re-request a display; its pkg member stores the
        /// last viewed variable.
        /// </summary>
        protected ToolWindowService twService;

        /// <summary>
        /// Scale applied per wheel step: with 1.5, one zoom-in turns a 200-pixel-wide viewbox into
        /// 300, and one zoom-out turns 200 into 133.
        /// </summary>
        double zoomFactor;
        /// <summary>
        /// Polyline stroke width wanted on screen; AdaptLineWidth divides it by the current viewbox
        /// scale.
        /// </summary>
        double desired_StrokeThickness;

        /// <summary>
        /// Drag anchor: the pointer position relative to the viewbox, captured at mouse-down and
        /// used as the reference for every translation step.
        /// </summary>
        Point mousePosGrid_tmp;
        /// <summary>
        /// Pointer position relative to the canvas at the last applied drag step, used only for the
        /// 1-pixel move threshold.
        /// </summary>
        Point mousePosCanvas_tmp;

        /// <summary>
        /// Palette of 12 RGB rows that GetRGBColorAsBytes hands out in turn.
        /// </summary>
        byte[,] rgbColors;
        /// <summary>
        /// Index of the next palette row; it wraps to 0 after the last row, and ClearWindow does
        /// not reset it.
        /// </summary>
        int iCol;

        /// <summary>
        /// Set on mouse-down over the canvas and cleared on mouse-up; while it is set, mouse moves
        /// drag the view instead of reading pixel values.
        /// </summary>
        bool bMouse_Is_Down;
        /// <summary>
        /// Re-entry guard for AdaptLayout.
        /// </summary>
        bool mInsideAdaptLayout;
        /// <summary>
        /// Image type code set by callers; MouseMoveOnCanvas uses it to pick which typed getter of
        /// mImageData reads the pixel under the pointer.
        /// </summary>
        public int imgKind;

        public ImageData mImageData;

        /// <summary>
        /// Layout currently applied to gridData; SwitchLayout transposes cells unconditionally, so
        /// this value must match what is on screen.
        /// </summary>
        enLayoutDirection mCurrentLayoutDirection;

        public ToolWindowContent(ToolWindowService tw_service) {
            twService = tw_service;

            InitializeComponent();

            //Init Members
            zoomFactor = 1.5;
            desired_StrokeThickness = 2.0;
            iCol = 0;
            mInsideAdaptLayout = false;
            // Starting as vertical means the first size change switches only if the grid is wider
            // than it is tall.
            mCurrentLayoutDirection = enLayoutDirection.eLDVert;
            mImageData = new ImageData();
            rgbColors = new byte[12, 3] { { 255, 0, 0 }, { 0, 255, 0 }, { 0, 0, 255 }, { 255, 255, 0 }, { 0, 255, 255 }, { 255, 0, 255 }, { 255, 125, 0 }, { 0, 255, 125 }, { 125, 0, 255 }, { 125, 255, 0 }, { 0, 125, 255 }, { 255, 0, 125 } };
        }

        /// <summary>
        /// Performes a zoom-in or -out on mouse wheel action
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="e">mouse wheel action</param>
        void MouseWheelAction(Object sender, MouseWheelEventArgs e) {
            // Only the sign of Delta matters: each event is one zoom step whatever its size, and a
            // zero delta counts as a zoom-out.
            double zoomVal = e.Delta;
            if (zoomVal > 0.0) {
                ZoomIn();
            }
            if (zoomVal <= 0.0) {
                ZoomOut();
            }
        }

        /// <summary>
        /// Invoking an empty delegate at Render priority blocks until the dispatcher has worked
        /// through pending operations of that priority and above, so queued layout and rendering
        /// happen before the caller continues.
        /// </summary>
        public void ForceRepaint() {
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(delegate { }));
        }

        /// <summary>
        /// Remembered by MessageAndButton for EvaluateAnywayClicked, which sends them back to the
        /// service.
        /// </summary>
        string sHObjectName_tmp;
        ulong ulHObjectPtr_tmp;

        /// <summary>
        /// Display specific message string to user (e.g. filter user selection)
        /// </summary>
        /// <param name="message">message string for display</param>
        /// <param name="title">button title</param>
        /// <param name="sHObjectName">variable name</param>
        /// <param name="ptrHObject">pointer to HObject</param>
        public void MessageAndButton(string message, string title, string sHObjectName, ulong ptrHObject) {
            // Kept so that the button handler can later repeat the request for this same object.
            sHObjectName_tmp = sHObjectName;
            ulHObjectPtr_tmp = ptrHObject;

            twLowerTextBlock.Text = message;
            twStatusText.Text = message;
            twButton.Content = title;
            // Example: a 12-character title gives a 96-pixel button.
            twButton.Width = title.Length * 8; // 8 pixel per char
            twButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Call backend to ignore button press
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void EvaluateAnywayClicked(object sender, RoutedEventArgs e) {
            // Hides the button and clears the message before re-requesting; true is passed as the
            // third argument to DisplayDB_TUPLE.
            twButton.Visibility = Visibility.Collapsed;
            twStatusText.Text = "";

            twService.DisplayDB_TUPLE(ulHObjectPtr_tmp, sHObjectName_tmp, true);
        }

        /// <summary>
        /// Clears output window
        /// </summary>
        public void ClearWindow() {
            // Removes every image and polyline; zeroing the canvas size below makes the next
            // PrepareCanvas treat the canvas as unsized.
            twGridOutputWindow.Children.Clear();
            SolidColorBrush blackBrush = new SolidColorBrush();
            blackBrush.Color = Colors.Black;
            twGridOutputWindow.Background = blackBrush;
            twViewbox.Margin = new Thickness(0, 0, 0, 0);
            twCanvas.Width = 0;
            twCanvas.Height = 0;
            twButton.Visibility = Visibility.Collapsed;
            twTupleTextBlock.Text = "";
            twCoordText.Text = "";
            twLowerTextBlock.Text = "";
        }

        /// <summary>
        /// Display initial message 
        /// </summary>
        public void ShowInfoText() {
            twLowerTextBlock.Text = "Please select a listed HALCON variable\nin this window to inspect the content \nof the variable";
        }

        public void ClearImgData() {
            // Empties the pixel data that the mouse readout reads.
            mImageData.Clear();
        }

        /// <summary>
        /// Fit window
        /// </summary>
        public void FitWindow() {
            // Sets the viewbox to the canvas's actual size with a zero margin, which undoes any
            // zoom and drag, and then restores stroke widths for that scale.
            twViewbox.Width = twCanvas.ActualWidth;
            twViewbox.Height = twCanvas.ActualHeight;
            twViewbox.Margin = new Thickness(0, 0, 0, 0);
            AdaptLineWidth();
        }

        /// <summary>
        /// Adapt all drawings in display to a new zoomFactor
        /// </summary>
        public void ZoomIn() {
            // This is the point of the viewbox that lies under the canvas centre; zooming keeps
            // that point at the centre rather than following the mouse.
            double MouseXPosInViewbox = (twCanvas.ActualWidth / 2) - twViewbox.Margin.Left;
            double MouseYPosInViewbox = (twCanvas.ActualHeight / 2) - twViewbox.Margin.Top;
            // Example: canvas 200 wide, margin 0: the centre point 100 moves to 150 after scaling,
            // so the left margin becomes -(150 - 100) = -50, which keeps it at 100 on screen.
            double newLeftMargin = -1 * ((MouseXPosInViewbox) * (zoomFactor) - (twCanvas.ActualWidth / 2));
            double newTopMargin = -1 * ((MouseYPosInViewbox) * (zoomFactor) - (twCanvas.ActualHeight / 2));
            twViewbox.Margin = new Thickness(Math.Round(newLeftMargin), Math.Round(newTopMargin), 0.0, 0.0);
            // Width and height are scaled from ActualWidth and ActualHeight and rounded to whole
            // pixels.
            twViewbox.Width = Math.Round(twViewbox.ActualWidth * zoomFactor);
            twViewbox.Height = Math.Round(twViewbox.ActualHeight * zoomFactor);

            // adapt stroke line thickness
            AdaptLineWidth();
        }

        /// <summary>
        /// Adapt all drawings in display to a new zoomFactor
        /// </summary>
        public void ZoomOut() {
            // Same centre-keeping rule as ZoomIn, with division instead of multiplication.
            double MouseXPosInViewbox = (twCanvas.ActualWidth / 2) - twViewbox.Margin.Left;
            double MouseYPosInViewbox = (twCanvas.ActualHeight / 2) - twViewbox.Margin.Top;
            // Example: canvas 200 wide, margin 0: the centre point 100 maps to 66.67, so the
            // margin becomes -(66.67 - 100), which rounds to 33.
            double newLeftMargin = -1 * ((MouseXPosInViewbox) / zoomFactor - (twCanvas.ActualWidth / 2));
            double newTopMargin = -1 * ((MouseYPosInViewbox) / zoomFactor - (twCanvas.ActualHeight / 2));
            twViewbox.Margin = new Thickness(Math.Round(newLeftMargin), Math.Round(newTopMargin), 0.0, 0.0);
            twViewbox.Width   = Math.Round(twViewbox.ActualWidth / zoomFactor);
            twViewbox.Height  = Math.Round(twViewbox.ActualHeight / zoomFactor);

            // adapt stroke line thickness
            AdaptLineWidth();
        }

        /// <summary>
        /// Returns 0 on success and -1 if anything throws, including when the grid has no children,
        /// because the first child is read without a check.
        /// </summary>
        public int AdaptLineWidth() {
            try {
                //adapt line width
                int len = this.twGridOutputWindow.Children.Count;
                int index = 0;
                // Only the first child is tested for being an image and skipped; the type name
                // string is compared, not the type itself.
                if (twGridOutputWindow.Children[0].GetType().Name.Equals("Image")) {
                    index = 1;
                }

                for (int i = index; i < len; i++) {
                    Type type = twGridOutputWindow.Children[i].GetType();
                    // Thickness is desired * canvas width / viewbox width: with canvas 200,
                    // viewbox 300 and desired 2 this gives 1.33, which the 1.5x viewbox scale
                    // draws as 2 pixels.
                    if (type.Name.Equals("Polyline")) {
                        ((Polyline)twGridOutputWindow.Children[i]).StrokeThickness = desired_StrokeThickness * twCanvas.Width / twViewbox.Width;
                    }
                }

                return 0;
            } catch (Exception) {
                return -1;
            }
        }

        /// <summary>
        /// Shows mouse position inside WPF window
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void MouseMoveOnCanvas(object sender, MouseEventArgs e) {
            // allows to moves the image and annotations on a canvas
            if (bMouse_Is_Down) {
                // Dragging branch; it returns before any pixel readout.
                Point currentPos = e.GetPosition(twCanvas);
                double drag_x = mousePosCanvas_tmp.X - currentPos.X;
                double drag_y = mousePosCanvas_tmp.Y - currentPos.Y;

                // only draw image translation after a move of min. 1 pixel
                if (Math.Abs(drag_x) >= 1.0 || Math.Abs(drag_y) >= 1.0) {
                    // Offset since the anchor captured at mouse-down, measured relative to the
                    // viewbox, which the margin moves.
                    Point newMousePos = e.GetPosition(twViewbox);
                    double new_x = newMousePos.X - mousePosGrid_tmp.X;
                    double new_y = newMousePos.Y - mousePosGrid_tmp.Y;

                    twViewbox.Margin = new Thickness(twViewbox.Margin.Left + new_x, twViewbox.Margin.Top + new_y, 0.0, 0.0);
                    // The canvas reference moves only when a step is applied, so moves smaller
                    // than a pixel add up until they cross the threshold.
                    mousePosCanvas_tmp = currentPos;
                }
                return;
            } else if (mImageData == null) {
                return;
            }

            // visualized grey value of image at position
            Point position = e.GetPosition(twGridOutputWindow);
            // Grid coordinates equal image pixels, since the grid is laid out at the image size;
            // pixel r covers the coordinates from r to r + 1, so the coordinate is rounded down.
            int row = (int)Math.Floor(position.Y);
            int col = (int)Math.Floor(position.X);

            // Stays empty for unlisted imgKind codes, so then only r: and c: are shown.
            string valStr_V = "";

            try {
                // Negative coordinates and an empty grid skip the lookup; upper bounds are not
                // checked here, and anything the getters throw is caught below.
                if ((twGridOutputWindow.Children.Count > 0) && (row >= 0) && (col >= 0)) {
                    // Codes 1, 8 and 16 are read as bytes, 2, 32, 512 and 1024 as 32-bit unsigned,
                    // 4096 as 64-bit unsigned, and 4 as float.
                    switch (imgKind) {
                        case 1: // byte
                        case 8: // direction
                        case 16: // cyclic
                            {
                                Byte val_R, val_G, val_B;
                                mImageData.GetImageByteValue(row, col, out val_R, out val_G, out val_B);
                                // Three channels are shown as an R,G,B triple; any other channel
                                // count shows only the first output.
                                if (mImageData.mNumChannels == 3) {
                                    valStr_V = "val: (" + val_R.ToString() + "," + val_G.ToString() + "," + val_B.ToString() + ")";
                                } else {
                                    valStr_V = "val:" + val_R.ToString();
                                }
                            }
                            break;
                        case 2: // int4
                        case 32: // int1
                        case 512: // int2
                        case 1024: // uint2
                            {
                                UInt32 val_R, val_G, val_B;
                                mImageData.GetImageUIntValue(row, col, out val_R, out val_G, out val_B);
                                if (mImageData.mNumChannels == 3) {
                                    valStr_V = "val: (" + val_R.ToString() + "," + val_G.ToString() + "," + val_B.ToString() + ")";
                                } else {
                                    valStr_V = "val:" + val_R.ToString();
                                }
                            }
                            break;
                        case 4096:  // int8
                            {
                                UInt64 val_R, val_G, val_B;
                                mImageData.GetImageUInt64Value(row, col, out val_R, out val_G, out val_B);
                                if (mImageData.mNumChannels == 3) {
                                    valStr_V = "val: (" + val_R.ToString() + "," + val_G.ToString() + "," + val_B.ToString() + ")";
                                } else {
                                    valStr_V = "val:" + val_R.ToString();
                                }
                            }
                            break;
                        case 4: // float
                            {
                                float val_R, val_G, val_B;
                                mImageData.GetImageFloatValue(row, col, out val_R, out val_G, out val_B);
                                if (mImageData.mNumChannels == 3) {
                                    valStr_V = "val: (" + val_R.ToString() + "," + val_G.ToString() + "," + val_B.ToString() + ")";
                                } else {
                                    valStr_V = "val:" + val_R.ToString();
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }

            } catch (Exception ex) {
                // On failure the message goes to the status line, and the coordinate text is
                // cleared rather than left showing stale values.
                string msg = "Exception in: \"mouseMoveOnGrid\": " + ex.Message;
                this.OutputStatusInfo(msg);

                this.twCoordText.Text = "";
                this.twCoordText.ToolTip = "";

                return;
            }
            // Example: a single-channel byte pixel of 37 at row 5, column 12 shows "val:37 r:5
            // c:12".
            this.twCoordText.Text = valStr_V + " r:" + row + " c:" + col;
            this.twCoordText.ToolTip = this.twCoordText.Text;
        }

        /// <summary>
        /// Prepare translation of image
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void MouseDownOnCanvas(object sender, MouseButtonEventArgs e) {
            // Captures both references that MouseMoveOnCanvas uses before enabling dragging.
            mousePosGrid_tmp = e.GetPosition(twViewbox);
            mousePosCanvas_tmp = e.GetPosition(twCanvas);
            bMouse_Is_Down = true;
        }

        // ------------------- TWService -------------------
        public void DisplayLowerString(string text) {
            // Writes to the same status line as OutputStatusInfo.
            this.twStatusText.Text = text;
        }

        public void DisplayUpperString(string text) {
            // Upper text area, used for tuple content.
            twTupleTextBlock.Text = text;
        }

        /// <summary>
        /// Displays visualized image object (replace current object)
        /// </summary>
        /// <param name="title">title of HALCON variable</param>
        /// <param name="txtContent">content of HALCON variable</param>
        /// <param name="visImage">image object</param>
        public void DisplayImageItem(string title, string txtContent, Image visImage) {
            // Replaces everything: it clears first, then sizes canvas and viewbox to the image
            // source so that one grid unit is one pixel for the readout.
            this.ClearWindow();

            twCanvas.Width = visImage.Source.Width;
            twCanvas.Height = visImage.Source.Height;
            twViewbox.Width  = visImage.Source.Width;
            twViewbox.Height = visImage.Source.Height;
            // The variable title is kept as the element's Uid.
            visImage.Uid = title;
            twGridOutputWindow.Children.Add(visImage);
            twLowerTextBlock.Text = title + "\n" + txtContent;
        }

        /// <summary>
        /// Adds visualized image objet to output window
        /// </summary>
        /// <param name="title">title of HALCON variable</param>
        /// <param name="visImage">image object</param>
        public void AddImageItem(string title, string txtContent, Image visImage) {
            // Unlike DisplayImageItem, this keeps the existing children and sizes the canvas to
            // 100 only if it has no size yet.
            PrepareCanvas(100);

            // for quicker refresh in case of zoom
            RenderOptions.SetBitmapScalingMode(visImage, BitmapScalingMode.NearestNeighbor);

            twGridOutputWindow.Children.AsParallel();
            twGridOutputWindow.Children.Add(visImage);
            visImage.Uid = title;

            twTupleTextBlock.Text = "";
            twLowerTextBlock.Text = title + "\n" + txtContent;
        }

        public void SetCanvasAndViewboxSize(int iwidth, int iheight) {
            // Equal canvas and viewbox sizes mean a scale of 1, at which AdaptLineWidth gives the
            // base stroke width.
            twCanvas.Width = iwidth;
            twCanvas.Height = iheight;
            twViewbox.Width = iwidth;
            twViewbox.Height = iheight;
        }


        /// <summary>
        /// Displays and adds visualize Polylines
        /// </summary>
        /// <param name="title">title of HALCON variable</param>
        /// <param name="txtContent">description of HALCON variable</param>
        /// <param name="polylines">Polyline objects</param>
        public void DisplayPolylineArray(string title, string txtContent, Polyline[] polylines) {
            // One brush serves the whole array, so all polylines of one call share a colour and
            // the next call gets the next palette entry.
            SolidColorBrush strokeBrush = new SolidColorBrush();
            byte[] rgbBytes = GetRGBColorAsBytes();
            strokeBrush.Color = Color.FromRgb(rgbBytes[0], rgbBytes[1], rgbBytes[2]);

            for (int i = 0; i < polylines.Length; i++) {
                polylines[i].Stroke = strokeBrush;
                // Base thickness only; it is rescaled for the current zoom the next time
                // AdaptLineWidth runs.
                polylines[i].StrokeThickness = desired_StrokeThickness;
                twGridOutputWindow.Children.Add(polylines[i]);
            }

            // Runs after the polylines are added; it sizes the canvas to 100 only when unsized and
            // hides the button.
            PrepareCanvas(100);

            twLowerTextBlock.Text = title + "\n" + txtContent;
        }

        /// <summary>
        /// Returns the next item of a RGB color list
        /// </summary>
        /// <returns>RGB Byte value</returns>
        public byte[] GetRGBColorAsBytes() {
            // Copies row iCol before advancing; with 12 rows, the twelfth call returns the last
            // row and resets the index to 0.
            byte[] color = new byte[3] { rgbColors[iCol, 0], rgbColors[iCol, 1], rgbColors[iCol, 2] };
                        iCol++;
            if (iCol == rgbColors.GetLength(0)) {
                iCol = 0;
            }

            return color;
        }

        /// <summary>
        /// prepares canvas: if no canvas size is set yet, canvas and viewbox get initSize as width and height;
        /// the button is hidden
        /// </summary>
        private void PrepareCanvas(double initSize) {
            // An unset WPF Width is NaN, and ClearWindow sets it to 0; both count as unsized.
            if (double.IsNaN(twCanvas.Width) || (twCanvas.Width == 0)) {
                twCanvas.Width = initSize;
                twCanvas.Height = initSize;
                twViewbox.Height = initSize;
                twViewbox.Width = initSize;
            }

            twButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Release mouse
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseUpToolWindow(object sender, MouseButtonEventArgs e) {
            // Ends dragging, so MouseMoveOnCanvas goes back to the pixel readout.
            bMouse_Is_Down = false;
        }

        private void Size_Changed_twViewbox(object sender, SizeChangedEventArgs e) {
        }

        private void UnloadMyToolWindow(object sender, RoutedEventArgs e) {
        }

        public void DisplaySelectedVariable(bool force_update) {
            enVariableState lVarState;
            // Reads the last viewed variable name and its state from the package.
            string new_selected_var = twService.pkg.GetLastViewedVariable(out lVarState);
            // Nothing is shown while the state is unknown.
            if (lVarState != enVariableState.eVSUnknown) {
                twService.ShowVariable(new_selected_var, force_update);
            }
        }

        private void LocalVariableSelectionChanged(bool force_update) {
            // Returns when the list is empty or nothing is selected, so a deselection leaves the
            // current display unchanged.
            if (lbVariables.HasItems == false) {
                return;
            }

            if (lbVariables.SelectedItem == null) {
                return;
            }

            string new_selected_var = lbVariables.SelectedItem as string;
            // Recorded as a local variable before display, so DisplaySelectedVariable reads back
            // this name with a known state.
            twService.pkg.SetLastViewedVariable(new_selected_var, enVariableState.eVSLocal);
            DisplaySelectedVariable(force_update);
        }

        /// <summary>
        /// Selects new variable by option "changed x".
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VariablesSelectionChanged(object sender, SelectionChangedEventArgs e) {
            // All three list handlers force an update, so clicking the current variable again
            // redisplays it.
            LocalVariableSelectionChanged(true);
        }

        /// <summary>
        /// Selects new variable by option "double clicked"
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VariablesMouseDoubleClicked(object sender, MouseButtonEventArgs e) {
            LocalVariableSelectionChanged(true);
        }

        /// <summary>
        /// is called after a clicking in veriables list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VariablesMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            LocalVariableSelectionChanged(true);
        }

        /// <summary>
        /// swaps variable list sorting status for menu item
        /// </summary>
        /// <param name="menu_item"></param>
        void SwitchVariableSorting(MenuItem menu_item) {
            if (menu_item != null) {
                // An unchecked item is only checked here; the other items and the sorting change
                // only when the item arrives already checked.
                if (menu_item.IsChecked == false) {
                    menu_item.IsChecked = true;
                } else {
                    menu_item.IsChecked = true;

                    // Unchecks every other checkable item of the context menu, so that only one
                    // sort option stays checked.
                    ItemCollection all_items = VariablesCM.Items;
                    var menuItems = from menuItemCandidate in all_items.OfType<MenuItem>() where menuItemCandidate.IsCheckable == true select menuItemCandidate;
                    menuItems.Where(item => item != menu_item).ToList().ForEach(item => item.IsChecked = false);
                    // Sorting is rebuilt from scratch: with sort by name, an empty property name
                    // sorts the list items themselves in ascending order; otherwise the list keeps
                    // its insertion order.
                    lbVariables.Items.SortDescriptions.Clear();
                    if (VariablesCMISortByName.IsChecked == true) {
                        lbVariables.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("", System.ComponentModel.ListSortDirection.Ascending));
                    }
                }
            }
        }

        /// <summary>
        /// switches to variable list sorting as set by VAA
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VariablesSortByAppearance(object sender, RoutedEventArgs e) {
            // Both sort handlers pass the clicked item to SwitchVariableSorting.
            MenuItem menu_item = sender as MenuItem;
            if (menu_item != null) {
                SwitchVariableSorting(menu_item);
            }
        }

        /// <summary>
        /// switches to variable list sorting by name
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VariablesSortByName(object sender, RoutedEventArgs e) {
            MenuItem menu_item = sender as MenuItem;
            if (menu_item != null) {
                SwitchVariableSorting(menu_item);
            }
        }

        /// <summary>
        /// Adapt UI to specific info
        /// </summary>
        public void OutputStatusInfo(string msg) {
            this.twStatusText.Text = msg;
        }

        /// <summary>
        /// Adapt UI to specific info and add progress bar 
        /// </summary>
        public void OutputProgressInfo(string msg, int progress) {
            // -1 hides the bar and shows the message alone; any other value shows the bar and
            // appends the number, so "Loading" with 40 gives "Loading 40".
            if (progress == -1) {
                twProgressBar.Visibility = Visibility.Collapsed;
            } else {
                twProgressBar.Visibility = Visibility.Visible;
                twProgressBar.Value = progress;
                msg = msg + " " + progress.ToString();
            }
            this.twStatusText.Text = msg;
        }

        /// <summary>
        /// MouseWheel events
        /// </summary>
        private void VariableListPreViewMouseWheelAction(object sender, MouseWheelEventArgs e) {
            // Over the image area the wheel zooms, and the event is marked handled so nothing else
            // scrolls.
            if (twOuterViewbox.IsMouseOver) {
                MouseWheelAction(sender, e);
                e.Handled = true;
                return;
            }

            // Anywhere else except over the variable list the wheel is swallowed; over the list it
            // stays unhandled so the list can scroll.
            if (lbVariables.IsMouseOver == false) {
                e.Handled = true;
            }
        }

        /// <summary>
        /// MouseWheel events
        /// </summary>
        private void ViewboxPreViewMouseWheelAction(object sender, MouseWheelEventArgs e) {
            // Marking the event handled stops further routing of this wheel event after the zoom
            // step.
            MouseWheelAction(sender, e);
            e.Handled = true;
        }

        /// <summary>
        /// Size changed event (adapt layout direction in case of size change)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gridData_Size_Changed(object sender, SizeChangedEventArgs e) {
            // Every size change of the data grid checks again whether the layout should flip.
            this.AdaptLayout();
        }

        /// <summary>
        /// MouseWheel event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MouseWheelActionOnCanvas(object sender, MouseWheelEventArgs e) {
            // Plain zoom, without marking the event handled.
            MouseWheelAction(sender, e);
        }

        /// <summary>
        /// MouseWheel events
        /// </summary>
        private void SplitterMouseWheelAction(object sender, MouseWheelEventArgs e) {
            // Same routing rule as the variable list's preview wheel handler.
            if (twOuterViewbox.IsMouseOver) {
                MouseWheelAction(sender, e);
                e.Handled = true;
                return;
            }

            if (lbVariables.IsMouseOver == false) {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Switch layout grid
        /// </summary>
        /// <param name="layout_direction"></param>
        private void SwitchLayout(enLayoutDirection layout_direction) {
            // Spans are reset to 1 before rows and columns are swapped, and then set again for the
            // new direction.
            foreach (UIElement elem in gridData.Children) {
                Grid.SetRowSpan(elem, 1);
                Grid.SetColumnSpan(elem, 1);
            }

            int exch_pos;
            // Transposes every child cell, so row r, column c becomes row c, column r; this runs
            // for either direction, so each call assumes the layout currently is the other one.
            foreach (UIElement elem in gridData.Children) {
                exch_pos = Grid.GetRow(elem);
                Grid.SetRow(elem, Grid.GetColumn(elem));
                Grid.SetColumn(elem, exch_pos);
            }

            int row_span;
            int col_span;
            // Vertical gives each element one row and three columns; horizontal gives it three
            // rows and one column.
            if (layout_direction == enLayoutDirection.eLDVert) {
                row_span = 1;
                col_span = 3;
            } else {
                row_span = 3;
                col_span = 1;
            }
            foreach (UIElement elem in gridData.Children) {
                Grid.SetRowSpan(elem, row_span);
                Grid.SetColumnSpan(elem, col_span); // 1:3
            }

            if (layout_direction == enLayoutDirection.eLDVert) {
                // Vertical makes the splitter a 5-pixel-high bar that resizes rows, with a NaN
                // width so it stretches; horizontal mirrors this for columns.
                dataSplitter.VerticalAlignment = VerticalAlignment.Center;
                dataSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
                dataSplitter.ResizeDirection = GridResizeDirection.Rows;
                dataSplitter.Height = 5;
                dataSplitter.Width = Double.NaN;

            } else {
                dataSplitter.VerticalAlignment = VerticalAlignment.Stretch;
                dataSplitter.HorizontalAlignment = HorizontalAlignment.Center;
                dataSplitter.ResizeDirection = GridResizeDirection.Columns;
                dataSplitter.Height = Double.NaN;
                dataSplitter.Width = 5;
            }

            // Same transpose for the inner iconic grid, with spans of 1x2 in vertical and 2x1 in
            // horizontal.
            foreach (UIElement elem in gridIconicData.Children) {
                Grid.SetRowSpan(elem, 1);
                Grid.SetColumnSpan(elem, 1);
            }

            foreach (UIElement elem in gridIconicData.Children) {
                exch_pos = Grid.GetRow(elem);
                Grid.SetRow(elem, Grid.GetColumn(elem));
                Grid.SetColumn(elem, exch_pos);
            }

            int numOfColumns;
            int numOfRows;
            if (layout_direction == enLayoutDirection.eLDVert) {
                numOfRows = 1;
                numOfColumns = 2;
            } else {
                numOfRows = 2;
                numOfColumns = 1;
            }
            foreach (UIElement elem in gridIconicData.Children) {
                Grid.SetRowSpan(elem, numOfRows);
                Grid.SetColumnSpan(elem, numOfColumns);
            }
        }

        /// <summary>
        /// change to defined layout style (valid wile app is running)
        /// </summary>
        /// <returns></returns>
        private enLayoutDirection ChangeToVerticalLayout() {
            // Returns the applied direction so that AdaptLayout can store it.
            SwitchLayout(enLayoutDirection.eLDVert);
            gridIconicDataInfo.HorizontalAlignment = HorizontalAlignment.Left;
            gridIconicDataInfo.VerticalAlignment = VerticalAlignment.Center;
            gridIconicDataObj.HorizontalAlignment = HorizontalAlignment.Left;
            gridIconicDataObj.VerticalAlignment = VerticalAlignment.Bottom;
            return enLayoutDirection.eLDVert;
        }

        /// <summary>
        /// change to defined layout style (valid wile app is running)
        /// </summary>
        /// <returns></returns>
        private enLayoutDirection ChangeToHorizontalLayout() {
            // Puts the object panel at the bottom right and the info panel at the bottom left.
            SwitchLayout(enLayoutDirection.eLDHorz);

            gridIconicDataInfo.HorizontalAlignment = HorizontalAlignment.Left;
            gridIconicDataInfo.VerticalAlignment = VerticalAlignment.Bottom;
            gridIconicDataObj.HorizontalAlignment = HorizontalAlignment.Right;
            gridIconicDataObj.VerticalAlignment = VerticalAlignment.Bottom;
            return enLayoutDirection.eLDHorz;
        }
        private void AdaptLayout() {
            // Skips a nested call while a switch is in progress.
            if (!this.mInsideAdaptLayout) {
                mInsideAdaptLayout = true;

                // Switches when the direction is undefined, when it is horizontal but taller than
                // wide, or vertical but wider than tall; equal sides never switch. Example:
                // vertical at 400 wide and 300 high switches to horizontal.
                if (mCurrentLayoutDirection == enLayoutDirection.eLDUndef
                    || (mCurrentLayoutDirection == enLayoutDirection.eLDHorz && (gridData.ActualHeight > gridData.ActualWidth) == true)
                    || (mCurrentLayoutDirection == enLayoutDirection.eLDVert && (gridData.ActualHeight < gridData.ActualWidth) == true)) {
                    mCurrentLayoutDirection = gridData.ActualHeight < gridData.ActualWidth ? ChangeToHorizontalLayout() : ChangeToVerticalLayout();
                }
                // Cleared after the switch so that later size changes are handled.
                mInsideAdaptLayout = false;
            }
        }
    }
}
