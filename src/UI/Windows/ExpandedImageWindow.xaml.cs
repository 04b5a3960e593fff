/*
 * Displays a camera image enlarged, with text boxes laid over it at the device's
 * region-of-interest positions and a line across the measurement area. On load the window reads
 * the current device from AppService and calls Resize_Elements. It calls it again whenever the
 * image control changes size and after every show/hide toggle. Resize_Elements converts pixel
 * coordinates into display units through scale factors held in static fields, which all open
 * instances share. Live_Image_Update fills the overlay text from the row selected in the main
 * window's previous-results list. The compare button opens a second instance, with its compare
 * button hidden, loaded with that row's image and values.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelviLin.Models;
using BelviLin.Services;
using BelviLin.Services.Implementations;
using BelviLin.Services.Interfaces;

namespace BelviLin.UI.Windows;

/// <summary>
///     Interaction logic for ExpandedImageWindow.xaml
/// </summary>
public partial class ExpandedImageWindow
{
    /// <summary>
    /// Resolved from the service locator once per window at construction; only the compare handler
    /// uses it, to prompt when no row is selected.
    /// </summary>
    private readonly IMessageBoxService _messageBoxService =
        ServiceProvider.GetService<IMessageBoxService>();

    /// <summary>
    /// Static, so every open instance, comparison copies included, shares these values.
    /// Resize_Elements rewrites them before reading them, so whichever window resized last holds
    /// them. Each is image pixels per display unit on one axis: a 2000 px wide image shown 1000
    /// units wide gives 2.0.
    /// </summary>
    private static double _imageHeightScaleFactor;
    private static double _imageWidthScaleFactor;
    /// <summary>
    /// Mean of the two axis factors, used only to scale label fonts.
    /// </summary>
    private static double _fontScaleFactor;
    /// <summary>
    /// Base font size in image pixels; it is divided by the font factor, so 20 at a factor of 2
    /// becomes 10.
    /// </summary>
    private const int RoiFontSize = 20;
    /// <summary>
    /// Pixel size of the current image source, read again on every resize.
    /// </summary>
    private static int _expandedImageHeight;
    private static int _expandedImageWidth;
    /// <summary>
    /// Offsets added back into ROI coordinates when the image is smaller than the camera frame,
    /// taken from ImageCropData indices 1 and 3; otherwise 0.
    /// </summary>
    private static int _expandedImageHeightMod;
    private static int _expandedImageWidthMod;
    /// <summary>
    /// Captured on load and shared statically; supplies camera size, measurement area, ROI
    /// locations and ROI sizes for layout.
    /// </summary>
    private static PelsalorDevice _currentDevice;

    /// <summary>
    ///     Loads Content and sets default Values
    /// </summary>
    public ExpandedImageWindow()
    {
        InitializeComponent();
        // The image's data context is the shared ImageControl; the compare handler sets
        // Live_Image.Source directly on the copies it builds.
        Live_Image.DataContext = UiControls.Instance.ImageControl;


    }

    #region Global Methods

    /// <summary>
    ///     OnLoad: Method for loading Expanded image on expanded Image Window
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Expanded_Image_Screen_Loaded(object sender, RoutedEventArgs e)
    {
        // Read here rather than in the constructor, so each load picks up the device AppService
        // holds at that moment, for every instance since the field is static.
        _currentDevice = AppService.Instance.PelsalorDevice;
        // The first layout pass runs before the SizeChanged subscription; later passes come from
        // that handler.
        Resize_Elements();
        Live_Image.SizeChanged += LiveImageOnSizeChanged;
    }

    /// <summary>
    /// Recomputes overlay placement whenever the rendered image size changes, such as on a window
    /// resize, so boxes stay on the same image pixels.
    /// </summary>
    private void LiveImageOnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        Resize_Elements();
    }

    /// <summary>
    ///     Closed: unhidden the visibility of the first resulting window if it was hidden due to comparison
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Expanded_Image_Screen_Closed(object sender, EventArgs e)
    {
        // Only a window with a visible compare button restores the rectangle; comparison copies
        // hide that button, so closing one leaves the main window as it is.
        if (Btn_Compare_Image.Visibility != Visibility.Visible) return;
        // Invoke runs the change on the main window's dispatcher and waits for it to finish.
        MainWindow.Main.Dispatcher.Invoke(() => { MainWindow.Main.Rct_Image_Vert_Plus.Visibility = Visibility.Visible; });
    }

    /// <summary>
    ///     Method to Resize the Elements on Image
    /// </summary>
    private void Resize_Elements()
    {
        // If any required device data is missing, the overlay keeps its previous layout and no
        // error is raised.
        if (_currentDevice?.MeasurementAreaSizeData == null || _currentDevice.ImageCropData == null
            || _currentDevice.RoiLocations == null || _currentDevice.TransmissionRoiLocations == null)
        {
            return;
        }
        // The source must be a BitmapSource; pixel dimensions are used, not display size, so they
        // are in the same units as the device coordinates.
        _expandedImageHeight = ((BitmapSource)Live_Image.Source).PixelHeight;
        _expandedImageWidth = ((BitmapSource)Live_Image.Source).PixelWidth;
        // A source narrower or shorter than the camera frame is treated as cropped, and the crop
        // offsets at ImageCropData indices 1 (height) and 3 (width) are applied.
        if (_expandedImageWidth < _currentDevice.CameraWidth || _expandedImageHeight < _currentDevice.CameraHeight)
        {
            _expandedImageHeightMod = _currentDevice.ImageCropData[1];
            _expandedImageWidthMod = _currentDevice.ImageCropData[3];
        }
        else
        {
            _expandedImageHeightMod = 0;
            _expandedImageWidthMod = 0;
        }

        // Dividing a pixel coordinate by these factors gives its canvas position: 1280 px shown at
        // 640 units gives 2.0, so pixel 900 lands at 450.
        _imageHeightScaleFactor = (_expandedImageHeight / Live_Image.ActualHeight);
        _imageWidthScaleFactor = (_expandedImageWidth / Live_Image.ActualWidth);
        _fontScaleFactor = (_imageHeightScaleFactor + _imageWidthScaleFactor) / 2;

        // The overlay canvas is sized to the rendered image, so canvas coordinates line up with
        // the image's top-left corner.
        Cnv_Live_Image_Overlay.Width = Live_Image.ActualWidth;
        Cnv_Live_Image_Overlay.Height = Live_Image.ActualHeight;

        // Before layout, ActualWidth or ActualHeight can be 0, making a factor infinite; the font
        // factor then falls back to 1 so font sizes stay finite.
        if (double.IsInfinity(_fontScaleFactor))
        {
            _fontScaleFactor = 1;
        }

        // Stored as CameraWidth minus area[0], then subtracted from the image width below. With
        // camera and image both 1280 wide, no crop and area[0] 900, xmargin is 380 and the area's
        // left edge is 1280 - 380 = 900.
        var xmargin = _currentDevice.CameraWidth - (int)_currentDevice.MeasurementAreaSizeData[0];

        var ymargin = _currentDevice.CameraHeight - (int)_currentDevice.MeasurementAreaSizeData[1];

        // Indices 2 and 3 are the measurement area's width and height in pixels.
        var measurementWidth = (int)_currentDevice.MeasurementAreaSizeData[2];

        var measurementHeight = (int)_currentDevice.MeasurementAreaSizeData[3];

        try
        {
            // The line spans the area's width at its vertical midpoint: X1 is the left edge, X2
            // adds measurementWidth, and both Y values add half the area's height.
            Ln_Horizontal_Alignment.X1 = (_expandedImageWidth - (xmargin - _expandedImageWidthMod)) / _imageWidthScaleFactor;
            Ln_Horizontal_Alignment.X2 = (_expandedImageWidth - (xmargin - _expandedImageWidthMod) + measurementWidth) / _imageWidthScaleFactor;
            Ln_Horizontal_Alignment.Y1 = (_expandedImageHeight - (ymargin - _expandedImageHeightMod) + (measurementHeight / 2.0)) / _imageHeightScaleFactor;
            Ln_Horizontal_Alignment.Y2 = (_expandedImageHeight - (ymargin - _expandedImageHeightMod) + (measurementHeight / 2.0)) / _imageHeightScaleFactor;

            // ROI locations are subtracted from the image size, so pixel x = W - (loc - mod); W
            // 1280, loc 300 and mod 0 give 980. ROI1 and ROI4 keep their left edge at that point
            // and put their top one RoiHeight above it.
            TxBx_ROI1.Margin = new Thickness((_expandedImageWidth - (_currentDevice.RoiLocations[0][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor,
                (_expandedImageHeight - (_currentDevice.RoiLocations[0][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor - _currentDevice.RoiHeight / _imageHeightScaleFactor,
                0, 0);
            // ROI2 and ROI3 sit one RoiWidth to the left of and one RoiHeight above the computed
            // point, which makes that point their bottom-right corner.
            TxBx_ROI2.Margin = new Thickness(
                (_expandedImageWidth - (_currentDevice.RoiLocations[1][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor -
                _currentDevice.RoiWidth / _imageWidthScaleFactor,
                (_expandedImageHeight - (_currentDevice.RoiLocations[1][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor -
                _currentDevice.RoiHeight / _imageHeightScaleFactor, 0, 0);
            // Same placement rule as ROI2, using the third location.
            TxBx_ROI3.Margin = new Thickness(
                (_expandedImageWidth - (_currentDevice.RoiLocations[2][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor -
                _currentDevice.RoiWidth / _imageWidthScaleFactor,
                (_expandedImageHeight - (_currentDevice.RoiLocations[2][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor -
                _currentDevice.RoiHeight / _imageHeightScaleFactor, 0, 0);
            // Same placement rule as ROI1, using the fourth location.
            TxBx_ROI4.Margin = new Thickness((_expandedImageWidth - (_currentDevice.RoiLocations[3][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor,
                (_expandedImageHeight - (_currentDevice.RoiLocations[3][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor -
                _currentDevice.RoiHeight / _imageHeightScaleFactor, 0, 0);
            // ROI5 and ROI7 use swapped dimensions (their Width comes from RoiHeight); they extend
            // left by RoiHeight and downward from the point.
            TxBx_ROI5.Margin = new Thickness(
                (_expandedImageWidth - (_currentDevice.RoiLocations[4][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor -
                _currentDevice.RoiHeight / _imageWidthScaleFactor,
                (_expandedImageHeight - (_currentDevice.RoiLocations[4][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor, 0, 0);
            // ROI6 also swaps dimensions, keeping its left edge at the point and rising by
            // RoiWidth above it.
            TxBx_ROI6.Margin = new Thickness((_expandedImageWidth - (_currentDevice.RoiLocations[5][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor,
                (_expandedImageHeight - (_currentDevice.RoiLocations[5][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor -
                _currentDevice.RoiWidth / _imageHeightScaleFactor, 0, 0);
            TxBx_ROI7.Margin = new Thickness(
                (_expandedImageWidth - (_currentDevice.RoiLocations[6][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor -
                _currentDevice.RoiHeight / _imageWidthScaleFactor,
                (_expandedImageHeight - (_currentDevice.RoiLocations[6][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor, 0, 0);
            // The unnumbered transmission box sits at the measurement area's top-left corner and
            // is sized to the whole area below.
            TxBx_Trans.Margin = new Thickness((_expandedImageWidth - (xmargin - _expandedImageWidthMod)) / _imageWidthScaleFactor,
                (_expandedImageHeight - (ymargin - _expandedImageHeightMod)) / _imageHeightScaleFactor, 0, 0);
            // Each numbered transmission ROI is a square of TransmissionRoiSize whose bottom-right
            // corner is the computed point; this needs three entries in TransmissionRoiLocations,
            // each with two coordinates.
            TxBx_Trans1.Margin = new Thickness(
                (_expandedImageWidth - (_currentDevice.TransmissionRoiLocations[0][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor -
                _currentDevice.TransmissionRoiSize / _imageWidthScaleFactor,
                (_expandedImageHeight - (_currentDevice.TransmissionRoiLocations[0][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor -
                _currentDevice.TransmissionRoiSize / _imageHeightScaleFactor, 0, 0);
            TxBx_Trans2.Margin = new Thickness(
                (_expandedImageWidth - (_currentDevice.TransmissionRoiLocations[1][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor -
                _currentDevice.TransmissionRoiSize / _imageWidthScaleFactor,
                (_expandedImageHeight - (_currentDevice.TransmissionRoiLocations[1][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor -
                _currentDevice.TransmissionRoiSize / _imageHeightScaleFactor, 0, 0);
            TxBx_Trans3.Margin = new Thickness(
                (_expandedImageWidth - (_currentDevice.TransmissionRoiLocations[2][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor -
                _currentDevice.TransmissionRoiSize / _imageWidthScaleFactor,
                (_expandedImageHeight - (_currentDevice.TransmissionRoiLocations[2][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor -
                _currentDevice.TransmissionRoiSize / _imageHeightScaleFactor, 0, 0);
        }
        catch
        {
            // Any exception in the block, such as fewer than seven ROI locations, is replaced by
            // this one, and the font and size steps below are skipped.
            throw new Exception("ROI_Locations Empty");
        }
        // Dividing by the averaged factor keeps labels the same size relative to image pixels: a
        // factor of 2 gives 10, and a factor of 0.5 gives 40.
        TxBx_ROI1.FontSize = RoiFontSize / _fontScaleFactor;
        TxBx_ROI2.FontSize = RoiFontSize / _fontScaleFactor;
        TxBx_ROI3.FontSize = RoiFontSize / _fontScaleFactor;
        TxBx_ROI4.FontSize = RoiFontSize / _fontScaleFactor;
        TxBx_ROI5.FontSize = RoiFontSize / _fontScaleFactor;
        TxBx_ROI6.FontSize = RoiFontSize / _fontScaleFactor;
        TxBx_ROI7.FontSize = RoiFontSize / _fontScaleFactor;
        TxBx_Trans.FontSize = RoiFontSize / _fontScaleFactor;
        TxBx_Trans1.FontSize = RoiFontSize / _fontScaleFactor;
        TxBx_Trans2.FontSize = RoiFontSize / _fontScaleFactor;
        TxBx_Trans3.FontSize = RoiFontSize / _fontScaleFactor;

        // Widths convert pixel sizes into display units; ROI5 to ROI7 use RoiHeight to match their
        // swapped placement.
        TxBx_ROI1.Width = _currentDevice.RoiWidth / _imageWidthScaleFactor;
        TxBx_ROI2.Width = _currentDevice.RoiWidth / _imageWidthScaleFactor;
        TxBx_ROI3.Width = _currentDevice.RoiWidth / _imageWidthScaleFactor;
        TxBx_ROI4.Width = _currentDevice.RoiWidth / _imageWidthScaleFactor;
        TxBx_ROI5.Width = _currentDevice.RoiHeight / _imageWidthScaleFactor;
        TxBx_ROI6.Width = _currentDevice.RoiHeight / _imageWidthScaleFactor;
        TxBx_ROI7.Width = _currentDevice.RoiHeight / _imageWidthScaleFactor;
        TxBx_Trans.Width = measurementWidth / _imageWidthScaleFactor;
        TxBx_Trans1.Width = _currentDevice.TransmissionRoiSize / _imageWidthScaleFactor;
        TxBx_Trans2.Width = _currentDevice.TransmissionRoiSize / _imageWidthScaleFactor;
        TxBx_Trans3.Width = _currentDevice.TransmissionRoiSize / _imageWidthScaleFactor;

        // Heights mirror the widths: the swapped boxes use RoiWidth, and the area box uses
        // measurementHeight.
        TxBx_ROI1.Height = _currentDevice.RoiHeight / _imageHeightScaleFactor;
        TxBx_ROI2.Height = _currentDevice.RoiHeight / _imageHeightScaleFactor;
        TxBx_ROI3.Height = _currentDevice.RoiHeight / _imageHeightScaleFactor;
        TxBx_ROI4.Height = _currentDevice.RoiHeight / _imageHeightScaleFactor;
        TxBx_ROI5.Height = _currentDevice.RoiWidth / _imageHeightScaleFactor;
        TxBx_ROI6.Height = _currentDevice.RoiWidth / _imageHeightScaleFactor;
        TxBx_ROI7.Height = _currentDevice.RoiWidth / _imageHeightScaleFactor;
        TxBx_Trans.Height = measurementHeight / _imageHeightScaleFactor;
        TxBx_Trans1.Height = _currentDevice.TransmissionRoiSize / _imageHeightScaleFactor;
        TxBx_Trans2.Height = _currentDevice.TransmissionRoiSize / _imageHeightScaleFactor;
        TxBx_Trans3.Height = _currentDevice.TransmissionRoiSize / _imageHeightScaleFactor;
    }
    #endregion

    #region MouseClicks
    /// <summary>
    ///     Show Button Click Event: Unhides ROI 1
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_ROI1_Clicked(object sender, RoutedEventArgs e)
    {
        // Only Hidden counts as off, so both Visible and Collapsed switch to Hidden; the button
        // colour follows the new state.
        if (TxBx_ROI1.Visibility == Visibility.Hidden)
        {
            TxBx_ROI1.Visibility = Visibility.Visible;
            // The enabled brush comes from the shared UiControls, while the gray one is looked up
            // in this window's resources.
            Btn_Show_ROI1.Background = UiControls.Instance.EnabledButton;
        }
        else
        {
            TxBx_ROI1.Visibility = Visibility.Hidden;

            Btn_Show_ROI1.Background = FindResource("Button_Gray") as Brush;
        }
        // Layout is recomputed after every toggle from the current device data and image size.
        Resize_Elements();
    }

    /// <summary>
    ///     Show Button Click Event: Unhides ROI 2
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_ROI2_Clicked(object sender, RoutedEventArgs e)
    {
        // Same toggle rule as ROI1: Hidden becomes Visible, and anything else becomes Hidden.
        if (TxBx_ROI2.Visibility == Visibility.Hidden)
        {
            TxBx_ROI2.Visibility = Visibility.Visible;
            Btn_Show_ROI2.Background = UiControls.Instance.EnabledButton;
}
        else
        {
            TxBx_ROI2.Visibility = Visibility.Hidden;
            Btn_Show_ROI2.Background = FindResource("Button_Gray") as Brush;
        }

        Resize_Elements();
    }

    /// <summary>
    ///     Show Button Click Event: Unhides ROI 3
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_ROI3_Clicked(object sender, RoutedEventArgs e)
    {
        // Same toggle rule, applied to ROI3 and its button.
        if (TxBx_ROI3.Visibility == Visibility.Hidden)
        {
            TxBx_ROI3.Visibility = Visibility.Visible;
            Btn_Show_ROI3.Background = UiControls.Instance.EnabledButton;
        }
        else
        {
            TxBx_ROI3.Visibility = Visibility.Hidden;

            Btn_Show_ROI3.Background = FindResource("Button_Gray") as Brush;
        }

        Resize_Elements();
    }

    /// <summary>
    ///     Show Button Click Event: Unhides ROI 4
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_ROI4_Clicked(object sender, RoutedEventArgs e)
    {
        // Same toggle rule, applied to ROI4 and its button.
        if (TxBx_ROI4.Visibility == Visibility.Hidden)
        {
            TxBx_ROI4.Visibility = Visibility.Visible;
            Btn_Show_ROI4.Background = UiControls.Instance.EnabledButton;
        }
        else
        {
            TxBx_ROI4.Visibility = Visibility.Hidden;

            Btn_Show_ROI4.Background = FindResource("Button_Gray") as Brush;
        }

        Resize_Elements();
    }

    /// <summary>
    ///     Show Button Click Event: Unhides ROI 5
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_ROI5_Clicked(object sender, RoutedEventArgs e)
    {
        // Same toggle rule; ROI5 keeps its swapped dimensions when shown.
        if (TxBx_ROI5.Visibility == Visibility.Hidden)
        {
            TxBx_ROI5.Visibility = Visibility.Visible;
            Btn_Show_ROI5.Background = UiControls.Instance.EnabledButton;
        }
        else
        {
            TxBx_ROI5.Visibility = Visibility.Hidden;

            Btn_Show_ROI5.Background = FindResource("Button_Gray") as Brush;
        }

        Resize_Elements();
    }

    /// <summary>
    ///     Show Button Click Event: Unhides ROI 6
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_ROI6_Clicked(object sender, RoutedEventArgs e)
    {
        // Same toggle rule, applied to ROI6 and its button.
        if (TxBx_ROI6.Visibility == Visibility.Hidden)
        {
            TxBx_ROI6.Visibility = Visibility.Visible;
            Btn_Show_ROI6.Background = UiControls.Instance.EnabledButton;
        }
        else
        {
            TxBx_ROI6.Visibility = Visibility.Hidden;

            Btn_Show_ROI6.Background = FindResource("Button_Gray") as Brush;
        }

        Resize_Elements();
    }

    /// <summary>
    ///     Show Button Click Event: Unhides ROI 7
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_ROI7_Clicked(object sender, RoutedEventArgs e)
    {
        // Same toggle rule, applied to ROI7 and its button.
        if (TxBx_ROI7.Visibility == Visibility.Hidden)
        {
            TxBx_ROI7.Visibility = Visibility.Visible;
            Btn_Show_ROI7.Background = UiControls.Instance.EnabledButton;
        }
        else
        {
            TxBx_ROI7.Visibility = Visibility.Hidden;

            Btn_Show_ROI7.Background = FindResource("Button_Gray") as Brush;
        }

        Resize_Elements();
    }

    /// <summary>
    ///     Show Button Click Event: Unhides Transmission ROI
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_Trans_Clicked(object sender, RoutedEventArgs e)
    {
        // Same toggle rule, applied to the measurement-area box.
        if (TxBx_Trans.Visibility == Visibility.Hidden)
        {
            TxBx_Trans.Visibility = Visibility.Visible;
            Btn_Show_Trans.Background = UiControls.Instance.EnabledButton;
        }
        else
        {
            TxBx_Trans.Visibility = Visibility.Hidden;

            Btn_Show_Trans.Background = FindResource("Button_Gray") as Brush;
        }

        Resize_Elements();
    }

    /// <summary>
    ///     Show Button Click Event: Unhides Transmission ROI 1
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_Trans1_Clicked(object sender, RoutedEventArgs e)
    {
        // Same toggle rule, applied to the first transmission square.
        if (TxBx_Trans1.Visibility == Visibility.Hidden)
        {
            TxBx_Trans1.Visibility = Visibility.Visible;
            Btn_Show_Trans1.Background = UiControls.Instance.EnabledButton;
        }
        else
        {
            TxBx_Trans1.Visibility = Visibility.Hidden;

            Btn_Show_Trans1.Background = FindResource("Button_Gray") as Brush;
        }

        Resize_Elements();
    }

    /// <summary>
    ///     Show Button Click Event: Unhides Transmission ROI 2
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_Trans2_Clicked(object sender, RoutedEventArgs e)
    {
        // Same toggle rule, applied to the second transmission square.
        if (TxBx_Trans2.Visibility == Visibility.Hidden)
        {
            TxBx_Trans2.Visibility = Visibility.Visible;
            Btn_Show_Trans2.Background = UiControls.Instance.EnabledButton;
        }
        else
        {
            TxBx_Trans2.Visibility = Visibility.Hidden;

            Btn_Show_Trans2.Background = FindResource("Button_Gray") as Brush;
        }

        Resize_Elements();
    }

    /// <summary>
    ///     Show Button Click Event: Unhides Transmission ROI 3
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Show_Trans3_Clicked(object sender, RoutedEventArgs e)
    {
        // Same toggle rule, applied to the third transmission square.
        if (TxBx_Trans3.Visibility == Visibility.Hidden)
        {
            TxBx_Trans3.Visibility = Visibility.Visible;
            Btn_Show_Trans3.Background = UiControls.Instance.EnabledButton;
        }
        else
        {
            TxBx_Trans3.Visibility = Visibility.Hidden;

            Btn_Show_Trans3.Background = FindResource("Button_Gray") as Brush;
        }

        Resize_Elements();
    }
    #endregion

    #region Update
    /// <summary>
    ///     Image Update: Updates Image after Measurement
    /// </summary>
    public void Live_Image_Update()
    {
        // The main window's list selection is used directly as an index into PreviousResults, so
        // both must list rows in the same order.
        ObservableCollection<CheckBoxListViewItem> tempData = UiControls.Instance.TableParams.PreviousResults;
        var index = MainWindow.Main.LstVw_Previouse_Results.SelectedIndex;

        // With no selection the index is -1, and an index past the end also returns; either way
        // the text boxes keep their previous values.
        if (index < 0 || index >= tempData.Count) return;

        var tempRow = tempData[index];

        // Environment.NewLine stacks each label's values on separate lines.
        var breaks = Environment.NewLine;

        // Writes go to MainWindow.ExpandedImage, not necessarily this instance. H1 to H4 take the
        // horizontal fields and V1 to V3 the vertical ones, each shown as H, S, W in μm and C.
        MainWindow.ExpandedImage.TxBx_ROI1.Text =
            $"H1:{breaks}H: {tempRow.Hh1}%{breaks}S: {tempRow.Sh1}%{breaks}W: {tempRow.Wh1}μm{breaks}C: {tempRow.Ch1}%";
        MainWindow.ExpandedImage.TxBx_ROI2.Text =
            $"H2:{breaks}H: {tempRow.Hh2}%{breaks}S: {tempRow.Sh2}%{breaks}W: {tempRow.Wh2}μm{breaks}C: {tempRow.Ch2}%";
        MainWindow.ExpandedImage.TxBx_ROI3.Text =
            $"H3:{breaks}H: {tempRow.Hh3}%{breaks}S: {tempRow.Sh3}%{breaks}W: {tempRow.Wh3}μm{breaks}C: {tempRow.Ch3}%";
        MainWindow.ExpandedImage.TxBx_ROI4.Text =
            $"H4:{breaks}H: {tempRow.Hh4}%{breaks}S: {tempRow.Sh4}%{breaks}W: {tempRow.Wh4}μm{breaks}C: {tempRow.Ch4}%";
        MainWindow.ExpandedImage.TxBx_ROI5.Text =
            $"V1:{breaks}H: {tempRow.Hv1}%{breaks}S: {tempRow.Sv1}%{breaks}W: {tempRow.Wv1}μm{breaks}C: {tempRow.Cv1}%";
        MainWindow.ExpandedImage.TxBx_ROI6.Text =
            $"V2:{breaks}H: {tempRow.Hv2}%{breaks}S: {tempRow.Sv2}%{breaks}W: {tempRow.Wv2}μm{breaks}C: {tempRow.Cv2}%";
        MainWindow.ExpandedImage.TxBx_ROI7.Text =
            $"V3:{breaks}H: {tempRow.Hv3}%{breaks}S: {tempRow.Sv3}%{breaks}W: {tempRow.Wv3}μm{breaks}C: {tempRow.Cv3}%";
        // The area label shows Vt, Dt and Tt; T1 to T3 each show a single value. Only text changes
        // here, not the image.
        MainWindow.ExpandedImage.TxBx_Trans.Text =
            $"T:{breaks}T: {tempRow.Vt}%{breaks}DT: {tempRow.Dt}%{breaks}TT: {tempRow.Tt}%{breaks}";
        MainWindow.ExpandedImage.TxBx_Trans1.Text = $"T1:{breaks}T: {tempRow.T_1}%{breaks}";
        MainWindow.ExpandedImage.TxBx_Trans2.Text = $"T2:{breaks}T: {tempRow.T_2}%{breaks}";
        MainWindow.ExpandedImage.TxBx_Trans3.Text = $"T3:{breaks}T: {tempRow.T_3}%{breaks}";
    }
    #endregion

    #region Comparison
    /// <summary>
    ///     Compare Button Click Event: Opens new Window comparing to input image to the selected one
    /// </summary>
    /// <param name="sender">Calling object</param>
    /// <param name="e">Related arguments</param>
    private void Btn_Compare_Image_Click(object sender, RoutedEventArgs e)
    {
        // An empty list returns silently, before any window is built.
        if (MainWindow.Main.LstVw_Previouse_Results.Items.Count <= 0) return;
        // A list that has items but no selection gets an information prompt and no window.
        if (MainWindow.Main.LstVw_Previouse_Results.SelectedItems.Count <= 0)
        {
            _messageBoxService.ShowInformation("Please select an image to to compare to before comparison", MessageBoxButtons.OK);
            return;
        }
        {
            // Hiding the copy's compare button prevents chained comparisons and makes its Closed
            // handler skip restoring the main window's rectangle. Setting Owner keeps the copy
            // above this window and closes it together with this one.
            var expandedImageWindow = new ExpandedImageWindow
            {
                Btn_Compare_Image =
                {
                    Visibility = Visibility.Hidden
                },
                Owner = this
            };

            // SelectedItems is non-empty here, so SelectedIndex is at least 0.
            var tempIndex = MainWindow.Main.LstVw_Previouse_Results.SelectedIndex;
            var tempRow = UiControls.Instance.TableParams.PreviousResults[tempIndex];

            var breaks = Environment.NewLine;

            // A row without an image shows the shared error image.
            expandedImageWindow.Live_Image.Source = tempRow.Image ?? UiControls.Instance.ErrorImage;
            // Same label layout as Live_Image_Update, but written into the new window.
            expandedImageWindow.TxBx_ROI1.Text =
                $"H1:{breaks}H: {tempRow.Hh1}%{breaks}S: {tempRow.Sh1}%{breaks}W: {tempRow.Wh1}μm{breaks}C: {tempRow.Ch1}%";
            expandedImageWindow.TxBx_ROI2.Text =
                $"H2:{breaks}H: {tempRow.Hh2}%{breaks}S: {tempRow.Sh2}%{breaks}W: {tempRow.Wh2}μm{breaks}C: {tempRow.Ch2}%";
            expandedImageWindow.TxBx_ROI3.Text =
                $"H3:{breaks}H: {tempRow.Hh3}%{breaks}S: {tempRow.Sh3}%{breaks}W: {tempRow.Wh3}μm{breaks}C: {tempRow.Ch3}%";
            expandedImageWindow.TxBx_ROI4.Text =
                $"H4:{breaks}H: {tempRow.Hh4}%{breaks}S: {tempRow.Sh4}%{breaks}W: {tempRow.Wh4}μm{breaks}C: {tempRow.Ch4}%";
            expandedImageWindow.TxBx_ROI5.Text =
                $"V1:{breaks}H: {tempRow.Hv1}%{breaks}S: {tempRow.Sv1}%{breaks}W: {tempRow.Wv1}μm{breaks}C: {tempRow.Cv1}%";
            expandedImageWindow.TxBx_ROI6.Text =
                $"V2:{breaks}H: {tempRow.Hv2}%{breaks}S: {tempRow.Sv2}%{breaks}W: {tempRow.Wv2}μm{breaks}C: {tempRow.Cv2}%";
            expandedImageWindow.TxBx_ROI7.Text =
                $"V3:{breaks}H: {tempRow.Hv3}%{breaks}S: {tempRow.Sv3}%{breaks}W: {tempRow.Wv3}μm{breaks}C: {tempRow.Cv3}%";
            expandedImageWindow.TxBx_Trans.Text =
                $"T:{breaks}T: {tempRow.Vt}%{breaks}DT: {tempRow.Dt}%{breaks}TT: {tempRow.Tt}%{breaks}";
            expandedImageWindow.TxBx_Trans1.Text = $"T1:{breaks}T: {tempRow.T_1}%{breaks}";
            expandedImageWindow.TxBx_Trans2.Text = $"T2:{breaks}T: {tempRow.T_2}%{breaks}";
            expandedImageWindow.TxBx_Trans3.Text = $"T3:{breaks}T: {tempRow.T_3}%{breaks}";


            // Show is non-modal; the copy's Loaded handler then runs Resize_Elements, which
            // rewrites the shared static device and factors.
            expandedImageWindow.Show();
        }
    }
    #endregion
}
