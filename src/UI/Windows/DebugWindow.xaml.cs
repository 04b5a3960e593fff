/*
 * Shows a live camera feed with switchable region-of-interest overlays and offers a manual update
 * check. Debug_Screen_Loaded stores the current device, binds the image to the shared image
 * control and starts a background loop that refreshes that control until the static LiveViewActive
 * flag is cleared by a failed frame or by Debug_Screen_Closing. The Checked handlers show an
 * overlay group and then call Resize_Elements, which converts stored camera-pixel positions and
 * sizes into display margins, widths, heights and font sizes. The size and scale fields are
 * static, so every instance of the window shares them.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelviLin.Business;
using BelviLin.Services;
using BelviLin.Services.Implementations;
using BelviLin.Services.Interfaces;

namespace BelviLin.UI.Windows;

public partial class DebugWindow
{
    /// <summary>
    /// Resolved from the service provider once per window instance, when the field is initialised.
    /// </summary>
    private readonly IUpdateService _updateService = ServiceProvider.GetService<IUpdateService>();
    /// <summary>
    /// Starts from crop offsets 1 and 3, the second offset of each pair subtracted in
    /// Debug_Screen_Loaded; Resize_Elements sets both to zero before it computes any margin.
    /// </summary>
    private static int _expandedImageHeightMod = ImageProcessing.ImageCropOffsets[1];
    private static int _expandedImageWidthMod = ImageProcessing.ImageCropOffsets[3];

    /// <summary>
    /// Camera pixels per displayed pixel on each axis; all three factors are recomputed on each
    /// Resize_Elements call that passes its guard.
    /// </summary>
    private static double _imageHeightScaleFactor;
    private static double _imageWidthScaleFactor;
    private static double _fontScaleFactor;

    /// <summary>
    /// Label size at camera scale; dividing by the font scale factor shrinks it with the image, so
    /// a factor of 4 gives 8.75.
    /// </summary>
    private const int RoiFontSize = 35;
    private static int _expandedImageHeight;
    private static int _expandedImageWidth;

    /// <summary>
    /// Static and set in Debug_Screen_Loaded, so it stays null until the window has loaded, which
    /// the guard in Resize_Elements checks.
    /// </summary>
    private static Models.PelsalorDevice _currentDevice;

    public DebugWindow()
    {
        InitializeComponent();
    }

    private void Debug_Screen_Loaded(object sender, RoutedEventArgs e)
    {
        // Set the Page up.
        _currentDevice = AppService.Instance.PelsalorDevice;

        // Subtract the expanded image cropping offsets from the camera width and height to obtain the:
        // Expanded view image height and width, minus cropping offsets.
        _expandedImageHeight = _currentDevice.CameraHeight - (ImageProcessing.ImageCropOffsets[0] + ImageProcessing.ImageCropOffsets[1]);
        // Example: a camera width of 2048 with offsets 2 and 3 of 24 and 24 gives 2000;
        // Resize_Elements later replaces this with the full camera size.
        _expandedImageWidth = _currentDevice.CameraWidth - (ImageProcessing.ImageCropOffsets[2] + ImageProcessing.ImageCropOffsets[3]);

        // UpdateLiveViewImage writes into this same control, so binding it here makes each new
        // frame appear in the window.
        Live_Image.DataContext = UiControls.Instance.ImageControl;

        // The flag is set before the task starts; otherwise the loop would see it still false from
        // an earlier close and exit at once.
        ImageProcessing.LiveViewActive = true;
        _ = Task.Run(() =>
        {
            // The flag is re-read before each frame, so clearing it from the UI thread ends the
            // loop after the frame in progress.
            while (ImageProcessing.LiveViewActive)
            {
                var result = ImageProcessing.UpdateLiveViewImage(UiControls.Instance.ImageControl);
                // Any non-zero result stops the loop for good; only reloading the window sets the
                // flag again.
                if (result != 0) ImageProcessing.LiveViewActive = false;
            }
        });
    }

    /// <summary>
    /// Positions and sizes every overlay text box from device data, measured in full-frame camera
    /// pixels and converted to display pixels; it runs only from the Checked handlers, so a later
    /// resize of the image does not move the overlays until a box is checked again.
    /// </summary>
    private void Resize_Elements()
    {
        // Device data may not be loaded yet, or a checkbox may be checked before Loaded sets the
        // device or before the image is laid out. The overlays then keep their XAML layout.
        if (_currentDevice?.MeasurementAreaSizeData == null || _currentDevice.RoiLocations == null || _currentDevice.TransmissionRoiLocations == null ||
            Live_Image.ActualWidth == 0 || Live_Image.ActualHeight == 0)
        {
            return;
        }

        // The full camera frame with zero offsets is used, so ROI locations are measured against
        // the whole frame rather than the cropped one.
        _expandedImageHeight = _currentDevice.CameraHeight;
        _expandedImageWidth = _currentDevice.CameraWidth;
        _expandedImageHeightMod = 0;
        _expandedImageWidthMod = 0;

        // Camera pixels per displayed pixel: a 2048-pixel-wide frame shown 512 wide gives 4, so a
        // 200-pixel ROI is drawn 50 wide.
        _imageHeightScaleFactor = _expandedImageHeight / Live_Image.ActualHeight;
        _imageWidthScaleFactor = _expandedImageWidth / Live_Image.ActualWidth;

        // The font factor is the mean of the two axis factors, so 4 and 3 give 3.5 and a label
        // size of 10.
        _fontScaleFactor = (_imageHeightScaleFactor + _imageWidthScaleFactor) / 2;

        // The canvas takes the image's displayed size so that margins, which count from its
        // top-left corner, line up with the picture.
        Cnv_Live_Image_Overlay.Width = Live_Image.ActualWidth;
        Cnv_Live_Image_Overlay.Height = Live_Image.ActualHeight;

        // The measurement area's placement point is stored as distances from the far edges; width
        // 2048 and entry 0 of 1500 give an x of 548, mirrored back below like the ROI locations.
        var xOffset = _currentDevice.CameraWidth - (int)_currentDevice.MeasurementAreaSizeData[0];  // width
        var yOffset = _currentDevice.CameraHeight - (int)_currentDevice.MeasurementAreaSizeData[1]; // height
        var measurementAreaWidth = (int)_currentDevice.MeasurementAreaSizeData[2];  // width
        var measurementAreaHeight = (int)_currentDevice.MeasurementAreaSizeData[3]; // height

        // Set the area of interest data and resize the ROI data.
        TxBx_ROI1.Margin = new Thickness(
            (_expandedImageWidth - (_currentDevice.RoiLocations[0][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor,
            (_expandedImageHeight - (_currentDevice.RoiLocations[0][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor - (_currentDevice.RoiHeight / _imageHeightScaleFactor), // subtract height as origin is bottom left
            0, 0);
        // Each margin mirrors the stored point: left is (width - x) / scale and top is (height -
        // y) / scale, so at width 2048, x of 548 and scale 4 the left edge is 375; subtracting the
        // box size puts the box's right or lower edge on that point.
        TxBx_ROI2.Margin = new Thickness(
            (_expandedImageWidth - (_currentDevice.RoiLocations[1][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor - (_currentDevice.RoiWidth / _imageWidthScaleFactor), // subtract width as origin is bottom left
            (_expandedImageHeight - (_currentDevice.RoiLocations[1][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor - (_currentDevice.RoiHeight / _imageHeightScaleFactor), // subtract height as origin is bottom left
            0, 0);
        TxBx_ROI3.Margin = new Thickness(
            (_expandedImageWidth - (_currentDevice.RoiLocations[2][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor - (_currentDevice.RoiWidth / _imageWidthScaleFactor), // subtract width as origin is bottom left
            (_expandedImageHeight - (_currentDevice.RoiLocations[2][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor - (_currentDevice.RoiHeight / _imageHeightScaleFactor), // subtract height as origin is bottom left
            0, 0);
        TxBx_ROI4.Margin = new Thickness(
            (_expandedImageWidth - (_currentDevice.RoiLocations[3][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor,
            (_expandedImageHeight - (_currentDevice.RoiLocations[3][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor - (_currentDevice.RoiHeight / _imageHeightScaleFactor), // subtract height as origin is bottom left
            0, 0);
        // ROI5 and ROI7 are laid out with width and height swapped, so RoiHeight sets their
        // horizontal offset and width, and their top margin has nothing subtracted.
        TxBx_ROI5.Margin = new Thickness(
            (_expandedImageWidth - (_currentDevice.RoiLocations[4][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor - (_currentDevice.RoiHeight / _imageWidthScaleFactor), // subtract height (as data is rotated) 
            (_expandedImageHeight - (_currentDevice.RoiLocations[4][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor,
            0, 0);
        // ROI6 is also swapped, so RoiWidth, which sets its height, is subtracted from its top
        // margin.
        TxBx_ROI6.Margin = new Thickness(
            (_expandedImageWidth - (_currentDevice.RoiLocations[5][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor,
            (_expandedImageHeight - (_currentDevice.RoiLocations[5][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor - (_currentDevice.RoiWidth / _imageHeightScaleFactor),
            0, 0);
        TxBx_ROI7.Margin = new Thickness(
            (_expandedImageWidth - (_currentDevice.RoiLocations[6][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor - (_currentDevice.RoiHeight / _imageWidthScaleFactor), // subtract height (as data is rotated)
            (_expandedImageHeight - (_currentDevice.RoiLocations[6][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor,
            0, 0);

        // Set the transmission roi position.
        TxBx_Trans.Margin = new Thickness(
            (_expandedImageWidth - (xOffset - _expandedImageWidthMod)) / _imageWidthScaleFactor,
            (_expandedImageHeight - (yOffset - _expandedImageHeightMod)) / _imageHeightScaleFactor,
            0, 0);

        // The three transmission ROIs are squares of TransmissionRoiSize; subtracting it on both
        // axes puts each square's lower-right corner on its mirrored point.
        TxBx_Trans1.Margin = new Thickness(
            (_expandedImageWidth - (_currentDevice.TransmissionRoiLocations[0][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor - (_currentDevice.TransmissionRoiSize / _imageWidthScaleFactor),   // subtract width as origin is bottom left
            (_expandedImageHeight - (_currentDevice.TransmissionRoiLocations[0][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor - (_currentDevice.TransmissionRoiSize / _imageHeightScaleFactor), // subtract height as origin is bottom left
            0, 0);
        TxBx_Trans2.Margin = new Thickness(
            (_expandedImageWidth - (_currentDevice.TransmissionRoiLocations[1][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor - (_currentDevice.TransmissionRoiSize / _imageWidthScaleFactor),
            (_expandedImageHeight - (_currentDevice.TransmissionRoiLocations[1][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor - (_currentDevice.TransmissionRoiSize / _imageHeightScaleFactor),
            0, 0);
        TxBx_Trans3.Margin = new Thickness(
            (_expandedImageWidth - (_currentDevice.TransmissionRoiLocations[2][0] - _expandedImageWidthMod)) / _imageWidthScaleFactor - (_currentDevice.TransmissionRoiSize / _imageWidthScaleFactor),
            (_expandedImageHeight - (_currentDevice.TransmissionRoiLocations[2][1] - _expandedImageHeightMod)) / _imageHeightScaleFactor - (_currentDevice.TransmissionRoiSize / _imageHeightScaleFactor),
            0, 0);

        // Resize the textbox labels
        TxBx_ROI1.FontSize = RoiFontSize / _fontScaleFactor;
        // Every label uses the same size, so all overlays scale together with the image.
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

        // Resize the ROI Textboxes
        TxBx_ROI1.Width = _currentDevice.RoiWidth / _imageWidthScaleFactor;
        TxBx_ROI2.Width = _currentDevice.RoiWidth / _imageWidthScaleFactor;
        TxBx_ROI3.Width = _currentDevice.RoiWidth / _imageWidthScaleFactor;
        TxBx_ROI4.Width = _currentDevice.RoiWidth / _imageWidthScaleFactor;
        // ROI5 to ROI7 swap width and height to match their swapped margins above.
        TxBx_ROI5.Width = _currentDevice.RoiHeight / _imageWidthScaleFactor;
        TxBx_ROI6.Width = _currentDevice.RoiHeight / _imageWidthScaleFactor;
        TxBx_ROI7.Width = _currentDevice.RoiHeight / _imageWidthScaleFactor;
        // The measurement-area box takes entries 2 and 3 of the size data as its width and height
        // in camera pixels.
        TxBx_Trans.Width = measurementAreaWidth / _imageWidthScaleFactor;
        TxBx_Trans1.Width = _currentDevice.TransmissionRoiSize / _imageWidthScaleFactor;
        TxBx_Trans2.Width = _currentDevice.TransmissionRoiSize / _imageWidthScaleFactor;
        TxBx_Trans3.Width = _currentDevice.TransmissionRoiSize / _imageWidthScaleFactor;

        // Resize the ROI Textboxes
        TxBx_ROI1.Height = _currentDevice.RoiHeight / _imageHeightScaleFactor;
        TxBx_ROI2.Height = _currentDevice.RoiHeight / _imageHeightScaleFactor;
        TxBx_ROI3.Height = _currentDevice.RoiHeight / _imageHeightScaleFactor;
        TxBx_ROI4.Height = _currentDevice.RoiHeight / _imageHeightScaleFactor;
        TxBx_ROI5.Height = _currentDevice.RoiWidth / _imageHeightScaleFactor;
        TxBx_ROI6.Height = _currentDevice.RoiWidth / _imageHeightScaleFactor;
        TxBx_ROI7.Height = _currentDevice.RoiWidth / _imageHeightScaleFactor;
        TxBx_Trans.Height = measurementAreaHeight / _imageHeightScaleFactor;
        TxBx_Trans1.Height = _currentDevice.TransmissionRoiSize / _imageHeightScaleFactor;
        TxBx_Trans2.Height = _currentDevice.TransmissionRoiSize / _imageHeightScaleFactor;
        TxBx_Trans3.Height = _currentDevice.TransmissionRoiSize / _imageHeightScaleFactor;
    }

    /// <summary>
    /// The boxes are shown before they are positioned; if the guard in Resize_Elements returns
    /// early, they appear at their XAML layout.
    /// </summary>
    private void ChBx_Show_Sharpness_Haze_ROIs_Checked(object sender, RoutedEventArgs e)
    {
        TxBx_ROI1.Visibility = Visibility.Visible;
        TxBx_ROI2.Visibility = Visibility.Visible;
        TxBx_ROI3.Visibility = Visibility.Visible;
        TxBx_ROI4.Visibility = Visibility.Visible;
        TxBx_ROI5.Visibility = Visibility.Visible;
        TxBx_ROI6.Visibility = Visibility.Visible;
        TxBx_ROI7.Visibility = Visibility.Visible;
        Resize_Elements();
    }

    private void ChBx_Show_Transmission_ROIs_Checked(object sender, RoutedEventArgs e)
    {
        TxBx_Trans.Visibility = Visibility.Visible;
        TxBx_Trans1.Visibility = Visibility.Visible;
        TxBx_Trans2.Visibility = Visibility.Visible;
        TxBx_Trans3.Visibility = Visibility.Visible;
        Resize_Elements();
    }

    /// <summary>
    /// Only hides the boxes; their last computed positions and sizes stay and are recomputed the
    /// next time the group is checked.
    /// </summary>
    private void ChBx_Show_Sharpness_Haze_ROIs_Unchecked(object sender, RoutedEventArgs e)
    {
        TxBx_ROI1.Visibility = Visibility.Hidden;
        TxBx_ROI2.Visibility = Visibility.Hidden;
        TxBx_ROI3.Visibility = Visibility.Hidden;
        TxBx_ROI4.Visibility = Visibility.Hidden;
        TxBx_ROI5.Visibility = Visibility.Hidden;
        TxBx_ROI6.Visibility = Visibility.Hidden;
        TxBx_ROI7.Visibility = Visibility.Hidden;
    }

    private void ChBx_Show_Transmission_ROIs_Unchecked(object sender, RoutedEventArgs e)
    {
        TxBx_Trans.Visibility = Visibility.Hidden;
        TxBx_Trans1.Visibility = Visibility.Hidden;
        TxBx_Trans2.Visibility = Visibility.Hidden;
        TxBx_Trans3.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Clearing the flag ends the background loop after its current frame, so the loop does not
    /// keep running after the window closes.
    /// </summary>
    private void Debug_Screen_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        ImageProcessing.LiveViewActive = false;
    }

    private void BtnCheckForUpdates_OnClick(object sender, RoutedEventArgs e)
    {
        // The returned task is not awaited, so the click handler returns at once and any exception
        // stays inside that task.
        _updateService.CheckForUpdatesAsync(true);
    }
}
