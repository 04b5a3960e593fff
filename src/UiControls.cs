#region

using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelviLin.Business;
using static BelviLin.Business.Graphing;
using BelviLin.Communications;
using BelviLin.Models;
using BelviLin.Services.Implementations;
using BelviLin.UI.Windows;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

#endregion

namespace BelviLin;

/// <summary>
/// Holds the UI-facing state for the window: table rows, totals, trace flags and clock values in
/// TableParams, the five display strings in UiMetricStorage, and the overlay scale factors that
/// Resize_Elements computes. The constructor is public, so an object made with new UiControls()
/// gets its own copies of all this state and is not the object returned by Instance, although both
/// still write the same MainWindow.Main controls.
/// </summary>
public class UiControls
{
    // Create a lazy instance of UiControls
    private static readonly Lazy<UiControls> _instance = new(() => new UiControls());

    /// <summary>
    /// Base size for the region overlay text, in camera pixels. Resize_Elements divides it by the
    /// averaged scale factor, so when the camera frame is shown at half size (factor 2 on both
    /// axes) the text is set to 17.5.
    /// </summary>
    private const int RoiFontSize = 35;

    /// <summary>
    /// Parsed from its hex string once, when the type is first initialised. EnabledButton below
    /// wraps it in a brush so that callers can share one brush instead of building a new one for
    /// each button.
    /// </summary>
    private static readonly Color JalsavoBlue = (Color)ColorConverter.ConvertFromString("#FF1A64B7");

    // Scaling factors for UI elements (not image size)
    private double _imageHeightScaleFactor;
    /// <summary>
    /// Camera pixels per displayed pixel on each axis, written only by Resize_Elements. Every
    /// margin, width and height that Resize_Elements sets is a camera-pixel value divided by one of
    /// these, so they must be set before any placement is done; until the first successful call
    /// they hold 0.
    /// </summary>
    private double _imageWidthScaleFactor;
    /// <summary>
    /// Mean of the two image factors, used only to scale RoiFontSize, so the text follows the
    /// overall zoom rather than a single axis. Example: factors 2.0 and 1.5 average to 1.75, giving
    /// a font size of 35 / 1.75 = 20.
    /// </summary>
    private double _fontScaleFactor;

    /// <summary>
    /// Frame size that region coordinates are mirrored against, plus the offset subtracted from
    /// each coordinate before mirroring. The constructor starts them at the cropped size and crop
    /// offsets; each time Resize_Elements gets past its early checks it resets them to the full
    /// camera size and zero offsets, so from then on the crop values no longer affect the overlay.
    /// </summary>
    private int _expandedImageHeight;
    /// <summary>
    /// Starts as crop offset index 1, which the constructor also subtracts from the camera height;
    /// crop offset index 3 plays the same part for the width two lines below.
    /// </summary>
    private int _expandedImageHeightMod = ImageProcessing.ImageCropOffsets[1];
    private int _expandedImageWidth;
    private int _expandedImageWidthMod = ImageProcessing.ImageCropOffsets[3];

    /// <summary>
    /// Built once from the application base directory when the instance is created. Display_Results
    /// does not use this field for its fallback picture; it builds a new image from the same path
    /// on the UI thread each time it needs one.
    /// </summary>
    public readonly BitmapImage ErrorImage = new(new Uri(AppDomain.CurrentDomain.BaseDirectory + "//Resources//Images//NoImage.bmp"));

    public readonly SolidColorBrush EnabledButton = new(JalsavoBlue);

    /// <summary>
    /// Hidden_Time_Start keeps its clock loop going only while this holds exactly "Running".
    /// Setting any other string ends that loop within about a second; setting it back to "Running"
    /// does not restart the loop, which needs a new call to Hidden_Time_Start.
    /// </summary>
    public string DateTimeStatus = "Running";
    public bool TableHeaderOrderLocked;
    /// <summary>
    /// Shared by most methods here: Display_Results appends rows to it, Get_Totals fills its four
    /// totals rows, Header_Click toggles its per-column flags, Create_Selected_Results_Graph reads
    /// the flags and trace colours, and Hidden_Time_Start writes its clock angles and month name.
    /// </summary>
    public readonly TableParameters TableParams = new();
    public readonly GeneralUiBindings GeneralUiBindings = new();
    public readonly ImageControl ImageControl = new();

    /// <summary>
    /// Five display strings indexed 0 H, 1 T, 2 W, 3 S, 4 C. Display_Results and
    /// Clear_Main_Screen_Data write all five, and the two swap methods read them back, so W and C
    /// are kept even while T and S are the values on screen. That lets a later swap show the latest
    /// measurement straight away without taking another sample.
    /// </summary>
    public readonly string[] UiMetricStorage = new string[5];

    // Main method to access the UiControls instance
    public static UiControls Instance => _instance.Value;

    /// <summary>
    /// A window object is created along with the instance. WPF only lets windows be created on an
    /// STA thread, so the first read of Instance, which runs this initialiser through the Lazy, has
    /// to happen on such a thread, normally the UI thread.
    /// </summary>
    public DebugWindow Debug = new();

    /// <summary>
    /// Reads AppService.Instance.PelsalorDevice, so that device must exist before Instance is first
    /// read. If this constructor throws, the Lazy created with its default mode keeps the exception
    /// and rethrows it on every later read of Instance instead of retrying.
    /// </summary>
    public UiControls()
    {
        // Cropped height is the camera height minus crop offsets 0 and 1. Example: a camera 1080
        // pixels high with offsets 40 and 60 gives 1080 - (40 + 60) = 980.
        _expandedImageHeight = AppService.Instance.PelsalorDevice.CameraHeight -
                               (ImageProcessing.ImageCropOffsets[0] + ImageProcessing.ImageCropOffsets[1]);
        // Cropped width is formed the same way from crop offsets 2 and 3, so a 1920-pixel-wide
        // camera with offsets 100 and 100 gives 1720.
        _expandedImageWidth = AppService.Instance.PelsalorDevice.CameraWidth -
                              (ImageProcessing.ImageCropOffsets[2] + ImageProcessing.ImageCropOffsets[3]);
    }

    /// <summary>
    /// Rebuilds the interface combo box from EthernetCommunications.StoredAdapters in list order,
    /// so a selected index in the combo box refers to the adapter at the same index in
    /// StoredAdapters. Only the Description text is shown, and two adapters with the same
    /// description appear as two identical entries. The control is written directly, so this must
    /// run on the UI thread.
    /// </summary>
    public void Get_Network_adapters()
    {
        // Clearing first keeps repeated calls from stacking a second copy of each adapter under
        // the first.
        MainWindow.Main.CbBx_Ethernet_Interface_Selection.Items.Clear();
        foreach (var adapter in EthernetCommunications.StoredAdapters)
        {
            MainWindow.Main.CbBx_Ethernet_Interface_Selection.Items.Add(adapter.Description);
        }
    }

    /// <summary>
    ///     GetScrollViewer gets the ScrollViewer from the Selected Results List allowing for control in all table positions
    /// </summary>
    /// <param name="obj">A dependency object to compare against</param>
    /// <returns></returns>
    public DependencyObject GetScrollViewer(DependencyObject obj)
    {
        // Searches the visual tree depth-first in pre-order: obj itself is tested first, then each
        // child subtree in child order, and the first ScrollViewer found anywhere below is
        // returned. The result is null when none exists under obj, which is also what a control
        // gives before its template has been applied and its visual children exist.
        if (obj is ScrollViewer) return obj;

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            var child = VisualTreeHelper.GetChild(obj, i);

            var result = GetScrollViewer(child);
            // A null from one child only means that subtree held no ScrollViewer; the loop goes on
            // to the next sibling instead of stopping.
            if (result != null) return result;
        }

        return null;
    }

    /// <summary>
    ///     This method is used to sync the UI for other connected instruments
    /// </summary>
    /// <param name="input">The UI element to be syncd</param>
    /// <param name="value">The UI values for the element</param>
    public void SyncUi(string input, object value)
    {
        // Each case is run on a thread-pool task, and every change is marshalled onto the UI
        // thread with Dispatcher.Invoke, so the caller returns at once without waiting for the
        // control to change. Keys not listed here fall through and change nothing. An exception
        // inside the task, such as a cast that fails, is stored on the task, which nothing here
        // awaits or checks.
        Task.Run(() =>
        {
            switch (input)
            {
                case "Btn_Take_Multi_Sample_Enable":
                    MainWindow.Main.Dispatcher.Invoke(
                        () => { MainWindow.Main.Btn_Take_Multiple_Samples.IsEnabled = true; });
                    break;
                case "Btn_Take_Multi_Sample_Disable":
                    MainWindow.Main.Dispatcher.Invoke(
                        () => { MainWindow.Main.Btn_Take_Multiple_Samples.IsEnabled = false; });
                    break;
                // Both keys enable the same local tare button, so either name from the sending
                // side turns it on.
                case "Btn_Tare_PC_Enable":
                case "Btn_Tare_Instrument_Enable":
                    MainWindow.Main.Dispatcher.Invoke(() => { MainWindow.Main.Btn_Tare_Instrument.IsEnabled = true; });
                    break;
                case "Btn_Tare_Instrument_Disable":
                    MainWindow.Main.Dispatcher.Invoke(() =>
                    {
                        MainWindow.Main.Btn_Tare_Instrument.IsEnabled = false;
                    });
                    break;
                // value must hold a boxed double; a boxed int, float or string makes the (double)
                // unboxing cast throw inside the task, leaving the bar unchanged.
                case "PrBr_Main_ProgressBar_Value":
                    MainWindow.Main.Dispatcher.Invoke(() =>
                    {
                        MainWindow.Main.PrBr_Main_ProgressBar.Value = (double)value;
                    });
                    break;
                // Any object is accepted because ToString is used, but a null value would throw
                // here and the status text would stay as it was.
                case "TxBl_Status_Text":
                    MainWindow.Main.Dispatcher.Invoke(() =>
                    {
                        MainWindow.Main.TxBl_Status.Text = value.ToString();
                    });
                    break;
                // value must hold a boxed bool. The swap methods write controls directly, which is
                // why they are called inside the dispatcher rather than straight from the task.
                case "Swap_S_For_C":
                    MainWindow.Main.Dispatcher.Invoke(() =>
                    {
                        Swap_Sharpness_For_Clarity((bool)value);
                    });
                    break;
                case "Swap_T_For_W":
                    MainWindow.Main.Dispatcher.Invoke(() =>
                    {
                        Swap_Transmission_For_Waviness((bool)value);
                    });
                    break;
            }
        });
    }

    /// <summary>
    ///     Swap_Sharpness_For_Clarity changes the button to display clarity and changes any stored values to be output as
    ///     Clarity
    ///     else changes it to sharpness
    /// </summary>
    /// <param name="input">The sent value C for clarity and S for Sharpness</param>
    public void Swap_Sharpness_For_Clarity(bool input)
    {
        // True switches the display to clarity: the button reads C and the value text comes from
        // UiMetricStorage[4]; false goes back to S and UiMetricStorage[3]. The AppService flag is
        // what Display_Results and Clear_Main_Screen_Data later read to choose which string to
        // show, so it is set together with the label. Controls are written directly, so callers
        // must be on the UI thread, as SyncUi arranges through the dispatcher.
        if (input)
        {
            AppService.Instance.SwapSharpnessToClarity = true;
            MainWindow.Main.Btn_S.Content = "C";
            MainWindow.Main.TxBl_S_Value.Text = UiMetricStorage[4];
        }
        else
        {
            AppService.Instance.SwapSharpnessToClarity = false;
            MainWindow.Main.Btn_S.Content = "S";
            MainWindow.Main.TxBl_S_Value.Text = UiMetricStorage[3];
        }
    }

    /// <summary>
    ///     Swap_Transmission_For_Waviness changes the button to display Waviness and changes any stored values to be output as
    ///     Waviness
    ///     else changes it to Transmission
    /// </summary>
    /// <param name="input">The sent value W for waviness and T for Transmission</param>
    public void Swap_Transmission_For_Waviness(bool input)
    {
        // True shows waviness: the button reads W and the text comes from UiMetricStorage[2];
        // false shows transmission from UiMetricStorage[1]. The flag set here decides which of the
        // two strings Display_Results and Clear_Main_Screen_Data put on screen afterwards, so
        // label and flag stay in step.
        if (input)
        {
            AppService.Instance.SwapTransmissionToWaviness = true;
            MainWindow.Main.Btn_Tmitance.Content = "W";
            MainWindow.Main.TxBl_Tmitance_Value.Text = UiMetricStorage[2];
        }
        else
        {
            AppService.Instance.SwapTransmissionToWaviness = false;
            MainWindow.Main.Btn_Tmitance.Content = "T";
            MainWindow.Main.TxBl_Tmitance_Value.Text = UiMetricStorage[1];
        }
    }

    /// <summary>
    ///     Disable_All_Buttons disables all buttons in the left sidebar and remote devices if connected
    /// </summary>
    public void Disable_All_Buttons()
    {
        // Dispatcher.Invoke blocks until the UI thread has switched both buttons off, so the
        // remote messages below are only sent after the local change has been made. Clear List is
        // left as it is here.
        MainWindow.Main.Dispatcher.Invoke(() =>
        {
            MainWindow.Main.Btn_Take_Multiple_Samples.IsEnabled = false;
            MainWindow.Main.Btn_Tare_Instrument.IsEnabled = false;
        });
        // Remote messages are sent only in remote mode; three keys go out, one more than the local
        // buttons changed above.
        if (AppService.Instance.RemoteMode)
        {
            EthernetCommunications.Sync_UI_Element("Btn_Take_1_Sample_Disable", null);
            EthernetCommunications.Sync_UI_Element("Btn_Take_Multi_Sample_Disable", null);
            EthernetCommunications.Sync_UI_Element("Btn_Tare_Instrument_Disable", null);
        }
    }

    /// <summary>
    ///     Disable_Other_Buttons disables other buttons depending on the one that is currently being pressed
    /// </summary>
    /// <param name="button">The button being clicked</param>
    public void Disable_Other_Buttons(FrameworkElement button)
    {
        // Written for a button's click handler, so it sets controls directly without the
        // dispatcher and must run on the UI thread. The multi-sample branch leaves that button
        // itself enabled and disables only tare, while the tare branch disables both buttons. The
        // sync messages in both branches go out whether or not RemoteMode is set.
        if (button == MainWindow.Main.Btn_Take_Multiple_Samples)
        {
            MainWindow.Main.Btn_Tare_Instrument.IsEnabled = false;
            EthernetCommunications.Sync_UI_Element("Btn_Take_1_Sample_Disable", null);
            EthernetCommunications.Sync_UI_Element("Btn_Tare_Instrument_Disable", null);
        }
        else if (button == MainWindow.Main.Btn_Tare_Instrument)
        {
            MainWindow.Main.Btn_Take_Multiple_Samples.IsEnabled = false;
            MainWindow.Main.Btn_Tare_Instrument.IsEnabled = false;
            EthernetCommunications.Sync_UI_Element("Btn_Take_1_Sample_Disable", null);
            EthernetCommunications.Sync_UI_Element("Btn_Take_Multi_Sample_Disable", null);
            EthernetCommunications.Sync_UI_Element("Btn_Tare_Instrument_Disable", null);
        }

        // Clear List is disabled in every case, including when button matches neither branch, so
        // the list can't be cleared while an action is in progress.
        MainWindow.Main.Btn_Clear_List.IsEnabled = false;
    }

    /// <summary>
    ///     Enable_All_Buttons enables all the side menu buttons and when in remote mode enables the remote devices buttons
    /// </summary>
    public void Enable_All_Buttons()
    {
        // Unlike Disable_All_Buttons this also re-enables Clear List, which Disable_Other_Buttons
        // switched off; calling it after either disable method returns all three buttons to
        // enabled.
        MainWindow.Main.Dispatcher.Invoke(() =>
        {
            MainWindow.Main.Btn_Take_Multiple_Samples.IsEnabled = true;
            MainWindow.Main.Btn_Tare_Instrument.IsEnabled = true;
            MainWindow.Main.Btn_Clear_List.IsEnabled = true;
        });
        if (AppService.Instance.RemoteMode)
        {
            EthernetCommunications.Sync_UI_Element("Btn_Take_1_Sample_Enable", null);
            EthernetCommunications.Sync_UI_Element("Btn_Take_Multi_Sample_Enable", null);
            EthernetCommunications.Sync_UI_Element("Btn_Tare_Instrument_Enable", null);
        }
    }

    /// <summary>
    ///     Enable_Startup_Buttons enables the live view, calibrate and tare button at startup
    /// </summary>
    public void Enable_Startup_Buttons()
    {
        // Startup state: live view and tare on, multi-sample off. The remote messages repeat the
        // tare and sampling state, but live view is not among them, so remote instruments keep
        // their own live-view state.
        MainWindow.Main.Dispatcher.Invoke(() =>
        {
            MainWindow.Main.Btn_Live_View.IsEnabled = true;
            MainWindow.Main.Btn_Take_Multiple_Samples.IsEnabled = false;
            MainWindow.Main.Btn_Tare_Instrument.IsEnabled = true;
        });
        if (AppService.Instance.RemoteMode)
        {
            EthernetCommunications.Sync_UI_Element("Btn_Take_1_Sample_Disable", null);
            EthernetCommunications.Sync_UI_Element("Btn_Take_Multi_Sample_Disable", null);
            EthernetCommunications.Sync_UI_Element("Btn_Tare_Instrument_Enable", null);
        }
    }

    /// <summary>
    ///     Update_Image_Panel changes the arrow direction and image display size by altering the image column and grid
    ///     proportions
    /// </summary>
    public void Update_Image_Panel()
    {
        // The expand arrow's visibility stands for the panel state: hidden means the panel is
        // open, so this branch closes it by giving the column a star weight of 0, which leaves it
        // no share of the space. The other branch reopens it with weight 1. Both branches set both
        // arrows, so after every call exactly one of them is visible.
        if (MainWindow.Main.Poly_Image_Expand_Arrow.Visibility == Visibility.Hidden)
        {
            MainWindow.Main.Poly_Image_Collapse_Arrow.Visibility = Visibility.Hidden;
            MainWindow.Main.Poly_Image_Expand_Arrow.Visibility = Visibility.Visible;
            MainWindow.Main.ColDef_Image_Panel.Width = new GridLength(0, GridUnitType.Star);
        }
        else
        {
            MainWindow.Main.Poly_Image_Collapse_Arrow.Visibility = Visibility.Visible;
            MainWindow.Main.Poly_Image_Expand_Arrow.Visibility = Visibility.Hidden;
            MainWindow.Main.ColDef_Image_Panel.Width = new GridLength(1, GridUnitType.Star);
        }
    }

    /// <summary>
    ///     Update_ASTM_Plate_Display updates the front facing UI with ASTM when ASTM is selected as the test case in settings
    /// </summary>
    /// <param name="hazePlate"></param>
    public void Update_ASTM_Plate_Display(bool hazePlate)
    {
        // The AppService flag is set first; Display_Results writes it into each new row's Astm
        // field as "True" or "False". The small label under H shows "ASTM" while the flag is on
        // and is blanked when it is off.
        if (hazePlate)
        {
            AppService.Instance.HazePlate = true;
            MainWindow.Main.Dispatcher.Invoke(() => { MainWindow.Main.TxBl_Haze_Small.Text = "ASTM"; });
        }
        else
        {
            AppService.Instance.HazePlate = false;
            MainWindow.Main.Dispatcher.Invoke(() => { MainWindow.Main.TxBl_Haze_Small.Text = ""; });
        }
    }

    /// <summary>
    ///     Update_Progress_Bar Updates the progress bar amount, on connected remote devices it syncs the progress bar between
    ///     them
    /// </summary>
    /// <param name="value">The value in a double to set the progress bar to</param>
    public void Update_Progress_Bar(double value)
    {
        // The local bar is set first, then the same double goes to remote instruments under the
        // key that SyncUi's progress case handles, where it is read back with a (double) cast.
        MainWindow.Main.Dispatcher.Invoke(() => { MainWindow.Main.PrBr_Main_ProgressBar.Value = value; });
        if (AppService.Instance.RemoteMode)
        {
            EthernetCommunications.Sync_UI_Element("PrBr_Main_ProgressBar_Value", value);
        }
    }

    /// <summary>
    ///     Update_Status_Text Updates the text in the blue bar, on connected remote devices it syncs the text between them
    /// </summary>
    /// <param name="text">A string to set the UI element text too</param>
    public void Update_Status_Text(string text)
    {
        // Local text first, then the same text goes out under the TxBl_Status_Text key that SyncUi
        // applies on the receiving side.
        MainWindow.Main.Dispatcher.Invoke(() => { MainWindow.Main.TxBl_Status.Text = text; });
        if (AppService.Instance.RemoteMode)
        {
            EthernetCommunications.Sync_UI_Element("TxBl_Status_Text", text);
        }
    }

    /// <summary>
    ///     Reset_UI refreshes the ui back to the starting state after displaying measurements
    /// </summary>
    public void Reset_UI()
    {
        // Both button styles are restored inside one dispatcher call. Change_Button_Styles makes
        // its own Dispatcher.Invoke, which runs straight away because it is already on the UI
        // thread, so its remote style messages are sent from the UI thread as well.
        MainWindow.Main.Dispatcher.Invoke(() =>
        {
            Change_Button_Styles(MainWindow.Main.Btn_Take_Multiple_Samples, "MeasurementStyle");
            Change_Button_Styles(MainWindow.Main.Btn_Tare_Instrument, "TareStyle");
        });
        // Zero progress and empty status text are also sent to remote instruments when remote mode
        // is on, through the two update methods below.
        Update_Progress_Bar(0.0);
        Update_Status_Text("");
    }

    /// <summary>
    ///     Enable_Save_Load_Buttons Enables all save and load buttons
    /// </summary>
    public void Enable_Save_Load_Buttons()
    {
        // All five file and list buttons switch on together; Disable_Save_Load_Buttons switches
        // the same five off, so the two methods are exact opposites.
        MainWindow.Main.Dispatcher.Invoke(() =>
        {
            MainWindow.Main.Btn_Save_CSV.IsEnabled = true;
            MainWindow.Main.Btn_Save_PRJ.IsEnabled = true;
            MainWindow.Main.Btn_Load_CSV.IsEnabled = true;
            MainWindow.Main.Btn_Load_PRJ.IsEnabled = true;
            MainWindow.Main.Btn_Clear_List.IsEnabled = true;
        });
    }

    /// <summary>
    ///     Disable_Save_Load_Buttons Disables all save and load buttons
    /// </summary>
    public void Disable_Save_Load_Buttons()
    {
        MainWindow.Main.Dispatcher.Invoke(() =>
        {
            MainWindow.Main.Btn_Save_CSV.IsEnabled = false;
            MainWindow.Main.Btn_Save_PRJ.IsEnabled = false;
            MainWindow.Main.Btn_Load_CSV.IsEnabled = false;
            MainWindow.Main.Btn_Load_PRJ.IsEnabled = false;
            MainWindow.Main.Btn_Clear_List.IsEnabled = false;
        });
    }

    /// <summary>
    ///     Updates all the data UI elements on the main window back to the default values
    /// </summary>
    public void Clear_Main_Screen_Data()
    {
        // Remote instruments get the same placeholder strings under their metric keys: one decimal
        // place for the T family, μm for the W family and two places elsewhere, the same shapes
        // Display_Results sends once real values exist.
        if (AppService.Instance.RemoteMode)
        {
            EthernetCommunications.Sync_UI_Element("H", "-.--%");
            EthernetCommunications.Sync_UI_Element("HH", "-.--%");
            EthernetCommunications.Sync_UI_Element("HV", "-.--%");
            EthernetCommunications.Sync_UI_Element("T", "-.-%");
            EthernetCommunications.Sync_UI_Element("T1", "-.-%");
            EthernetCommunications.Sync_UI_Element("T2", "-.-%");
            EthernetCommunications.Sync_UI_Element("T3", "-.-%");
            EthernetCommunications.Sync_UI_Element("W", "-.--μm");
            EthernetCommunications.Sync_UI_Element("WH", "-.--μm");
            EthernetCommunications.Sync_UI_Element("WV", "-.--μm");
            EthernetCommunications.Sync_UI_Element("S", "-.--%");
            EthernetCommunications.Sync_UI_Element("SH", "-.--%");
            EthernetCommunications.Sync_UI_Element("SV", "-.--%");
            EthernetCommunications.Sync_UI_Element("C", "-.--%");
            EthernetCommunications.Sync_UI_Element("CH", "-.--%");
            EthernetCommunications.Sync_UI_Element("CV", "-.--%");
        }

        // Placeholders follow the UiMetricStorage index order H, T, W, S, C, so a swap made before
        // the next measurement still shows a placeholder with the right unit.
        UiMetricStorage[0] = "-.--%";
        UiMetricStorage[1] = "-.-%";
        UiMetricStorage[2] = "-.--μm";
        UiMetricStorage[3] = "-.--%";
        UiMetricStorage[4] = "-.--%";

        MainWindow.Main.Dispatcher.Invoke(() =>
        {
            // Only the T/W text looks at its swap flag here. The S/C text always reads index 3,
            // which shows the same "-.--%" as index 4 would, because both placeholders are
            // identical.
            if (AppService.Instance.SwapTransmissionToWaviness)
            {
                MainWindow.Main.TxBl_Tmitance_Value.Text = UiMetricStorage[2];
            }
            else
            {
                MainWindow.Main.TxBl_Tmitance_Value.Text = UiMetricStorage[1];
            }

            MainWindow.Main.TxBl_S_Value.Text = UiMetricStorage[3];
            MainWindow.Main.TxBl_H_Value.Text = UiMetricStorage[0];
        });
    }

    /// <summary>
    ///     Change_Button_Styles Changes the styles of the measurement and tare buttons when connected to a remote device (to
    ///     make the UI uniform between all connected devices)
    /// </summary>
    /// <param name="button">The button to be changed</param>
    /// <param name="styleString">A key to the resource in App.xaml</param>
    /// <returns>An integer used for debugging as to whether the styles were changed successfully</returns>
    public int Change_Button_Styles(FrameworkElement button, string styleString)
    {
        // returned stays 0 unless remote mode is on and button is one of the two known buttons;
        // then it is whatever Sync_UI_Element returns. In the multi-sample case two messages go
        // out and only the second one's result is kept.
        var returned = 0;
        // FindResource throws when styleString names no resource, so the key must exist; if the
        // resource exists but isn't a Style, the as cast gives null and null is then assigned to
        // the button's Style.
        var style = MainWindow.Main.FindResource(styleString) as Style;
        if (button == MainWindow.Main.Btn_Take_Multiple_Samples)
        {
            if (AppService.Instance.RemoteMode)
            {
                EthernetCommunications.Sync_UI_Element("Btn_Take_1_Sample_Style", styleString);
                returned = EthernetCommunications.Sync_UI_Element("Btn_Take_Multi_Sample_Style", styleString);
            }
        }
        else if (button == MainWindow.Main.Btn_Tare_Instrument)
        {
            if (AppService.Instance.RemoteMode)
                returned = EthernetCommunications.Sync_UI_Element("Btn_Tare_Instrument_Style", styleString);
        }

        // The local style is applied last and always through the dispatcher, so the remote
        // messages above go out before the local button changes.
        MainWindow.Main.Dispatcher.Invoke(() => { button.Style = style; });
        return returned;
    }

    /// <summary>
    ///     Display_Results updates all UI elements in the Main Window, this method also handles any conversions necessary
    ///     between microns and percentage as well as updating database data (including max, min, mean, standard deviation),
    ///     updates graphs, images and any expanded windows.
    /// </summary>
    /// <param name="currentDevice">Used to provide the serial number of the device</param>
    /// <param name="sValue">The S value</param>
    /// <param name="cValue">The C value</param>
    /// <param name="hValue">The H value</param>
    /// <param name="vtValue">The VT value</param>
    /// <param name="dtValue">The DT value</param>
    /// <param name="ttValue">The TT value</param>
    /// <param name="wValue">The W value</param>
    /// <param name="roiS">The S quad values</param>
    /// <param name="roiC">The C quad values</param>
    /// <param name="roiT">The T quad values</param>
    /// <param name="roiH">The H quad values</param>
    /// <param name="roiW">The W quad values</param>
    /// <param name="image">The measurement image</param>
    /// <param name="userData">The user entered custom data</param>
    public async void Display_Results(PelsalorDevice currentDevice, double sValue, double cValue, double hValue,
        double vtValue,
        double dtValue, double ttValue, double wValue, double[] roiS, double[] roiC, double[] roiT, double[] roiH,
        double[] roiW, BitmapSource image, string[] userData)
    {
        // This If block checks to see if we are debug mode to display unfiltered results.
        if (!AppService.Instance.DebugMode) // Unalter results when debug is on.
        {
            // Outside debug mode each S and C region value is held to 0..100, and NaN becomes 100;
            // the NaN test comes last because NaN fails both range comparisons. Example: -3
            // becomes 0, 104 becomes 100, NaN becomes 100. T and H regions get the range limits
            // only, and W regions are left as given. The arrays are changed in place, so the
            // caller's arrays hold these values afterwards.
            for (var i = 0; i < roiS.Length; i++)
            {
                if (roiS[i] < 0) roiS[i] = 0;
                if (roiS[i] > 100) roiS[i] = 100;
                if (double.IsNaN(roiS[i])) roiS[i] = 100;
            }

            for (var i = 0; i < roiC.Length; i++)
            {
                if (roiC[i] < 0) roiC[i] = 0;
                if (roiC[i] > 100) roiC[i] = 100;
                if (double.IsNaN(roiC[i])) roiC[i] = 100;
            }

            for (var i = 0; i < roiT.Length; i++)
            {
                if (roiT[i] < 0) roiT[i] = 0;
                if (roiT[i] > 100) roiT[i] = 100;
            }

            for (var i = 0; i < roiH.Length; i++)
            {
                if (roiH[i] < 0) roiH[i] = 0;
                if (roiH[i] > 100) roiH[i] = 100;
            }

            // Only the S, C, H and VT totals are limited to 0..100; DT, TT and W keep whatever
            // values arrived, and in debug mode nothing at all is limited.
            if (sValue > 100) sValue = 100;
            if (sValue < 0) sValue = 0;
            if (cValue > 100) cValue = 100;
            if (cValue < 0) cValue = 0;
            if (hValue > 100) hValue = 100;
            if (hValue < 0) hValue = 0;
            if (vtValue > 100) vtValue = 100;
            if (vtValue < 0) vtValue = 0;
        }

        // This identifies the direction of the number stored, vertical or horizontal and averages the values.
        var sh = Math.Round((roiS[0] + roiS[1] + roiS[2] + roiS[3]) / 4, 2);
        // Regions 0 to 3 make the horizontal average and regions 4 to 6 the vertical one, so each
        // of the four arrays needs at least seven entries. Example: S regions 10, 20, 30, 40, 50,
        // 60, 70 give sh = 100 / 4 = 25 and sv = 180 / 3 = 60. The averages use the limited but
        // not yet rounded region values.
        var sv = Math.Round((roiS[4] + roiS[5] + roiS[6]) / 3, 2);
        var ch = Math.Round((roiC[0] + roiC[1] + roiC[2] + roiC[3]) / 4, 2);
        var cv = Math.Round((roiC[4] + roiC[5] + roiC[6]) / 3, 2);
        var hh = Math.Round((roiH[0] + roiH[1] + roiH[2] + roiH[3]) / 4, 2);
        var hv = Math.Round((roiH[4] + roiH[5] + roiH[6]) / 3, 2);
        var wh = Math.Round((roiW[0] + roiW[1] + roiW[2] + roiW[3]) / 4, 2);
        var wv = Math.Round((roiW[4] + roiW[5] + roiW[6]) / 3, 2);


        // Here we round the values before they are stored.
        sValue = Math.Round(sValue, 2);
        // Totals keep two decimals except the three transmission values, which keep one. Example:
        // 45.678 is stored as 45.68 when it is S and as 45.7 when it is VT.
        cValue = Math.Round(cValue, 2);
        hValue = Math.Round(hValue, 2);
        wValue = Math.Round(wValue, 2);
        vtValue = Math.Round(vtValue, 1);
        dtValue = Math.Round(dtValue, 1);
        ttValue = Math.Round(ttValue, 1);

        // The loop length comes from roiS, but it also indexes roiH, roiC and roiW, so those three
        // arrays must be at least as long as roiS.
        for (var i = 0; i < roiS.Length; i++)
        {
            roiH[i] = Math.Round(roiH[i], 2);
            roiS[i] = Math.Round(roiS[i], 2);
            roiC[i] = Math.Round(roiC[i], 2);
            roiW[i] = Math.Round(roiW[i], 2);
        }

        // T regions are rounded to one place. Only indices 0 to 2 reach the table and the remote
        // side, while the expanded image view below also reads index 3.
        for (var i = 0; i < roiT.Length; i++) roiT[i] = Math.Round(roiT[i], 1);

        // If we are connected to other instruments this sends the name and data to be updated in those instruments.
        EthernetCommunications.Sync_UI_Element("H", $"{hValue:0.00}%");
        // These messages are sent without a RemoteMode check, unlike Update_Status_Text. Keys and
        // formats match the placeholders in Clear_Main_Screen_Data, so a remote display switches
        // between placeholder and value under the same field names.
        EthernetCommunications.Sync_UI_Element("HH", $"{hh:0.00}%");
        EthernetCommunications.Sync_UI_Element("HV", $"{hv:0.00}%");
        EthernetCommunications.Sync_UI_Element("T", $"{vtValue:0.0}%");
        EthernetCommunications.Sync_UI_Element("T1", $"{roiT[0]:0.0}%");
        EthernetCommunications.Sync_UI_Element("T2", $"{roiT[1]:0.0}%");
        EthernetCommunications.Sync_UI_Element("T3", $"{roiT[2]:0.0}%");
        EthernetCommunications.Sync_UI_Element("W", $"{wValue:0.00}μm");
        EthernetCommunications.Sync_UI_Element("WH", $"{wh:0.00}μm");
        EthernetCommunications.Sync_UI_Element("WV", $"{wv:0.00}μm");
        EthernetCommunications.Sync_UI_Element("S", $"{sValue:0.00}%");
        EthernetCommunications.Sync_UI_Element("SH", $"{sh:0.00}%");
        EthernetCommunications.Sync_UI_Element("SV", $"{sv:0.00}%");
        EthernetCommunications.Sync_UI_Element("C", $"{cValue:0.00}%");
        EthernetCommunications.Sync_UI_Element("CH", $"{ch:0.00}%");
        EthernetCommunications.Sync_UI_Element("CV", $"{cv:0.00}%");

        // Stored in the same formats sent to the remote side, so a later S/C or T/W swap shows
        // exactly these strings.
        UiMetricStorage[0] = $"{hValue:0.00}%";
        UiMetricStorage[1] = $"{vtValue:0.0}%";
        UiMetricStorage[2] = $"{wValue:0.00}μm";
        UiMetricStorage[3] = $"{sValue:0.00}%";
        UiMetricStorage[4] = $"{cValue:0.00}%";

        // We need to save the current date and time to assign to the measurement before it is added to the data set.
        var date = DateTime.Now.ToLongDateString();
        // Date and time are read as long-format strings in the current culture. The row built
        // below stores every value as a formatted string without its unit, and Get_Totals and the
        // graph later parse those strings back, so the format chosen here decides what they read.
        // userData must hold at least ten entries, one for each user column.
        var time = DateTime.Now.ToLongTimeString();

        // This is the object that contains all measurement data.
        var measurement = new CheckBoxListViewItem
        {
            BatchName = "",
            InstrumentSn = currentDevice.SerialNumber,
            S = $"{sValue:0.00}",
            Sh = $"{sh:0.00}",
            Sh1 = $"{roiS[0]:0.00}",
            Sh2 = $"{roiS[1]:0.00}",
            Sh3 = $"{roiS[2]:0.00}",
            Sh4 = $"{roiS[3]:0.00}",
            Sv = $"{sv:0.00}",
            Sv1 = $"{roiS[4]:0.00}",
            Sv2 = $"{roiS[5]:0.00}",
            Sv3 = $"{roiS[6]:0.00}",
            C = $"{cValue:0.00}",
            Ch = $"{ch:0.00}",
            Ch1 = $"{roiC[0]:0.00}",
            Ch2 = $"{roiC[1]:0.00}",
            Ch3 = $"{roiC[2]:0.00}",
            Ch4 = $"{roiC[3]:0.00}",
            Cv = $"{cv:0.00}",
            Cv1 = $"{roiC[4]:0.00}",
            Cv2 = $"{roiC[5]:0.00}",
            Cv3 = $"{roiC[6]:0.00}",
            Vt = $"{vtValue:0.0}",
            Dt = $"{dtValue:0.0}",
            Tt = $"{ttValue:0.0}",
            T_1 = $"{roiT[0]:0.0}",
            T_2 = $"{roiT[1]:0.0}",
            T_3 = $"{roiT[2]:0.0}",
            H = $"{hValue:0.00}",
            Hh = $"{hh:0.00}",
            Hh1 = $"{roiH[0]:0.00}",
            Hh2 = $"{roiH[1]:0.00}",
            Hh3 = $"{roiH[2]:0.00}",
            Hh4 = $"{roiH[3]:0.00}",
            Hv = $"{hv:0.00}",
            Hv1 = $"{roiH[4]:0.00}",
            Hv2 = $"{roiH[5]:0.00}",
            Hv3 = $"{roiH[6]:0.00}",
            W = $"{wValue:0.00}",
            Wh = $"{wh:0.00}",
            Wh1 = $"{roiW[0]:0.00}",
            Wh2 = $"{roiW[1]:0.00}",
            Wh3 = $"{roiW[2]:0.00}",
            Wh4 = $"{roiW[3]:0.00}",
            Wv = $"{wv:0.00}",
            Wv1 = $"{roiW[4]:0.00}",
            Wv2 = $"{roiW[5]:0.00}",
            Wv3 = $"{roiW[6]:0.00}",
            Distance = "",
            Date = date,
            Time = time,
            Comment = "",
            Astm = AppService.Instance.HazePlate.ToString(),
            AutoExposure = AppService.Instance.AutoExposeOnMeasure.ToString(),
            AutoAlignment = AppService.Instance.AutoAlignOnMeasure.ToString(),
            Image = image,
            IsChecked = true,
            UserColumn1 = userData[0],
            UserColumn2 = userData[1],
            UserColumn3 = userData[2],
            UserColumn4 = userData[3],
            UserColumn5 = userData[4],
            UserColumn6 = userData[5],
            UserColumn7 = userData[6],
            UserColumn8 = userData[7],
            UserColumn9 = userData[8],
            UserColumn10 = userData[9]
        };


        // The data is now added, and we display the latest values on screen
        await MainWindow.Main.Dispatcher.Invoke(() =>
        {
            // Dispatcher.Invoke returns the lambda's already completed task, so the await above
            // continues at once on the calling thread and the whole method runs to its end before
            // returning to the caller. The screen text is written before the row is added, and the
            // swap flags choose which of the stored strings appear.
            MainWindow.Main.TxBl_H_Value.Text = UiMetricStorage[0];
            MainWindow.Main.TxBl_Tmitance_Value.Text = AppService.Instance.SwapTransmissionToWaviness
                ? UiMetricStorage[2]
                : UiMetricStorage[1];
            MainWindow.Main.TxBl_S_Value.Text = AppService.Instance.SwapSharpnessToClarity
                ? UiMetricStorage[4]
                : UiMetricStorage[3];

            // Adding the row here, inside the UI-thread call, means the results collection is
            // changed on the UI thread; Get_Totals, called next, already sees the new row.
            TableParams.PreviousResults.Add(measurement);
            return Task.CompletedTask;
        });
        // Get_Totals is async void and not awaited, but its only await is also on a completed
        // task, so the totals are finished before the image and graphs are updated.
        Get_Totals();

        // A real image is shown only while live view is off, so a running live feed isn't replaced
        // by the still frame. A null image loads the placeholder file instead, and that happens
        // even during live view.
        if (image != null)
        {
            if (!ImageProcessing.LiveViewActive)
                ImageControl.ImageSource = image;
        }
        else
        {
            MainWindow.Main.Dispatcher.Invoke(() =>
            {
                // A new image is created, initialised and assigned on the UI thread each time
                // rather than reusing ErrorImage; BeginInit and EndInit bracket the UriSource
                // assignment so the image loads with that source.
                var liveImage = new BitmapImage();
                liveImage.BeginInit();
                liveImage.UriSource = new Uri(AppDomain.CurrentDomain.BaseDirectory + "//Resources//Images//NoImage.bmp",
                    UriKind.Absolute);
                liveImage.EndInit();
                ImageControl.ImageSource = liveImage;
            });
        }


        // This update any expanded windows that are currently open
        try
        {
            // IsLoaded is read through the expanded window's own dispatcher, and when that window
            // isn't loaded its labels are left alone. Any exception in this block, such as an
            // index past the end of a region array, is caught and dropped, so the graph update
            // below still runs.
            if (MainWindow.ExpandedImage.Dispatcher.Invoke(() => MainWindow.ExpandedImage.IsLoaded))
            {
                MainWindow.ExpandedImage.Dispatcher.Invoke(() =>
                {
                    // Each label lists one region's H, S, W and C values. ROI1 to ROI4 are titled
                    // H1 to H4 for regions 0 to 3, and ROI5 to ROI7 are titled V1 to V3 for
                    // regions 4 to 6, matching the horizontal and vertical split used for the
                    // averages.
                    MainWindow.ExpandedImage.TxBx_ROI1.Text =
                        $"H1:{Environment.NewLine}H: {roiH[0]:0.00}%{Environment.NewLine}S: {roiS[0]:0.00}%{Environment.NewLine}W: {roiW[0]:0.00}μm{Environment.NewLine}C: {roiC[0]:0.00}%";
                    MainWindow.ExpandedImage.TxBx_ROI2.Text =
                        $"H2:{Environment.NewLine}H: {roiH[1]:0.00}%{Environment.NewLine}S: {roiS[1]:0.00}%{Environment.NewLine}W: {roiW[1]:0.00}μm{Environment.NewLine}C: {roiC[1]:0.00}%";
                    MainWindow.ExpandedImage.TxBx_ROI3.Text =
                        $"H3:{Environment.NewLine}H: {roiH[2]:0.00}%{Environment.NewLine}S: {roiS[2]:0.00}%{Environment.NewLine}W: {roiW[2]:0.00}μm{Environment.NewLine}C: {roiC[2]:0.00}%";
                    MainWindow.ExpandedImage.TxBx_ROI4.Text =
                        $"H4:{Environment.NewLine}H: {roiH[3]:0.00}%{Environment.NewLine}S: {roiS[3]:0.00}%{Environment.NewLine}W: {roiW[3]:0.00}μm{Environment.NewLine}C: {roiC[3]:0.00}%";
                    MainWindow.ExpandedImage.TxBx_ROI5.Text =
                        $"V1:{Environment.NewLine}H: {roiH[4]:0.00}%{Environment.NewLine}S: {roiS[4]:0.00}%{Environment.NewLine}W: {roiW[4]:0.00}μm{Environment.NewLine}C: {roiC[4]:0.00}%";
                    MainWindow.ExpandedImage.TxBx_ROI6.Text =
                        $"V2:{Environment.NewLine}H: {roiH[5]:0.00}%{Environment.NewLine}S: {roiS[5]:0.00}%{Environment.NewLine}W: {roiW[5]:0.00}μm{Environment.NewLine}C: {roiC[5]:0.00}%";
                    MainWindow.ExpandedImage.TxBx_ROI7.Text =
                        $"V3:{Environment.NewLine}H: {roiH[6]:0.00}%{Environment.NewLine}S: {roiS[6]:0.00}%{Environment.NewLine}W: {roiW[6]:0.00}μm{Environment.NewLine}C: {roiC[6]:0.00}%";
                    // Transmission labels use two decimals, so a value already rounded to 45.3
                    // shows as 45.30%. TxBx_Trans shows roiT[0] and Trans1 to Trans3 show indices
                    // 1 to 3, one step on from the T1 to T3 table columns, which hold indices 0 to
                    // 2.
                    MainWindow.ExpandedImage.TxBx_Trans.Text = $"T:{Environment.NewLine}T: {roiT[0]:0.00}%{Environment.NewLine}";
                    MainWindow.ExpandedImage.TxBx_Trans1.Text =
                        $"T1:{Environment.NewLine}T: {roiT[1]:0.00}%{Environment.NewLine}";
                    MainWindow.ExpandedImage.TxBx_Trans2.Text =
                        $"T2:{Environment.NewLine}T: {roiT[2]:0.00}%{Environment.NewLine}";
                    MainWindow.ExpandedImage.TxBx_Trans3.Text =
                        $"T3:{Environment.NewLine}T: {roiT[3]:0.00}%{Environment.NewLine}";
                });
            }
        }
        catch
        {
        }

        // This update any expanded windows that are currently open
        try
        {
            // The main graph is redrawn on every call and the expanded graph only when its window
            // is loaded; any exception while drawing either is swallowed, like the block above.
            MainWindow.Main.Dispatcher.Invoke(() => { Create_Selected_Results_Graph(MainWindow.Main.Cnv_Graph); });

            if (MainWindow.ExpandedGraph.Dispatcher.Invoke(() => MainWindow.ExpandedGraph.IsLoaded))
            {
                MainWindow.ExpandedGraph.Dispatcher.Invoke(
                    () => { Create_Selected_Results_Graph(MainWindow.ExpandedGraph.Cnv_Expanded_Graph); });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    ///     Get_Totals gets the totals and standard deviation from the selected results table and populates the totals table
    /// </summary>
    public async void Get_Totals()
    {
        // The first step runs on the UI thread and the rest on the caller's thread; because the
        // awaited task is already complete, the method finishes before returning. Every cell of
        // the four totals rows is recomputed from scratch over all currently checked rows in
        // PreviousResults, so checking or unchecking rows changes the figures on the next call.
        try
        {
            await MainWindow.Main.Dispatcher.Invoke(() =>
            {
                // If the totals have not been initialized, we add the four rows here
                if (TableParams.PreviousResultsTotals.Count == 0)
                {
                    // Row order is fixed at 0 Min, 1 Max, 2 Mean, 3 StdDev, and every later write,
                    // including the catch block, indexes those four positions. The rows are
                    // created only once, while the collection is empty.
                    TableParams.PreviousResultsTotals.Add(new TotalsListViewItem());
                    TableParams.PreviousResultsTotals.Add(new TotalsListViewItem());
                    TableParams.PreviousResultsTotals.Add(new TotalsListViewItem());
                    TableParams.PreviousResultsTotals.Add(new TotalsListViewItem());
                }

                return Task.CompletedTask;
            });


            // These are the list to be kept and queried
            var sAvList = new List<double>();
            var shAvList = new List<double>();
            var sh1AvList = new List<double>();
            var sh2AvList = new List<double>();
            var sh3AvList = new List<double>();
            var sh4AvList = new List<double>();
            var svAvList = new List<double>();
            var sv1AvList = new List<double>();
            var sv2AvList = new List<double>();
            var sv3AvList = new List<double>();
            var vtAvList = new List<double>();
            var dtAvList = new List<double>();
            var ttAvList = new List<double>();
            var tv1AvList = new List<double>();
            var tv2AvList = new List<double>();
            var tv3AvList = new List<double>();
            var hAvList = new List<double>();
            var hhAvList = new List<double>();
            var hh1AvList = new List<double>();
            var hh2AvList = new List<double>();
            var hh3AvList = new List<double>();
            var hh4AvList = new List<double>();
            var hvAvList = new List<double>();
            var hv1AvList = new List<double>();
            var hv2AvList = new List<double>();
            var hv3AvList = new List<double>();
            var wAvList = new List<double>();
            var whAvList = new List<double>();
            var wh1AvList = new List<double>();
            var wh2AvList = new List<double>();
            var wh3AvList = new List<double>();
            var wh4AvList = new List<double>();
            var wvAvList = new List<double>();
            var wv1AvList = new List<double>();
            var wv2AvList = new List<double>();
            var wv3AvList = new List<double>();
            var cAvList = new List<double>();
            var chAvList = new List<double>();
            var ch1AvList = new List<double>();
            var ch2AvList = new List<double>();
            var ch3AvList = new List<double>();
            var ch4AvList = new List<double>();
            var cvAvList = new List<double>();
            var cv1AvList = new List<double>();
            var cv2AvList = new List<double>();
            var cv3AvList = new List<double>();

            // Here we iterate the table and take the checked items only, casting them to doubles and populating the lists
            foreach (var itemChecked in TableParams.PreviousResults)
                if (itemChecked.IsChecked)
                {
                    // TryParse leaves 0 when parsing fails, so an empty or placeholder string
                    // counts as a zero measurement instead of being skipped. Parsing uses the
                    // current culture, as did the formatting in Display_Results, so the decimal
                    // separator read here matches the one written there.
                    double.TryParse(itemChecked.H, out var h);
                    hAvList.Add(h);
                    double.TryParse(itemChecked.Hh, out var hh);
                    hhAvList.Add(hh);
                    double.TryParse(itemChecked.Hh1, out var hh1);
                    hh1AvList.Add(hh1);
                    double.TryParse(itemChecked.Hh2, out var hh2);
                    hh2AvList.Add(hh2);
                    double.TryParse(itemChecked.Hh3, out var hh3);
                    hh3AvList.Add(hh3);
                    double.TryParse(itemChecked.Hh4, out var hh4);
                    hh4AvList.Add(hh4);
                    double.TryParse(itemChecked.Hv, out var hv);
                    hvAvList.Add(hv);
                    double.TryParse(itemChecked.Hv1, out var hv1);
                    hv1AvList.Add(hv1);
                    double.TryParse(itemChecked.Hv2, out var hv2);
                    hv2AvList.Add(hv2);
                    double.TryParse(itemChecked.Hv3, out var hv3);
                    hv3AvList.Add(hv3);
                    double.TryParse(itemChecked.W, out var w);
                    wAvList.Add(w);
                    double.TryParse(itemChecked.Wh, out var wh);
                    whAvList.Add(wh);
                    double.TryParse(itemChecked.Wh1, out var wh1);
                    wh1AvList.Add(wh1);
                    double.TryParse(itemChecked.Wh2, out var wh2);
                    wh2AvList.Add(wh2);
                    double.TryParse(itemChecked.Wh3, out var wh3);
                    wh3AvList.Add(wh3);
                    double.TryParse(itemChecked.Wh4, out var wh4);
                    wh4AvList.Add(wh4);
                    double.TryParse(itemChecked.Wv, out var wv);
                    wvAvList.Add(wv);
                    double.TryParse(itemChecked.Wv1, out var wv1);
                    wv1AvList.Add(wv1);
                    double.TryParse(itemChecked.Wv2, out var wv2);
                    wv2AvList.Add(wv2);
                    double.TryParse(itemChecked.Wv3, out var wv3);
                    wv3AvList.Add(wv3);
                    double.TryParse(itemChecked.S, out var s);
                    sAvList.Add(s);
                    double.TryParse(itemChecked.Sh, out var sh);
                    shAvList.Add(sh);
                    double.TryParse(itemChecked.Sh1, out var sh1);
                    sh1AvList.Add(sh1);
                    double.TryParse(itemChecked.Sh2, out var sh2);
                    sh2AvList.Add(sh2);
                    double.TryParse(itemChecked.Sh3, out var sh3);
                    sh3AvList.Add(sh3);
                    double.TryParse(itemChecked.Sh4, out var sh4);
                    sh4AvList.Add(sh4);
                    double.TryParse(itemChecked.Sv, out var sv);
                    svAvList.Add(sv);
                    double.TryParse(itemChecked.Sv1, out var sv1);
                    sv1AvList.Add(sv1);
                    double.TryParse(itemChecked.Sv2, out var sv2);
                    sv2AvList.Add(sv2);
                    double.TryParse(itemChecked.Sv3, out var sv3);
                    sv3AvList.Add(sv3);
                    double.TryParse(itemChecked.C, out var c);
                    cAvList.Add(c);
                    double.TryParse(itemChecked.Ch, out var ch);
                    chAvList.Add(ch);
                    double.TryParse(itemChecked.Ch1, out var ch1);
                    ch1AvList.Add(ch1);
                    double.TryParse(itemChecked.Ch2, out var ch2);
                    ch2AvList.Add(ch2);
                    double.TryParse(itemChecked.Ch3, out var ch3);
                    ch3AvList.Add(ch3);
                    double.TryParse(itemChecked.Ch4, out var ch4);
                    ch4AvList.Add(ch4);
                    double.TryParse(itemChecked.Cv, out var cv);
                    cvAvList.Add(cv);
                    double.TryParse(itemChecked.Cv1, out var cv1);
                    cv1AvList.Add(cv1);
                    double.TryParse(itemChecked.Cv2, out var cv2);
                    cv2AvList.Add(cv2);
                    double.TryParse(itemChecked.Cv3, out var cv3);
                    cv3AvList.Add(cv3);
                    double.TryParse(itemChecked.Vt, out var vt);
                    vtAvList.Add(vt);
                    double.TryParse(itemChecked.Dt, out var dt);
                    dtAvList.Add(dt);
                    double.TryParse(itemChecked.Tt, out var tt);
                    ttAvList.Add(tt);
                    double.TryParse(itemChecked.T_1, out var t1);
                    tv1AvList.Add(t1);
                    double.TryParse(itemChecked.T_2, out var t2);
                    tv2AvList.Add(t2);
                    double.TryParse(itemChecked.T_3, out var t3);
                    tv3AvList.Add(t3);
                }

            // Here are the title rows, we set these and use the LINQ methods to retrieve the maximum,
            // the minimum the average and the standard deviation, including the % converted data

            TableParams.PreviousResultsTotals[0].Titles = "Min:";
            // With no checked rows the lists are empty and Min throws InvalidOperationException,
            // which sends control to the catch block and turns every cell into a placeholder.
            // Example with checked H values 10 and 20: Min 10.00%, Max 20.00%, Mean 15.00%.
            TableParams.PreviousResultsTotals[0].SAv = sAvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].ShAv = shAvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Sh1Av = sh1AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Sh2Av = sh2AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Sh3Av = sh3AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Sh4Av = sh4AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].SvAv = svAvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Sv1Av = sv1AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Sv2Av = sv2AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Sv3Av = sv3AvList.Min().ToString("0.00") + "%";
            // The transmission family is shown with one decimal place and the rest with two; W
            // cells end in μm and every other cell in %.
            TableParams.PreviousResultsTotals[0].VtAv = vtAvList.Min().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[0].DtAv = dtAvList.Min().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[0].TtAv = ttAvList.Min().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[0].T_1_av = tv1AvList.Min().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[0].T_2_av = tv2AvList.Min().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[0].T_3_av = tv3AvList.Min().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[0].HAv = hAvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].HhAv = hhAvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Hh1Av = hh1AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Hh2Av = hh2AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Hh3Av = hh3AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Hh4Av = hh4AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].HvAv = hvAvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Hv1Av = hv1AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Hv2Av = hv2AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Hv3Av = hv3AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].WAv = wAvList.Min().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[0].WhAv = whAvList.Min().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[0].Wh1Av = wh1AvList.Min().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[0].Wh2Av = wh2AvList.Min().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[0].Wh3Av = wh3AvList.Min().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[0].Wh4Av = wh4AvList.Min().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[0].WvAv = wvAvList.Min().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[0].Wv1Av = wv1AvList.Min().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[0].Wv2Av = wv2AvList.Min().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[0].Wv3Av = wv3AvList.Min().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[0].CAv = cAvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].ChAv = chAvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Ch1Av = ch1AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Ch2Av = ch2AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Ch3Av = ch3AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Ch4Av = ch4AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].CvAv = cvAvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Cv1Av = cv1AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Cv2Av = cv2AvList.Min().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[0].Cv3Av = cv3AvList.Min().ToString("0.00") + "%";

            TableParams.PreviousResultsTotals[1].Titles = "Max:";
            // The Max row follows the Min row field for field, with the same formats and units.
            TableParams.PreviousResultsTotals[1].SAv = sAvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].ShAv = shAvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Sh1Av = sh1AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Sh2Av = sh2AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Sh3Av = sh3AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Sh4Av = sh4AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].SvAv = svAvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Sv1Av = sv1AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Sv2Av = sv2AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Sv3Av = sv3AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].VtAv = vtAvList.Max().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[1].DtAv = dtAvList.Max().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[1].TtAv = ttAvList.Max().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[1].T_1_av = tv1AvList.Max().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[1].T_2_av = tv2AvList.Max().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[1].T_3_av = tv3AvList.Max().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[1].HAv = hAvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].HhAv = hhAvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Hh1Av = hh1AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Hh2Av = hh2AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Hh3Av = hh3AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Hh4Av = hh4AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].HvAv = hvAvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Hv1Av = hv1AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Hv2Av = hv2AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Hv3Av = hv3AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].WAv = wAvList.Max().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[1].WhAv = whAvList.Max().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[1].Wh1Av = wh1AvList.Max().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[1].Wh2Av = wh2AvList.Max().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[1].Wh3Av = wh3AvList.Max().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[1].Wh4Av = wh4AvList.Max().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[1].WvAv = wvAvList.Max().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[1].Wv1Av = wv1AvList.Max().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[1].Wv2Av = wv2AvList.Max().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[1].Wv3Av = wv3AvList.Max().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[1].CAv = cAvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].ChAv = chAvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Ch1Av = ch1AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Ch2Av = ch2AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Ch3Av = ch3AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Ch4Av = ch4AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].CvAv = cvAvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Cv1Av = cv1AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Cv2Av = cv2AvList.Max().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[1].Cv3Av = cv3AvList.Max().ToString("0.00") + "%";

            TableParams.PreviousResultsTotals[2].Titles = "Mean:";
            // Average over the checked rows; with values 10, 20 and 30 the cell reads 20.00%.
            TableParams.PreviousResultsTotals[2].SAv = sAvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].ShAv = shAvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Sh1Av = sh1AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Sh2Av = sh2AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Sh3Av = sh3AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Sh4Av = sh4AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].SvAv = svAvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Sv1Av = sv1AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Sv2Av = sv2AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Sv3Av = sv3AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].VtAv = vtAvList.Average().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[2].DtAv = dtAvList.Average().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[2].TtAv = ttAvList.Average().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[2].T_1_av = tv1AvList.Average().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[2].T_2_av = tv2AvList.Average().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[2].T_3_av = tv3AvList.Average().ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[2].HAv = hAvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].HhAv = hhAvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Hh1Av = hh1AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Hh2Av = hh2AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Hh3Av = hh3AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Hh4Av = hh4AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].HvAv = hvAvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Hv1Av = hv1AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Hv2Av = hv2AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Hv3Av = hv3AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].WAv = wAvList.Average().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[2].WhAv = whAvList.Average().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[2].Wh1Av = wh1AvList.Average().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[2].Wh2Av = wh2AvList.Average().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[2].Wh3Av = wh3AvList.Average().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[2].Wh4Av = wh4AvList.Average().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[2].WvAv = wvAvList.Average().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[2].Wv1Av = wv1AvList.Average().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[2].Wv2Av = wv2AvList.Average().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[2].Wv3Av = wv3AvList.Average().ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[2].CAv = cAvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].ChAv = chAvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Ch1Av = ch1AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Ch2Av = ch2AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Ch3Av = ch3AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Ch4Av = ch4AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].CvAv = cvAvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Cv1Av = cv1AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Cv2Av = cv2AvList.Average().ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[2].Cv3Av = cv3AvList.Average().ToString("0.00") + "%";

            TableParams.PreviousResultsTotals[3].Titles = "StdDev:";
            // The spread is computed by MathCalculations.StdDev over the same lists and formatted
            // in the same way as the Mean row.
            TableParams.PreviousResultsTotals[3].SAv = MathCalculations.StdDev(sAvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].ShAv = MathCalculations.StdDev(shAvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Sh1Av = MathCalculations.StdDev(sh1AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Sh2Av = MathCalculations.StdDev(sh2AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Sh3Av = MathCalculations.StdDev(sh3AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Sh4Av = MathCalculations.StdDev(sh4AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].SvAv = MathCalculations.StdDev(svAvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Sv1Av = MathCalculations.StdDev(sv1AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Sv2Av = MathCalculations.StdDev(sv2AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Sv3Av = MathCalculations.StdDev(sv3AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].VtAv = MathCalculations.StdDev(vtAvList).ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[3].DtAv = MathCalculations.StdDev(dtAvList).ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[3].TtAv = MathCalculations.StdDev(ttAvList).ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[3].T_1_av = MathCalculations.StdDev(tv1AvList).ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[3].T_2_av = MathCalculations.StdDev(tv2AvList).ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[3].T_3_av = MathCalculations.StdDev(tv3AvList).ToString("0.0") + "%";
            TableParams.PreviousResultsTotals[3].HAv = MathCalculations.StdDev(hAvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].HhAv = MathCalculations.StdDev(hhAvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Hh1Av = MathCalculations.StdDev(hh1AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Hh2Av = MathCalculations.StdDev(hh2AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Hh3Av = MathCalculations.StdDev(hh3AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Hh4Av = MathCalculations.StdDev(hh4AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].HvAv = MathCalculations.StdDev(hvAvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Hv1Av = MathCalculations.StdDev(hv1AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Hv2Av = MathCalculations.StdDev(hv2AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Hv3Av = MathCalculations.StdDev(hv3AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].WAv = MathCalculations.StdDev(wAvList).ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[3].WhAv = MathCalculations.StdDev(whAvList).ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[3].Wh1Av = MathCalculations.StdDev(wh1AvList).ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[3].Wh2Av = MathCalculations.StdDev(wh2AvList).ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[3].Wh3Av = MathCalculations.StdDev(wh3AvList).ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[3].Wh4Av = MathCalculations.StdDev(wh4AvList).ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[3].WvAv = MathCalculations.StdDev(wvAvList).ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[3].Wv1Av = MathCalculations.StdDev(wv1AvList).ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[3].Wv2Av = MathCalculations.StdDev(wv2AvList).ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[3].Wv3Av = MathCalculations.StdDev(wv3AvList).ToString("0.00") + "μm";
            TableParams.PreviousResultsTotals[3].CAv = MathCalculations.StdDev(cAvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].ChAv = MathCalculations.StdDev(chAvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Ch1Av = MathCalculations.StdDev(ch1AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Ch2Av = MathCalculations.StdDev(ch2AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Ch3Av = MathCalculations.StdDev(ch3AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Ch4Av = MathCalculations.StdDev(ch4AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].CvAv = MathCalculations.StdDev(cvAvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Cv1Av = MathCalculations.StdDev(cv1AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Cv2Av = MathCalculations.StdDev(cv2AvList).ToString("0.00") + "%";
            TableParams.PreviousResultsTotals[3].Cv3Av = MathCalculations.StdDev(cv3AvList).ToString("0.00") + "%";
        }
        catch (Exception)
        {
            // If any error occurs we simply initialize the totals with empty values
            TableParams.PreviousResultsTotals[0].Titles = "Min:";
            // After any exception in the try block all four rows get their titles back and
            // placeholders in every cell, so no mix of old and new numbers is left. This relies on
            // the four rows already existing.
            TableParams.PreviousResultsTotals[1].Titles = "Max:";
            TableParams.PreviousResultsTotals[2].Titles = "Mean:";
            TableParams.PreviousResultsTotals[3].Titles = "StdDev:";
            // Placeholders copy the shapes of the live cells: "-.-%" for the transmission fields,
            // "-.--μm" for W and "-.--%" for everything else.
            for (var i = 0; i < 4; i++)
            {
                TableParams.PreviousResultsTotals[i].SAv = "-.--%";
                TableParams.PreviousResultsTotals[i].ShAv = "-.--%";
                TableParams.PreviousResultsTotals[i].Sh1Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Sh2Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Sh3Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Sh4Av = "-.--%";
                TableParams.PreviousResultsTotals[i].SvAv = "-.--%";
                TableParams.PreviousResultsTotals[i].Sv1Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Sv2Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Sv3Av = "-.--%";
                TableParams.PreviousResultsTotals[i].VtAv = "-.-%";
                TableParams.PreviousResultsTotals[i].DtAv = "-.-%";
                TableParams.PreviousResultsTotals[i].TtAv = "-.-%";
                TableParams.PreviousResultsTotals[i].T_1_av = "-.-%";
                TableParams.PreviousResultsTotals[i].T_2_av = "-.-%";
                TableParams.PreviousResultsTotals[i].T_3_av = "-.-%";
                TableParams.PreviousResultsTotals[i].HAv = "-.--%";
                TableParams.PreviousResultsTotals[i].HhAv = "-.--%";
                TableParams.PreviousResultsTotals[i].Hh1Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Hh2Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Hh3Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Hh4Av = "-.--%";
                TableParams.PreviousResultsTotals[i].HvAv = "-.--%";
                TableParams.PreviousResultsTotals[i].Hv1Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Hv2Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Hv3Av = "-.--%";
                TableParams.PreviousResultsTotals[i].WAv = "-.--μm";
                TableParams.PreviousResultsTotals[i].WhAv = "-.--μm";
                TableParams.PreviousResultsTotals[i].Wh1Av = "-.--μm";
                TableParams.PreviousResultsTotals[i].Wh2Av = "-.--μm";
                TableParams.PreviousResultsTotals[i].Wh3Av = "-.--μm";
                TableParams.PreviousResultsTotals[i].Wh4Av = "-.--μm";
                TableParams.PreviousResultsTotals[i].WvAv = "-.--μm";
                TableParams.PreviousResultsTotals[i].Wv1Av = "-.--μm";
                TableParams.PreviousResultsTotals[i].Wv2Av = "-.--μm";
                TableParams.PreviousResultsTotals[i].Wv3Av = "-.--μm";
                TableParams.PreviousResultsTotals[i].CAv = "-.--%";
                TableParams.PreviousResultsTotals[i].ChAv = "-.--%";
                TableParams.PreviousResultsTotals[i].Ch1Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Ch2Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Ch3Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Ch4Av = "-.--%";
                TableParams.PreviousResultsTotals[i].CvAv = "-.--%";
                TableParams.PreviousResultsTotals[i].Cv1Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Cv2Av = "-.--%";
                TableParams.PreviousResultsTotals[i].Cv3Av = "-.--%";
            }
        }
    }

    /// <summary>
    ///     Hidden_Time_Start updates the clock face
    /// </summary>
    public void Hidden_Time_Start()
    {
        // Starts a background loop that updates the clock values once a second from a thread-pool
        // thread, writing them straight into TableParams. Each call starts one more loop, and
        // every loop writes the same values.
        Task.Run(() =>
        {
            while (DateTimeStatus == "Running")
            {
                var now = DateTime.Now;
                // Calculate the angle of the hour and minute hands
                TableParams.MinuteHandAngle = 6 * now.Minute;
                // The hour hand moves 30 degrees per hour using the 24-hour value and ignores
                // minutes, so 15:40 gives 450 and not a position between 3 and 4; the minute hand
                // moves 6 degrees per minute, so 40 minutes gives 240.
                TableParams.HourHandAngle = 30 * now.Hour;
                // Full month name in the current culture.
                TableParams.Month = now.ToString("MMMM");

                // Introduce a small delay to prevent overwhelming the UI thread
                Thread.Sleep(1000);
            }
        });
    }

    /// <summary>
    ///     Create_Selected_Results_Graph is used to create the results graph either in the main window or the expanded graph
    /// </summary>
    /// <param name="canvas">Either the main window or expanded window canvas</param>
    public void Create_Selected_Results_Graph(Canvas canvas)
    {
        // Check that we have items and if not return
        var itemsChecked = 0;
        // With no items in the list view the method returns at once and leaves the canvas as it
        // is; the clearing below only happens when rows exist but none are checked.
        if (MainWindow.Main.LstVw_Previouse_Results.Items.Count == 0) return;

        // This is the lists we will populate with data to display
        var sList = new List<double>();
        var shList = new List<double>();
        var sh1List = new List<double>();
        var sh2List = new List<double>();
        var sh3List = new List<double>();
        var sh4List = new List<double>();
        var svList = new List<double>();
        var sv1List = new List<double>();
        var sv2List = new List<double>();
        var sv3List = new List<double>();
        var vtList = new List<double>();
        var dtList = new List<double>();
        var ttList = new List<double>();
        var t1List = new List<double>();
        var t2List = new List<double>();
        var t3List = new List<double>();
        var hList = new List<double>();
        var hhList = new List<double>();
        var hh1List = new List<double>();
        var hh2List = new List<double>();
        var hh3List = new List<double>();
        var hh4List = new List<double>();
        var hvList = new List<double>();
        var hv1List = new List<double>();
        var hv2List = new List<double>();
        var hv3List = new List<double>();
        var wList = new List<double>();
        var whList = new List<double>();
        var wh1List = new List<double>();
        var wh2List = new List<double>();
        var wh3List = new List<double>();
        var wh4List = new List<double>();
        var wvList = new List<double>();
        var wv1List = new List<double>();
        var wv2List = new List<double>();
        var wv3List = new List<double>();
        var cList = new List<double>();
        var chList = new List<double>();
        var ch1List = new List<double>();
        var ch2List = new List<double>();
        var ch3List = new List<double>();
        var ch4List = new List<double>();
        var cvList = new List<double>();
        var cv1List = new List<double>();
        var cv2List = new List<double>();
        var cv3List = new List<double>();
        // measurementList holds the x position of each checked row, numbered 0, 1, 2 in order
        // among checked rows only, so unchecked rows leave no gap. Example: rows 0 and 2 checked
        // and row 1 unchecked give positions 0 and 1.
        var measurementList = new List<double>();

        // Here we iterate through all items in the table and if the item is checked we add it to each list as
        // appropriate, casting to double values
        for (var i = 0; i < MainWindow.Main.LstVw_Previouse_Results.Items.Count; i++)
            if (TableParams.PreviousResults[i].IsChecked)
            {
                // The loop is bounded by the list view's item count but reads PreviousResults at
                // the same index, so the view must list that collection in the same order and with
                // the same count. A failed parse adds 0, as in Get_Totals.
                double.TryParse(TableParams.PreviousResults[i].H, out var h);
                hList.Add(h);
                double.TryParse(TableParams.PreviousResults[i].Hh, out var hh);
                hhList.Add(hh);
                double.TryParse(TableParams.PreviousResults[i].Hh1, out var hh1);
                hh1List.Add(hh1);
                double.TryParse(TableParams.PreviousResults[i].Hh2, out var hh2);
                hh2List.Add(hh2);
                double.TryParse(TableParams.PreviousResults[i].Hh3, out var hh3);
                hh3List.Add(hh3);
                double.TryParse(TableParams.PreviousResults[i].Hh4, out var hh4);
                hh4List.Add(hh4);
                double.TryParse(TableParams.PreviousResults[i].Hv, out var hv);
                hvList.Add(hv);
                double.TryParse(TableParams.PreviousResults[i].Hv1, out var hv1);
                hv1List.Add(hv1);
                double.TryParse(TableParams.PreviousResults[i].Hv2, out var hv2);
                hv2List.Add(hv2);
                double.TryParse(TableParams.PreviousResults[i].Hv3, out var hv3);
                hv3List.Add(hv3);
                double.TryParse(TableParams.PreviousResults[i].W, out var w);
                wList.Add(w);
                double.TryParse(TableParams.PreviousResults[i].Wh, out var wh);
                whList.Add(wh);
                double.TryParse(TableParams.PreviousResults[i].Wh1, out var wh1);
                wh1List.Add(wh1);
                double.TryParse(TableParams.PreviousResults[i].Wh2, out var wh2);
                wh2List.Add(wh2);
                double.TryParse(TableParams.PreviousResults[i].Wh3, out var wh3);
                wh3List.Add(wh3);
                double.TryParse(TableParams.PreviousResults[i].Wh4, out var wh4);
                wh4List.Add(wh4);
                double.TryParse(TableParams.PreviousResults[i].Wv, out var wv);
                wvList.Add(wv);
                double.TryParse(TableParams.PreviousResults[i].Wv1, out var wv1);
                wv1List.Add(wv1);
                double.TryParse(TableParams.PreviousResults[i].Wv2, out var wv2);
                wv2List.Add(wv2);
                double.TryParse(TableParams.PreviousResults[i].Wv3, out var wv3);
                wv3List.Add(wv3);
                double.TryParse(TableParams.PreviousResults[i].S, out var s);
                sList.Add(s);
                double.TryParse(TableParams.PreviousResults[i].Sh, out var sh);
                shList.Add(sh);
                double.TryParse(TableParams.PreviousResults[i].Sh1, out var sh1);
                sh1List.Add(sh1);
                double.TryParse(TableParams.PreviousResults[i].Sh2, out var sh2);
                sh2List.Add(sh2);
                double.TryParse(TableParams.PreviousResults[i].Sh3, out var sh3);
                sh3List.Add(sh3);
                double.TryParse(TableParams.PreviousResults[i].Sh4, out var sh4);
                sh4List.Add(sh4);
                double.TryParse(TableParams.PreviousResults[i].Sv, out var sv);
                svList.Add(sv);
                double.TryParse(TableParams.PreviousResults[i].Sv1, out var sv1);
                sv1List.Add(sv1);
                double.TryParse(TableParams.PreviousResults[i].Sv2, out var sv2);
                sv2List.Add(sv2);
                double.TryParse(TableParams.PreviousResults[i].Sv3, out var sv3);
                sv3List.Add(sv3);
                double.TryParse(TableParams.PreviousResults[i].C, out var c);
                cList.Add(c);
                double.TryParse(TableParams.PreviousResults[i].Ch, out var ch);
                chList.Add(ch);
                double.TryParse(TableParams.PreviousResults[i].Ch1, out var ch1);
                ch1List.Add(ch1);
                double.TryParse(TableParams.PreviousResults[i].Ch2, out var ch2);
                ch2List.Add(ch2);
                double.TryParse(TableParams.PreviousResults[i].Ch3, out var ch3);
                ch3List.Add(ch3);
                double.TryParse(TableParams.PreviousResults[i].Ch4, out var ch4);
                ch4List.Add(ch4);
                double.TryParse(TableParams.PreviousResults[i].Cv, out var cv);
                cvList.Add(cv);
                double.TryParse(TableParams.PreviousResults[i].Cv1, out var cv1);
                cv1List.Add(cv1);
                double.TryParse(TableParams.PreviousResults[i].Cv2, out var cv2);
                cv2List.Add(cv2);
                double.TryParse(TableParams.PreviousResults[i].Cv3, out var cv3);
                cv3List.Add(cv3);
                double.TryParse(TableParams.PreviousResults[i].Vt, out var vt);
                vtList.Add(vt);
                double.TryParse(TableParams.PreviousResults[i].Dt, out var dt);
                dtList.Add(dt);
                double.TryParse(TableParams.PreviousResults[i].Tt, out var tt);
                ttList.Add(tt);
                double.TryParse(TableParams.PreviousResults[i].T_1, out var t1);
                t1List.Add(t1);
                double.TryParse(TableParams.PreviousResults[i].T_2, out var t2);
                t2List.Add(t2);
                double.TryParse(TableParams.PreviousResults[i].T_3, out var t3);
                t3List.Add(t3);
                // itemsChecked is added before it is incremented, so positions start at 0, and
                // afterwards it equals the number of checked rows.
                measurementList.Add(itemsChecked);
                itemsChecked++;
            }

        // If no measurements are checked the graph is cleared and we return
        if (itemsChecked == 0)
        {
            // When rows exist but none are checked the graph is cleared.
            canvas.Children.Clear();
            return;
        }

        // This part is used to inspect the user chosen parameters to be displayed to know how many lines to create
        var totalCount = 0;
        // The first pass counts the selected traces so both arrays can be given their exact size.
        // The second pass below must test the flags in this same order, or traces and colours
        // would be written at the wrong indices.
        if (TableParams.S) totalCount++;
        if (TableParams.Sh) totalCount++;
        if (TableParams.Sh1) totalCount++;
        if (TableParams.Sh2) totalCount++;
        if (TableParams.Sh3) totalCount++;
        if (TableParams.Sh4) totalCount++;
        if (TableParams.Sv) totalCount++;
        if (TableParams.Sv1) totalCount++;
        if (TableParams.Sv2) totalCount++;
        if (TableParams.Sv3) totalCount++;
        if (TableParams.Vt) totalCount++;
        if (TableParams.Dt) totalCount++;
        if (TableParams.Tt) totalCount++;
        if (TableParams.T1) totalCount++;
        if (TableParams.T2) totalCount++;
        if (TableParams.T3) totalCount++;
        if (TableParams.H) totalCount++;
        if (TableParams.Hh) totalCount++;
        if (TableParams.Hh1) totalCount++;
        if (TableParams.Hh2) totalCount++;
        if (TableParams.Hh3) totalCount++;
        if (TableParams.Hh4) totalCount++;
        if (TableParams.Hv) totalCount++;
        if (TableParams.Hv1) totalCount++;
        if (TableParams.Hv2) totalCount++;
        if (TableParams.Hv3) totalCount++;
        if (TableParams.W) totalCount++;
        if (TableParams.Wh) totalCount++;
        if (TableParams.Wh1) totalCount++;
        if (TableParams.Wh2) totalCount++;
        if (TableParams.Wh3) totalCount++;
        if (TableParams.Wh4) totalCount++;
        if (TableParams.Wv) totalCount++;
        if (TableParams.Wv1) totalCount++;
        if (TableParams.Wv2) totalCount++;
        if (TableParams.Wv3) totalCount++;
        if (TableParams.C) totalCount++;
        if (TableParams.Ch) totalCount++;
        if (TableParams.Ch1) totalCount++;
        if (TableParams.Ch2) totalCount++;
        if (TableParams.Ch3) totalCount++;
        if (TableParams.Ch4) totalCount++;
        if (TableParams.Cv) totalCount++;
        if (TableParams.Cv1) totalCount++;
        if (TableParams.Cv2) totalCount++;
        if (TableParams.Cv3) totalCount++;


        // Here we create a list of brushes that will be converted to an array for the graphing tool
        var lineColor = new SolidColorBrush[totalCount];
        // items and lineColor run in parallel: the trace at index i is drawn with the brush at
        // index i. totalCount is reset and reused as the write position. Example: with only S and
        // H selected, items[0] comes from sList and items[1] from hList, whichever was clicked
        // first.
        var items = new double[totalCount][];
        totalCount = 0;
        if (TableParams.S)
        {
            items[totalCount] = sList.ToArray();
            // A new brush is built for each trace from the colour kept for that column in
            // TableParams.
            lineColor[totalCount] = new SolidColorBrush(TableParams.STraceColor);
            totalCount++;
        }

        if (TableParams.Sh)
        {
            items[totalCount] = shList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.ShTraceColor);
            totalCount++;
        }

        if (TableParams.Sh1)
        {
            items[totalCount] = sh1List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Sh1TraceColor);
            totalCount++;
        }

        if (TableParams.Sh2)
        {
            items[totalCount] = sh2List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Sh2TraceColor);
            totalCount++;
        }

        if (TableParams.Sh3)
        {
            items[totalCount] = sh3List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Sh3TraceColor);
            totalCount++;
        }

        if (TableParams.Sh4)
        {
            items[totalCount] = sh4List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Sh4TraceColor);
            totalCount++;
        }

        if (TableParams.Sv)
        {
            items[totalCount] = svList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.SvTraceColor);
            totalCount++;
        }

        if (TableParams.Sv1)
        {
            items[totalCount] = sv1List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Sv1TraceColor);
            totalCount++;
        }

        if (TableParams.Sv2)
        {
            items[totalCount] = sv2List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Sv2TraceColor);
            totalCount++;
        }

        if (TableParams.Sv3)
        {
            items[totalCount] = sv3List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Sv3TraceColor);
            totalCount++;
        }

        if (TableParams.Vt)
        {
            items[totalCount] = vtList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.VtTraceColor);
            totalCount++;
        }

        if (TableParams.Dt)
        {
            items[totalCount] = dtList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.DtTraceColor);
            totalCount++;
        }

        if (TableParams.Tt)
        {
            items[totalCount] = ttList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.TtTraceColor);
            totalCount++;
        }

        if (TableParams.T1)
        {
            items[totalCount] = t1List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.T1TraceColor);
            totalCount++;
        }

        if (TableParams.T2)
        {
            items[totalCount] = t2List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.T2TraceColor);
            totalCount++;
        }

        if (TableParams.T3)
        {
            items[totalCount] = t3List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.T3TraceColor);
            totalCount++;
        }

        if (TableParams.H)
        {
            items[totalCount] = hList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.HTraceColor);
            totalCount++;
        }

        if (TableParams.Hh)
        {
            items[totalCount] = hhList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.HhTraceColor);
            totalCount++;
        }

        if (TableParams.Hh1)
        {
            items[totalCount] = hh1List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Hh1TraceColor);
            totalCount++;
        }

        if (TableParams.Hh2)
        {
            items[totalCount] = hh2List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Hh2TraceColor);
            totalCount++;
        }

        if (TableParams.Hh3)
        {
            items[totalCount] = hh3List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Hh3TraceColor);
            totalCount++;
        }

        if (TableParams.Hh4)
        {
            items[totalCount] = hh4List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Hh4TraceColor);
            totalCount++;
        }

        if (TableParams.Hv)
        {
            items[totalCount] = hvList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.HvTraceColor);
            totalCount++;
        }

        if (TableParams.Hv1)
        {
            items[totalCount] = hv1List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Hv1TraceColor);
            totalCount++;
        }

        if (TableParams.Hv2)
        {
            items[totalCount] = hv2List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Hv2TraceColor);
            totalCount++;
        }

        if (TableParams.Hv3)
        {
            items[totalCount] = hv3List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Hv3TraceColor);
            totalCount++;
        }

        if (TableParams.W)
        {
            items[totalCount] = wList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.WTraceColor);
            totalCount++;
        }

        if (TableParams.Wh)
        {
            items[totalCount] = whList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.WhTraceColor);
            totalCount++;
        }

        if (TableParams.Wh1)
        {
            items[totalCount] = wh1List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Wh1TraceColor);
            totalCount++;
        }

        if (TableParams.Wh2)
        {
            items[totalCount] = wh2List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Wh2TraceColor);
            totalCount++;
        }

        if (TableParams.Wh3)
        {
            items[totalCount] = wh3List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Wh3TraceColor);
            totalCount++;
        }

        if (TableParams.Wh4)
        {
            items[totalCount] = wh4List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Wh4TraceColor);
            totalCount++;
        }

        if (TableParams.Wv)
        {
            items[totalCount] = wvList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.WvTraceColor);
            totalCount++;
        }

        if (TableParams.Wv1)
        {
            items[totalCount] = wv1List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Wv1TraceColor);
            totalCount++;
        }

        if (TableParams.Wv2)
        {
            items[totalCount] = wv2List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Wv2TraceColor);
            totalCount++;
        }

        if (TableParams.Wv3)
        {
            items[totalCount] = wv3List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Wv3TraceColor);
            totalCount++;
        }

        if (TableParams.C)
        {
            items[totalCount] = cList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.CTraceColor);
            totalCount++;
        }

        if (TableParams.Ch)
        {
            items[totalCount] = chList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.ChTraceColor);
            totalCount++;
        }

        if (TableParams.Ch1)
        {
            items[totalCount] = ch1List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Ch1TraceColor);
            totalCount++;
        }

        if (TableParams.Ch2)
        {
            items[totalCount] = ch2List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Ch2TraceColor);
            totalCount++;
        }

        if (TableParams.Ch3)
        {
            items[totalCount] = ch3List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Ch3TraceColor);
            totalCount++;
        }

        if (TableParams.Ch4)
        {
            items[totalCount] = ch4List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Ch4TraceColor);
            totalCount++;
        }

        if (TableParams.Cv)
        {
            items[totalCount] = cvList.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.CvTraceColor);
            totalCount++;
        }

        if (TableParams.Cv1)
        {
            items[totalCount] = cv1List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Cv1TraceColor);
            totalCount++;
        }

        if (TableParams.Cv2)
        {
            items[totalCount] = cv2List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Cv2TraceColor);
            totalCount++;
        }

        if (TableParams.Cv3)
        {
            items[totalCount] = cv3List.ToArray();
            lineColor[totalCount] = new SolidColorBrush(TableParams.Cv3TraceColor);
            totalCount++;
        }

        // We convert the list to an array, create a graph data object with the data passed to it
        var measurements = measurementList.ToArray();

        // totalCount is 0 only when no column flag is set; then no GraphData is built and the
        // canvas is cleared. Otherwise Graphing.CreateGraph draws onto whichever canvas was passed
        // in, main or expanded.
        if (totalCount > 0)
        {
            var graphData = new GraphData(measurements, items, lineColor, 0);
            Graphing.CreateGraph(canvas, graphData);
        }
        else // If no items are checked we simply blank the graph
        {
            canvas.Children.Clear();
        }
    }

    /// <summary>
    ///     Header_Click is the event handler for the header of the selected results tables, it checks the column that was
    ///     clicked and updates the observable collection for the checkbox that coincides with that column, calling
    ///     Create_Selected_Results_Graph updating the graph with the data being displayed on screen
    /// </summary>
    /// <param name="sender">Automatically passed in</param>
    /// <param name="e">The source of the event, checks that the header was clicked</param>
    public void Header_Click(object sender, RoutedEventArgs e)
    {
        // This will return if the click is not valid
        if (e.OriginalSource is not GridViewColumnHeader { Column: not null } clickedColumnHeader) return;
        // The clicked header's column holds the Header object that the checks below compare.
        var headerClicked = clickedColumnHeader.Column.Header;

        // Here we check the header column that was clicked, we identifie if its an expanded table
        // and then adjust accordingly. Updating the table and graph also
        if (headerClicked == MainWindow.ExpandedTable.S_Column.Header ||
            headerClicked == MainWindow.Main.S_Column.Header) TableParams.S = !TableParams.S;

        // The == here compares object references, since Header is typed object. Each flag is
        // tested against the same column in both the expanded and the main table, so a click in
        // either one flips the single shared flag. Every test reads MainWindow.ExpandedTable, so
        // that table must exist even while only the main table is on screen.
        if (headerClicked == MainWindow.ExpandedTable.S_H_Column.Header ||
            headerClicked == MainWindow.Main.S_H_Column.Header) TableParams.Sh = !TableParams.Sh;

        if (headerClicked == MainWindow.ExpandedTable.S_H1_Column.Header ||
            headerClicked == MainWindow.Main.S_H1_Column.Header) TableParams.Sh1 = !TableParams.Sh1;

        if (headerClicked == MainWindow.ExpandedTable.S_H2_Column.Header ||
            headerClicked == MainWindow.Main.S_H2_Column.Header) TableParams.Sh2 = !TableParams.Sh2;

        if (headerClicked == MainWindow.ExpandedTable.S_H3_Column.Header ||
            headerClicked == MainWindow.Main.S_H3_Column.Header) TableParams.Sh3 = !TableParams.Sh3;

        if (headerClicked == MainWindow.ExpandedTable.S_H4_Column.Header ||
            headerClicked == MainWindow.Main.S_H4_Column.Header) TableParams.Sh4 = !TableParams.Sh4;

        if (headerClicked == MainWindow.ExpandedTable.S_V_Column.Header ||
            headerClicked == MainWindow.Main.S_V_Column.Header) TableParams.Sv = !TableParams.Sv;

        if (headerClicked == MainWindow.ExpandedTable.S_V1_Column.Header ||
            headerClicked == MainWindow.Main.S_V1_Column.Header) TableParams.Sv1 = !TableParams.Sv1;

        if (headerClicked == MainWindow.ExpandedTable.S_V2_Column.Header ||
            headerClicked == MainWindow.Main.S_V2_Column.Header) TableParams.Sv2 = !TableParams.Sv2;

        if (headerClicked == MainWindow.ExpandedTable.S_V3_Column.Header ||
            headerClicked == MainWindow.Main.S_V3_Column.Header) TableParams.Sv3 = !TableParams.Sv3;

        // The transmission columns are named differently from their flags: VT_Column toggles Vt,
        // DT_Column Dt, TT_Column Tt, and T_1_Column to T_3_Column toggle T1 to T3.
        if (headerClicked == MainWindow.ExpandedTable.VT_Column.Header ||
            headerClicked == MainWindow.Main.VT_Column.Header) TableParams.Vt = !TableParams.Vt;

        if (headerClicked == MainWindow.ExpandedTable.DT_Column.Header ||
            headerClicked == MainWindow.Main.DT_Column.Header) TableParams.Dt = !TableParams.Dt;

        if (headerClicked == MainWindow.ExpandedTable.TT_Column.Header ||
            headerClicked == MainWindow.Main.TT_Column.Header) TableParams.Tt = !TableParams.Tt;

        if (headerClicked == MainWindow.ExpandedTable.T_1_Column.Header ||
            headerClicked == MainWindow.Main.T_1_Column.Header) TableParams.T1 = !TableParams.T1;

        if (headerClicked == MainWindow.ExpandedTable.T_2_Column.Header ||
            headerClicked == MainWindow.Main.T_2_Column.Header) TableParams.T2 = !TableParams.T2;

        if (headerClicked == MainWindow.ExpandedTable.T_3_Column.Header ||
            headerClicked == MainWindow.Main.T_3_Column.Header) TableParams.T3 = !TableParams.T3;

        if (headerClicked == MainWindow.ExpandedTable.H_Column.Header ||
            headerClicked == MainWindow.Main.H_Column.Header) TableParams.H = !TableParams.H;

        if (headerClicked == MainWindow.ExpandedTable.H_H_Column.Header ||
            headerClicked == MainWindow.Main.H_H_Column.Header) TableParams.Hh = !TableParams.Hh;

        if (headerClicked == MainWindow.ExpandedTable.H_H1_Column.Header ||
            headerClicked == MainWindow.Main.H_H1_Column.Header) TableParams.Hh1 = !TableParams.Hh1;

        if (headerClicked == MainWindow.ExpandedTable.H_H2_Column.Header ||
            headerClicked == MainWindow.Main.H_H2_Column.Header) TableParams.Hh2 = !TableParams.Hh2;

        if (headerClicked == MainWindow.ExpandedTable.H_H3_Column.Header ||
            headerClicked == MainWindow.Main.H_H3_Column.Header) TableParams.Hh3 = !TableParams.Hh3;

        if (headerClicked == MainWindow.ExpandedTable.H_H4_Column.Header ||
            headerClicked == MainWindow.Main.H_H4_Column.Header) TableParams.Hh4 = !TableParams.Hh4;

        if (headerClicked == MainWindow.ExpandedTable.H_V_Column.Header ||
            headerClicked == MainWindow.Main.H_V_Column.Header) TableParams.Hv = !TableParams.Hv;

        if (headerClicked == MainWindow.ExpandedTable.H_V1_Column.Header ||
            headerClicked == MainWindow.Main.H_V1_Column.Header) TableParams.Hv1 = !TableParams.Hv1;

        if (headerClicked == MainWindow.ExpandedTable.H_V2_Column.Header ||
            headerClicked == MainWindow.Main.H_V2_Column.Header) TableParams.Hv2 = !TableParams.Hv2;

        if (headerClicked == MainWindow.ExpandedTable.H_V3_Column.Header ||
            headerClicked == MainWindow.Main.H_V3_Column.Header) TableParams.Hv3 = !TableParams.Hv3;

        if (headerClicked == MainWindow.ExpandedTable.W_Column.Header ||
            headerClicked == MainWindow.Main.W_Column.Header) TableParams.W = !TableParams.W;

        if (headerClicked == MainWindow.ExpandedTable.W_H_Column.Header ||
            headerClicked == MainWindow.Main.W_H_Column.Header) TableParams.Wh = !TableParams.Wh;

        if (headerClicked == MainWindow.ExpandedTable.W_H1_Column.Header ||
            headerClicked == MainWindow.Main.W_H1_Column.Header) TableParams.Wh1 = !TableParams.Wh1;

        if (headerClicked == MainWindow.ExpandedTable.W_H2_Column.Header ||
            headerClicked == MainWindow.Main.W_H2_Column.Header) TableParams.Wh2 = !TableParams.Wh2;

        if (headerClicked == MainWindow.ExpandedTable.W_H3_Column.Header ||
            headerClicked == MainWindow.Main.W_H3_Column.Header) TableParams.Wh3 = !TableParams.Wh3;

        if (headerClicked == MainWindow.ExpandedTable.W_H4_Column.Header ||
            headerClicked == MainWindow.Main.W_H4_Column.Header) TableParams.Wh4 = !TableParams.Wh4;

        if (headerClicked == MainWindow.ExpandedTable.W_V_Column.Header ||
            headerClicked == MainWindow.Main.W_V_Column.Header) TableParams.Wv = !TableParams.Wv;

        if (headerClicked == MainWindow.ExpandedTable.W_V1_Column.Header ||
            headerClicked == MainWindow.Main.W_V1_Column.Header) TableParams.Wv1 = !TableParams.Wv1;

        if (headerClicked == MainWindow.ExpandedTable.W_V2_Column.Header ||
            headerClicked == MainWindow.Main.W_V2_Column.Header) TableParams.Wv2 = !TableParams.Wv2;

        if (headerClicked == MainWindow.ExpandedTable.W_V3_Column.Header ||
            headerClicked == MainWindow.Main.W_V3_Column.Header) TableParams.Wv3 = !TableParams.Wv3;

        if (headerClicked == MainWindow.ExpandedTable.C_Column.Header ||
            headerClicked == MainWindow.Main.C_Column.Header) TableParams.C = !TableParams.C;

        if (headerClicked == MainWindow.ExpandedTable.C_H_Column.Header ||
            headerClicked == MainWindow.Main.C_H_Column.Header) TableParams.Ch = !TableParams.Ch;

        if (headerClicked == MainWindow.ExpandedTable.C_H1_Column.Header ||
            headerClicked == MainWindow.Main.C_H1_Column.Header) TableParams.Ch1 = !TableParams.Ch1;

        if (headerClicked == MainWindow.ExpandedTable.C_H2_Column.Header ||
            headerClicked == MainWindow.Main.C_H2_Column.Header) TableParams.Ch2 = !TableParams.Ch2;

        if (headerClicked == MainWindow.ExpandedTable.C_H3_Column.Header ||
            headerClicked == MainWindow.Main.C_H3_Column.Header) TableParams.Ch3 = !TableParams.Ch3;

        if (headerClicked == MainWindow.ExpandedTable.C_H4_Column.Header ||
            headerClicked == MainWindow.Main.C_H4_Column.Header) TableParams.Ch4 = !TableParams.Ch4;

        if (headerClicked == MainWindow.ExpandedTable.C_V_Column.Header ||
            headerClicked == MainWindow.Main.C_V_Column.Header) TableParams.Cv = !TableParams.Cv;

        if (headerClicked == MainWindow.ExpandedTable.C_V1_Column.Header ||
            headerClicked == MainWindow.Main.C_V1_Column.Header) TableParams.Cv1 = !TableParams.Cv1;

        if (headerClicked == MainWindow.ExpandedTable.C_V2_Column.Header ||
            headerClicked == MainWindow.Main.C_V2_Column.Header) TableParams.Cv2 = !TableParams.Cv2;

        if (headerClicked == MainWindow.ExpandedTable.C_V3_Column.Header ||
            headerClicked == MainWindow.Main.C_V3_Column.Header) TableParams.Cv3 = !TableParams.Cv3;

        // After the flag changes both graphs are redrawn; the expanded graph is drawn directly
        // rather than through its dispatcher, so this handler relies on running on that window's
        // thread.
        MainWindow.Main.Dispatcher.Invoke(() => { Create_Selected_Results_Graph(MainWindow.Main.Cnv_Graph); });

        if (MainWindow.ExpandedGraph.Dispatcher.Invoke(() => MainWindow.ExpandedGraph.IsLoaded))
        {
            Create_Selected_Results_Graph(MainWindow.ExpandedGraph.Cnv_Expanded_Graph);
        }
    }

    /// <summary>
    /// Places and sizes the overlay text boxes over the live image by turning camera-pixel
    /// coordinates into displayed pixels. It reads the image's ActualWidth and ActualHeight, so it
    /// gives correct positions only after layout has sized the image, and it has to be called again
    /// after each resize.
    /// </summary>
    public void Resize_Elements(MainWindow window)
    {
        // Before layout the actual size is 0, and dividing by it would make the scale factors
        // infinite, so the method returns and leaves the overlay as it was.
        if (window.Live_Image.ActualHeight == 0 || window.Live_Image.ActualWidth == 0) return;

        var device = AppService.Instance.PelsalorDevice;

        // If any of the three region arrays hasn't been filled yet, the call ends before any field
        // or control is changed.
        if (device.MeasurementAreaSizeData == null ||
            device.RoiLocations == null ||
            device.TransmissionRoiLocations == null) return;
        
        // The full camera size and zero offsets replace the cropped values from the constructor,
        // so every margin below is measured against the whole frame.
        _expandedImageHeight = device.CameraHeight;
        _expandedImageWidth = device.CameraWidth;
        _expandedImageHeightMod = 0;
        _expandedImageWidthMod = 0;

        // Example: a 1920 by 1080 camera shown at 960 by 540 gives both factors 2, so a 100-pixel
        // region is drawn 50 pixels across.
        _imageHeightScaleFactor = _expandedImageHeight / window.Live_Image.ActualHeight;
        _imageWidthScaleFactor = _expandedImageWidth / window.Live_Image.ActualWidth;
        // The font factor averages the two axes; with factors 2 and 2 it is 2.
        _fontScaleFactor = (_imageHeightScaleFactor + _imageWidthScaleFactor) / 2;

        // The overlay canvas is given the image's size, so the margins set below line up with the
        // picture.
        window.Cnv_Live_Image_Overlay.Width = window.Live_Image.ActualWidth;
        window.Cnv_Live_Image_Overlay.Height = window.Live_Image.ActualHeight;

        // The measurement-area origin is flipped against the camera size here and flipped again by
        // the margin formula, so the two cancel. Example: area X 300 on a 1920-wide camera gives
        // 1620 here and a left margin of (1920 - 1620) / 2 = 150 at scale 2, which is the
        // unflipped position scaled.
        var mirroredAreaX = device.CameraWidth - (int)device.MeasurementAreaSizeData[0];
        var mirroredAreaY = device.CameraHeight - (int)device.MeasurementAreaSizeData[1];
        var areaWidth = (int)device.MeasurementAreaSizeData[2];
        var areaHeight = (int)device.MeasurementAreaSizeData[3];

        // Region boxes are mirrored: the left margin is (frame width - (x - offset)) / scale,
        // measured from the opposite edge. Example: x 400, offset 0, width 1920 and scale 2 give
        // 760. The top margin is raised by one region height, so the box sits above the mirrored
        // point rather than below it.
        window.TxBx_ROI1.Margin = new Thickness((_expandedImageWidth - (device.RoiLocations[0][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.RoiLocations[0][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.RoiHeight / _imageHeightScaleFactor, 0, 0);
        // ROI2 and ROI3 are also shifted left by one region width, which ROI1 and ROI4 are not, so
        // the corner that each box hangs from differs between boxes.
        window.TxBx_ROI2.Margin = new Thickness((_expandedImageWidth - (device.RoiLocations[1][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor - device.RoiWidth / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.RoiLocations[1][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.RoiHeight / _imageHeightScaleFactor, 0, 0);
        window.TxBx_ROI3.Margin = new Thickness((_expandedImageWidth - (device.RoiLocations[2][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor - device.RoiWidth / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.RoiLocations[2][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.RoiHeight / _imageHeightScaleFactor, 0, 0);
        window.TxBx_ROI4.Margin = new Thickness((_expandedImageWidth - (device.RoiLocations[3][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.RoiLocations[3][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.RoiHeight / _imageHeightScaleFactor, 0, 0);
        // ROI5 to ROI7 are turned on their side: their on-screen width comes from RoiHeight and
        // their height from RoiWidth, and the same swap applies to the offsets used here.
        window.TxBx_ROI5.Margin = new Thickness((_expandedImageWidth - (device.RoiLocations[4][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor - device.RoiHeight / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.RoiLocations[4][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor, 0, 0);
        window.TxBx_ROI6.Margin = new Thickness((_expandedImageWidth - (device.RoiLocations[5][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.RoiLocations[5][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.RoiWidth / _imageHeightScaleFactor, 0, 0);
        window.TxBx_ROI7.Margin = new Thickness((_expandedImageWidth - (device.RoiLocations[6][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor - device.RoiHeight / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.RoiLocations[6][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor, 0, 0);

        window.TxBx_Trans.Margin = new Thickness((_expandedImageWidth - (mirroredAreaX-_expandedImageWidthMod)) / _imageWidthScaleFactor,
            (_expandedImageHeight - (mirroredAreaY-_expandedImageHeightMod)) / _imageHeightScaleFactor, 0, 0);
        // Each transmission box is a square of side TransmissionRoiSize, placed by the mirrored
        // formula and then moved up and left by that size. Trans4 to Trans6 are positioned here as
        // well, although Display_Results only writes text into Trans to Trans3.
        window.TxBx_Trans1.Margin = new Thickness((_expandedImageWidth - (device.TransmissionRoiLocations[0][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor - device.TransmissionRoiSize / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.TransmissionRoiLocations[0][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.TransmissionRoiSize / _imageHeightScaleFactor, 0, 0);
        window.TxBx_Trans2.Margin = new Thickness((_expandedImageWidth - (device.TransmissionRoiLocations[1][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor - device.TransmissionRoiSize / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.TransmissionRoiLocations[1][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.TransmissionRoiSize / _imageHeightScaleFactor, 0, 0);
        window.TxBx_Trans3.Margin = new Thickness((_expandedImageWidth - (device.TransmissionRoiLocations[2][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor - device.TransmissionRoiSize / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.TransmissionRoiLocations[2][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.TransmissionRoiSize / _imageHeightScaleFactor, 0, 0);
        window.TxBx_Trans4.Margin = new Thickness((_expandedImageWidth - (device.TransmissionRoiLocations[3][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor - device.TransmissionRoiSize / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.TransmissionRoiLocations[3][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.TransmissionRoiSize / _imageHeightScaleFactor, 0, 0);
        window.TxBx_Trans5.Margin = new Thickness((_expandedImageWidth - (device.TransmissionRoiLocations[4][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor - device.TransmissionRoiSize / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.TransmissionRoiLocations[4][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.TransmissionRoiSize / _imageHeightScaleFactor, 0, 0);
        window.TxBx_Trans6.Margin = new Thickness((_expandedImageWidth - (device.TransmissionRoiLocations[5][0]-_expandedImageWidthMod)) / _imageWidthScaleFactor - device.TransmissionRoiSize / _imageWidthScaleFactor,
            (_expandedImageHeight - (device.TransmissionRoiLocations[5][1]-_expandedImageHeightMod)) / _imageHeightScaleFactor - device.TransmissionRoiSize / _imageHeightScaleFactor, 0, 0);
 
        // All overlay boxes share one font size; with factors 2 and 2, 35 becomes 17.5.
        window.TxBx_ROI1.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_ROI2.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_ROI3.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_ROI4.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_ROI5.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_ROI6.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_ROI7.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_Trans.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_Trans1.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_Trans2.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_Trans3.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_Trans4.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_Trans5.FontSize = RoiFontSize / _fontScaleFactor;
        window.TxBx_Trans6.FontSize = RoiFontSize / _fontScaleFactor;

        // Sizes are camera-pixel lengths divided by the factor for the matching axis, so a box
        // keeps its footprint on the image at any window size.
        window.TxBx_ROI1.Width = device.RoiWidth / _imageWidthScaleFactor;
        window.TxBx_ROI2.Width = device.RoiWidth / _imageWidthScaleFactor;
        window.TxBx_ROI3.Width = device.RoiWidth / _imageWidthScaleFactor;
        window.TxBx_ROI4.Width = device.RoiWidth / _imageWidthScaleFactor;
        // The side-on boxes take their width from RoiHeight, matching the swap used for their
        // margins.
        window.TxBx_ROI5.Width = device.RoiHeight / _imageWidthScaleFactor;
        window.TxBx_ROI6.Width = device.RoiHeight / _imageWidthScaleFactor;
        window.TxBx_ROI7.Width = device.RoiHeight / _imageWidthScaleFactor;
        // The whole-area box takes its width and height from MeasurementAreaSizeData entries 2 and
        // 3, while entries 0 and 1 were used for its position.
        window.TxBx_Trans.Width = areaWidth / _imageWidthScaleFactor;
        window.TxBx_Trans1.Width = device.TransmissionRoiSize / _imageWidthScaleFactor;
        window.TxBx_Trans2.Width = device.TransmissionRoiSize / _imageWidthScaleFactor;
        window.TxBx_Trans3.Width = device.TransmissionRoiSize / _imageWidthScaleFactor;
        window.TxBx_Trans4.Width = device.TransmissionRoiSize / _imageWidthScaleFactor;
        window.TxBx_Trans5.Width = device.TransmissionRoiSize / _imageWidthScaleFactor;
        window.TxBx_Trans6.Width = device.TransmissionRoiSize / _imageWidthScaleFactor;

        window.TxBx_ROI1.Height = device.RoiHeight / _imageHeightScaleFactor;
        window.TxBx_ROI2.Height = device.RoiHeight / _imageHeightScaleFactor;
        window.TxBx_ROI3.Height = device.RoiHeight / _imageHeightScaleFactor;
        window.TxBx_ROI4.Height = device.RoiHeight / _imageHeightScaleFactor;
        // The side-on boxes take their height from RoiWidth, completing the swap.
        window.TxBx_ROI5.Height = device.RoiWidth / _imageHeightScaleFactor;
        window.TxBx_ROI6.Height = device.RoiWidth / _imageHeightScaleFactor;
        window.TxBx_ROI7.Height = device.RoiWidth / _imageHeightScaleFactor;
        window.TxBx_Trans.Height = areaHeight / _imageHeightScaleFactor;
        window.TxBx_Trans1.Height = device.TransmissionRoiSize / _imageHeightScaleFactor;
        window.TxBx_Trans2.Height = device.TransmissionRoiSize / _imageHeightScaleFactor;
        window.TxBx_Trans3.Height = device.TransmissionRoiSize / _imageHeightScaleFactor;
        window.TxBx_Trans4.Height = device.TransmissionRoiSize / _imageHeightScaleFactor;
        window.TxBx_Trans5.Height = device.TransmissionRoiSize / _imageHeightScaleFactor;
        window.TxBx_Trans6.Height = device.TransmissionRoiSize / _imageHeightScaleFactor;
    }
}
