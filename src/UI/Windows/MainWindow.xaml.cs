/*
 * Code-behind for the main window, which connects the window's controls to shared singletons such
 * as UiControls, AppService, EthernetCommunications, MeasurementProcedures and ImageProcessing.
 * Startup happens in two stages. The constructor checks for a second running copy and prepares
 * bindings, and the Loaded handler then awaits saved settings before it connects the stored
 * devices, fills the settings controls and starts a daily update poll. Measurement and tare work
 * run on thread-pool tasks and coordinate with the UI through the MeasurementStatus string, which
 * moves between "Idle", "Working" and "Stopping". The results list, its totals list and the
 * expanded windows are kept in step by index, so list positions must match PreviousResults
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelviLin.Models;
using BelviLin.Business;
using BelviLin.Communications;
using BelviLin.Services;
using BelviLin.Services.Implementations;
using BelviLin.Services.Interfaces;

namespace BelviLin.UI.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Set in the constructor and used by handlers, background tasks and other code to reach this
    /// window's named controls. It stays null until the first instance is built.
    /// </summary>
    internal static MainWindow Main = null;
    /// <summary>
    /// The expanded windows are static so every handler shares them. Each one is replaced with a
    /// new instance when it is reopened, because WPF does not allow a closed window to be shown
    /// again. IsLoaded on the current instance tells the toggle handlers whether it is open.
    /// </summary>
    internal static ExpandedImageWindow ExpandedImage = new ExpandedImageWindow();
    internal static ExpandedTableWindow ExpandedTable = new ExpandedTableWindow();
    internal static ExpandedGraphWindow ExpandedGraph = new ExpandedGraphWindow();

    /// <summary>
    /// Tag of the selected main tab. The tab handler writes it on the UI thread, and the live view
    /// loop reads it on a worker thread to pick its update mode. It is null when the selected tab
    /// has no Tag.
    /// </summary>
    private static string? _targetTab;

    /// <summary>
    /// Services are resolved once, when the window is constructed, and kept for its lifetime.
    /// </summary>
    private readonly IUpdateService _updateService = ServiceProvider.GetService<IUpdateService>();
    private readonly IMessageBoxService _messageBoxService = ServiceProvider.GetService<IMessageBoxService>();
    private readonly ILoggingService _loggingService = ServiceProvider.GetService<ILoggingService>();

    /// <summary>
    /// The interval is in milliseconds (24 × 60 × 60 × 1000). System.Timers.Timer raises Elapsed on
    /// a thread-pool thread, which is why CheckForUpdates marshals its work back onto the
    /// dispatcher.
    /// </summary>
    private readonly System.Timers.Timer _pollSoftwareUpdateCheck = new System.Timers.Timer(86400000); // 24hr check

    public MainWindow()
        {
            // InitializeComponent must run first so that the named controls used below exist. Main
            // is published straight after so that code reached from here can use it.
            InitializeComponent();
            Main = this;

            try
            {
                // The count includes this process, so a count above 1 means another copy with the
                // same process name is already running.
                var thisProcessName = Process.GetCurrentProcess().ProcessName;

                if (Process.GetProcesses().Count(p => p.ProcessName == thisProcessName) > 1)
                {
                    _messageBoxService.ShowInformation("Another instance of this programme is already running, please close that instance before trying to run this application");
                    AppService.Instance.CloseApp();
                }

                // Buttons start disabled and stay so until the Loaded handler has loaded settings
                // and devices. The results GridView's column collection is then watched so that
                // header drags can be checked and mirrored.
                UiControls.Instance.Hidden_Time_Start();
                UiControls.Instance.Update_Image_Panel();
                UiControls.Instance.Disable_All_Buttons();
                ((INotifyCollectionChanged)((GridView)LstVw_Previouse_Results.View).Columns).CollectionChanged += Header_CollectionChanged;

                // All three image controls share the single ImageControl object, so changing its
                // ImageSource updates every one of them at once.
                Image_1.DataContext = UiControls.Instance.ImageControl;
                Image_2.DataContext = UiControls.Instance.ImageControl;
                Live_Image.DataContext = UiControls.Instance.ImageControl;

                try
                {
                    // Any failure to read the version only changes the label; it does not fall
                    // through to the outer error handler.
                    Lb_Gui_Version.Content = _updateService.GetCurrentVersion();
                }
                catch
                {
                    Lb_Gui_Version.Content = "Version cannot be found";
                }

                UiControls.Instance.Clear_Main_Screen_Data();
            }
            catch (Exception ex)
            {
                // Any other failure during construction is logged and reported as code [0], and
                // the application is closed.
                _loggingService.Log("Error Code [0] -  " + ex.Message);
                _messageBoxService.ShowError("Error code [0]");
                AppService.Instance.CloseApp(true);
            }
        }

        private void Jalsavo_Logo_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Outside debug mode, the administrator password must be accepted before the debug
            // window can be toggled. In debug mode a double-click toggles it with no prompt. Both
            // paths then do the same thing: open a new DebugWindow and set DebugMode if none is
            // loaded, otherwise close it and clear DebugMode.
            if (!AppService.Instance.DebugMode)
            {
                var debugPasswordWindow = new PasswordWindow(Security.AdministratorKey, false);
                debugPasswordWindow.ShowDialog();
                
                // DialogResult is true only when the password was accepted. Cancelling or closing
                // the prompt leaves debug state unchanged.
                if (debugPasswordWindow.DialogResult != true) return;
                
                if (!UiControls.Instance.Debug.IsLoaded)
                {
                    AppService.Instance.DebugMode = true;
                    // A new DebugWindow is created each time because a closed window cannot be
                    // shown again.
                    UiControls.Instance.Debug = new DebugWindow();
                    UiControls.Instance.Debug.Show();
                }
                else
                {
                    AppService.Instance.DebugMode = false;
                    UiControls.Instance.Debug.Close();
                }
            }
            else
            {
                if (!UiControls.Instance.Debug.IsLoaded)
                {
                    AppService.Instance.DebugMode = true;
                    UiControls.Instance.Debug = new DebugWindow();
                    UiControls.Instance.Debug.Show();
                }
                else
                {
                    AppService.Instance.DebugMode = false;
                    UiControls.Instance.Debug.Close();
                }
            }
        }
        
        private async void PC_Main_Window_Loaded(object sender, RoutedEventArgs e)
        {

            try
            {
                // async void lets the window appear while settings load. Exceptions from the
                // awaited calls are still caught below because they are awaited inside the try.
                TxBl_Status.Text = "Loading User Config...";

                // The controls filled further down read their values from AppService, so the
                // settings load is awaited before any of them are set.
                await AppService.Instance.LoadPersistentSettings();
                
                // The communication thread is started before any connect call is made for the
                // stored device slots.
                EthernetCommunications.Start_Communication_Thread();

                // Only slot 0 of PrimaryDevices is used at startup. An empty slot leaves the label
                // unchanged and makes no connection attempt.
                var priDevice = EthernetCommunications.PrimaryDevices.FirstOrDefault();

                if (priDevice != null)
                {
                    Main.Lb_Current_Primary_Instrument_Entry.Content =
                        $"Device: {priDevice.DeviceName}, SN: {priDevice.DeviceSn} @ {priDevice.DeviceIp} : {priDevice.DevicePort}"; // Update current device display label 

                    EthernetCommunications.ConnectToPrimaryInstrument(0);
                }

                // The progress bar reaches 10 after the primary device, then 20 + i × 20 after
                // each external slot, so five slots give 20, 40, 60, 80 and 100.
                UiControls.Instance.Update_Progress_Bar(10);

                for (int i = 0; i < EthernetCommunications.ExternalDevices.Count; i++)
                {
                    var extDevice = EthernetCommunications.ExternalDevices[i];
                    var progressValue = 20 + i * 20;
                    if (extDevice != null)
                    {
                        // Slot index i maps to label number i + 1, so slot 0 updates
                        // Lb_Current_External_Device_1_Entry. If no element of that name exists,
                        // FindName returns null, the pattern fails and the label step is skipped.
                        if (FindName($"Lb_Current_External_Device_{i + 1}_Entry") is Label
                            deviceLabel) // Update current device display label 
                        {
                            deviceLabel.Content =
                                $"Device: {extDevice.DeviceName}, SN: {extDevice.DeviceSn} @ {extDevice.DeviceIp} : {extDevice.DevicePort}";
                        }

                        EthernetCommunications.ConnectToExternalDevice(i);
                    }

                    UiControls.Instance.Update_Progress_Bar(progressValue);
                }

                TxBl_Status.Text = "User Config Load Completed";

                // Settings User Config
                Sldr_Measurment_Delay_Entry.Value = AppService.Instance.MeasurementDelay / 1000.0;
                // The delay is stored in milliseconds and shown in seconds, so 2500 becomes 2.5
                // and is shown as "2.5 s". The slider on the line above uses the same conversion.
                Lb_Measurment_Delay_Value.Content = (AppService.Instance.MeasurementDelay / 1000.0).ToString("0.0 s");
                // The stored index selects the combo item directly, using the order listed in the
                // delimiter handler.
                CbBx_Delimiter_Variants.SelectedIndex = AppService.Instance.DelimiterIndex;
                ChBx_Image_Enabled.IsChecked = AppService.Instance.ImagesEnabled;

                // These bindings read from shared UiControls objects, so other code changes what
                // they show by changing those objects.
                Btn_Refresh_Available_Devices_List.DataContext = UiControls.Instance.GeneralUiBindings;
                LstVw_Previouse_Results.DataContext = UiControls.Instance.TableParams;
                LstVw_Previouse_Results_Totals.DataContext = UiControls.Instance.TableParams;

                ChBx_Allign_On_Measurment_Mode_Enabled.IsChecked = AppService.Instance.AutoAlignOnMeasure;
                ChBx_Auto_Expose_On_Measurment_Mode_Enabled.IsChecked = AppService.Instance.AutoExposeOnMeasure;
                Lb_Current_Images_Per_Sample.Content = AppService.Instance.ImagesPerSample;
                ChBx_Disable_Sounds.IsChecked = AppService.Instance.DisableSounds;
                // SoundBoardService keeps its own copy of the flag, so it is set here as well as
                // in AppService. The checkbox handlers at the end of the file keep the two copies
                // in step.
                SoundBoardService.Instance.DisableSounds = AppService.Instance.DisableSounds;

                // The UI is reset and the progress bar cleared only after every device slot has
                // been tried.
                UiControls.Instance.Get_Network_adapters();
                UiControls.Instance.Enable_Save_Load_Buttons();
                UiControls.Instance.Reset_UI();
                UiControls.Instance.Update_Progress_Bar(0);

                // The initial graph of the selected results is drawn into the main canvas.
                UiControls.Instance.Create_Selected_Results_Graph(Main.Cnv_Graph);

                // Update polling starts only when every earlier step has succeeded, so a startup
                // error never leaves the timer running.
                StartUpdateChecks();

                await SoundBoardService.Instance.Startup();
            }
            catch (Exception ex)
            {
                // Any startup failure is logged and reported as code [1], and the application is
                // closed.
                _loggingService.Log("Error Code [1] - " + ex.Message);
                _messageBoxService.ShowError("Error Code [1]");
                AppService.Instance.CloseApp(true);
            }
        }

        private void StartUpdateChecks()
        {
            // One check runs immediately. After that the timer fires every 24 hours. The returned
            // task is not awaited here.
            _updateService.CheckForUpdatesAsync(true);
            _pollSoftwareUpdateCheck.Elapsed += CheckForUpdates;
            _pollSoftwareUpdateCheck.Start();
        }

        private void CheckForUpdates(object source, ElapsedEventArgs e)
        {
            // The dispatcher runs the async lambda on the UI thread, so any UI work the update
            // service does happens there rather than on the timer thread.
            Main.Dispatcher.Invoke(async () => await _updateService.CheckForUpdatesAsync(true));
        }

        // ReSharper disable once RedundantParameterSignatures
        private void Header_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only column moves are handled; adding or removing columns passes through untouched.
            if (e.Action == NotifyCollectionChangedAction.Move)
            {
                // The lock is held while a move is being handled. Any Move that arrives while it
                // is set, including the one made by the mirroring below, is ignored.
                if (UiControls.Instance.TableHeaderOrderLocked) return;

                UiControls.Instance.TableHeaderOrderLocked = true;

                // Column 0 is pinned. A move onto or off index 0 is reversed: dragging column 3 to
                // 0 gives New 0 and Old 3, and Move(0, 3) puts it back. The handler is detached
                // during the reversal so that the reversing Move does not re-enter. Any other
                // move, such as 2 to 5, is copied to the totals list and both expanded lists so
                // their columns stay aligned with the main list.
                if (e.NewStartingIndex == 0)
                {
                    ((INotifyCollectionChanged)((GridView)LstVw_Previouse_Results.View).Columns).CollectionChanged -=
                        Header_CollectionChanged;
                    ((GridView)LstVw_Previouse_Results.View).Columns.Move(e.NewStartingIndex, e.OldStartingIndex);
                    ((INotifyCollectionChanged)((GridView)LstVw_Previouse_Results.View).Columns).CollectionChanged +=
                        Header_CollectionChanged;
                }
                else if (e.OldStartingIndex == 0)
                {
                    ((INotifyCollectionChanged)((GridView)LstVw_Previouse_Results.View).Columns).CollectionChanged -=
                        Header_CollectionChanged;
                    ((GridView)LstVw_Previouse_Results.View).Columns.Move(e.NewStartingIndex, e.OldStartingIndex);
                    ((INotifyCollectionChanged)((GridView)LstVw_Previouse_Results.View).Columns).CollectionChanged +=
                        Header_CollectionChanged;
                }
                else
                {
                    ((GridView)LstVw_Previouse_Results_Totals.View).Columns.Move(e.OldStartingIndex, e.NewStartingIndex);
                    ((GridView)ExpandedTable.LstVw_Previouse_Results.View).Columns.Move(e.OldStartingIndex, e.NewStartingIndex);
                    ((GridView)ExpandedTable.LstVw_Previouse_Results_Totals.View).Columns.Move(e.OldStartingIndex,
                        e.NewStartingIndex);
                }

                // Released here so the next user drag is processed.
                UiControls.Instance.TableHeaderOrderLocked = false;
            }
        }

        private void PC_Main_Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // On Yes, the update timer is stopped first so no further Elapsed events start a check
            // during shutdown. Any other answer cancels the close and keeps the window open.
            if (_messageBoxService.ShowWarning("Are you sure you want to close this Application", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                _pollSoftwareUpdateCheck.Stop();

                AppService.Instance.CloseApp(true);
            }
            else
            {
                e.Cancel = true;
            }
        }

        public async void Btn_Take_Multiple_Samples_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts and stops a run. It starts only when the status is "Idle". In
            // any other state, "Working" included, the click requests a stop instead.
            if (UiControls.Instance.GeneralUiBindings.MeasurementStatus == "Idle")
            {
                // Every non-digit character is stripped, so "x10" becomes "10", "-5" becomes "5"
                // and "abc" becomes "".
                var textReplace =
                    Regex.Replace(TxBx_Multiple_Sample_Count.Text, "[^0-9]",
                        ""); //Replace any non-numerical types from the text field
                int numberOfSamples;

                try
                {
                    // int.Parse throws on an empty string and on values beyond int range, such as
                    // "99999999999". Both cases end in the catch below.
                    numberOfSamples = int.Parse(textReplace);
                }
                catch
                {
                    _messageBoxService.ShowInformation("Please enter a valid number e.g. 'x1' 'x1000' '4' '10'");
                    
                    // Invalid input is replaced with the default "x3", and the buttons are
                    // returned to their idle state.
                    TxBx_Multiple_Sample_Count.Text = "x3";
                    UiControls.Instance.Reset_UI();
                    UiControls.Instance.Enable_All_Buttons();
                    return;
                }

                // The limit covers results already in the table plus the new ones. If the limit
                // were 100 and 95 results were present, asking for 10 would give 105, and the
                // message would report 5 of 100 remaining.
                if (numberOfSamples + LstVw_Previouse_Results.Items.Count > AppService.BatchLimit)
                {
                    _messageBoxService.ShowWarning($"The number of samples requested exceeds the batch limit. {AppService.BatchLimit - LstVw_Previouse_Results.Items.Count} of {AppService.BatchLimit} samples remaining");

                    UiControls.Instance.Reset_UI();
                    UiControls.Instance.Enable_All_Buttons();
                    return;
                }

                // A non-zero result from Change_Button_Styles is treated as having no primary
                // instrument, so remote mode is turned off and every button is disabled.
                if (UiControls.Instance.Change_Button_Styles(Btn_Take_Multiple_Samples, "MeasurementPauseStyle") != 0)
                {
                    AppService.Instance.RemoteMode = false;
                    
                    _messageBoxService.ShowError("Cannot connect to Primary instrument");

                    UiControls.Instance.Reset_UI();
                    UiControls.Instance.Disable_All_Buttons();
                    return;
                }

                // The status is set to "Working" before the task starts, so a second click on this
                // button goes to the stop branch.
                UiControls.Instance.GeneralUiBindings.MeasurementStatus = "Working";
                UiControls.Instance.Clear_Main_Screen_Data();
                UiControls.Instance.Disable_Other_Buttons(Btn_Take_Multiple_Samples);
                // The entry box is rewritten to the normalised form, so "10" is shown as "x10".
                TxBx_Multiple_Sample_Count.Text = "x" + textReplace;

                await SoundBoardService.Instance.ButtonPress();

                // The run happens on a thread-pool task so the UI thread stays free to handle the
                // stop click while measurements are being taken.
                await Task.Run(async () =>
                {
                    // A single sample has no countdown and uses a delay of 0, taking
                    // ImagesPerSample images in one call.
                    if (numberOfSamples == 1)
                    {
                        await MeasurementProcedures.Take_A_Measurement_Async(
                            AppService.Instance.ImagesPerSample, 
                            0, 
                            AppService.Instance.PelsalorDevice);
                    }
                    else
                    {
                        // The countdown takes 51 steps of 100 ms, about 5 s. Integer division
                        // gives i = 50 → "5", 49 to 40 → "4", and so on down to 9 to 0 → "0". If
                        // the status leaves "Working" during the countdown, the loop ends early.
                        for (int i = 50; i >= 0; i--)
                        {
                            if (UiControls.Instance.GeneralUiBindings.MeasurementStatus != "Working") break;

                            UiControls.Instance.Update_Status_Text("Start in " + i / 10);  // Update the status text with the countdown number. To remove the last decimal place (deciseconds) it is divided by 10.
                            Thread.Sleep(100);
                        }

                        // Every sample is taken in one call, so ImagesPerSample 3 and 10 samples
                        // ask for 30 images with the configured MeasurementDelay.
                        await MeasurementProcedures.Take_A_Measurement_Async(
                            AppService.Instance.ImagesPerSample * numberOfSamples,
                            AppService.Instance.MeasurementDelay,
                            AppService.Instance.PelsalorDevice);
                    }

                    // reset all  buttons back to idle state
                    if (UiControls.Instance.GeneralUiBindings.MeasurementStatus == "Working")
                    {
                        // A status still at "Working" means the run was not stopped, so the
                        // completion sound plays before the UI returns to idle.
                        await SoundBoardService.Instance.MeasurementComplete();
                        UiControls.Instance.Reset_UI();
                        UiControls.Instance.Enable_All_Buttons();
                        UiControls.Instance.GeneralUiBindings.MeasurementStatus = "Idle";
                    }
                    else
                    {
                        // A stopped run also clears the main screen data, and the status returns
                        // to "Idle" either way.
                        UiControls.Instance.Reset_UI();
                        UiControls.Instance.Enable_All_Buttons();
                        UiControls.Instance.GeneralUiBindings.MeasurementStatus = "Idle";
                        UiControls.Instance.Clear_Main_Screen_Data();
                    }
                });
            } 
            else  // Sets status to stopping so that other operations (e.g. the continious measurements within a multisample measurement) can stop.
            {
                // Buttons stay disabled until the running task sees the changed status and sets
                // "Idle", which re-enables them.
                UiControls.Instance.Disable_All_Buttons();
                UiControls.Instance.GeneralUiBindings.MeasurementStatus = "Stopping";
                await SoundBoardService.Instance.ButtonPress();

            }
        }

        private async void Btn_Tare_Instrument_Click(object sender, RoutedEventArgs e)
        {
            await Task.Run(async () =>
            {
                // Taring requires the button to be held. The worker polls IsPressed through the
                // dispatcher every 100 ms and takes 0.1 off the timer each time, so about 20 polls
                // (about 2 s) are needed. Releasing early ends the loop with no tare.
                double activationTime = 2; // 2s of pressing to activate
                while (Main.Dispatcher.Invoke(() => Main.Btn_Tare_Instrument.IsPressed))
                {
                    if (activationTime <= 0) // do the taring
                    {
                        // The timer is reset before taring, so if the button is still held once
                        // taring finishes, another 2 s hold starts again.
                        activationTime = 2;

                        // As for measurement, a non-zero style result is treated as having no
                        // primary instrument.
                        if (UiControls.Instance.Change_Button_Styles(Main.Btn_Tare_Instrument, "TareWaitStyle") != 0)
                        {
                            AppService.Instance.RemoteMode = false;

                            _messageBoxService.ShowError("Cannot connect to Primary instrument");
                            
                            UiControls.Instance.Reset_UI();
                            UiControls.Instance.Disable_All_Buttons();
                            return; // Return from Btn_Tare_Instrument_Click
                        }

                        // The status is "Working" for the length of the tare and returns to "Idle"
                        // afterwards.
                        UiControls.Instance.Disable_All_Buttons();
                        UiControls.Instance.GeneralUiBindings.MeasurementStatus = "Working";

                        // The tare is awaited inside the loop, so the IsPressed poll pauses until
                        // it finishes.
                        await MeasurementProcedures.Tare_Instrument_Async(AppService.SamplesPerTare, AppService.Instance.PelsalorDevice);

                        UiControls.Instance.GeneralUiBindings.MeasurementStatus = "Idle";
                        UiControls.Instance.Reset_UI();
                        UiControls.Instance.Enable_All_Buttons();
                    }
                    else
                    {
                        activationTime -= 0.1;
                        Thread.Sleep(100);
                    }
                }
            });
        }

        private void Btn_Clear_List_Click(object sender, RoutedEventArgs e)
        {
            // Only OK continues; Cancel or closing the dialog leaves the table as it is.
            if (_messageBoxService.ShowWarning("Are you sure you want to delete all ticked results from the results table?",System.Windows.Forms.MessageBoxButtons.OKCancel) !=
                System.Windows.Forms.DialogResult.OK)
                return;

            var itemCollection = Main.LstVw_Previouse_Results.Items;
            var indexesToRemoveList = new List<int>();

            var counter = 0;

            // Indexes are collected in ascending list order. They are used as PreviousResults
            // indexes, which assumes the list items sit in the same order as that collection.
            foreach (var listViewItem in itemCollection)
            {
                if (((CheckBoxListViewItem)listViewItem).IsChecked)
                {
                    indexesToRemoveList.Add(counter);
                }

                counter++;
            }

            // Items are removed from the highest index to the lowest, so no removal shifts a later
            // target. With rows 1 and 3 ticked, row 3 goes first and then row 1. Removing row 1
            // first would move the old row 3 to index 2.
            for (int i = indexesToRemoveList.Count; i > 0; i--)
            {
                var itemIndex = indexesToRemoveList[i - 1];
                
                UiControls.Instance.TableParams.PreviousResults.RemoveAt(itemIndex);
            }

            // Totals, the main screen data and the graphs are all rebuilt from the reduced
            // collection.
            UiControls.Instance.Get_Totals();
            UiControls.Instance.Clear_Main_Screen_Data();

            Main.Dispatcher.Invoke(() =>
            {
                UiControls.Instance.Create_Selected_Results_Graph(Main.Cnv_Graph);
            });

            // The expanded graph is redrawn only while its window is open.
            if (ExpandedGraph.Dispatcher.Invoke(() => ExpandedGraph.IsLoaded))
            {
                UiControls.Instance.Create_Selected_Results_Graph(ExpandedGraph.Cnv_Expanded_Graph);
            }

        }

        private void Btn_Expand_Image_Click(object sender, RoutedEventArgs e)
        {

            // The button toggles the window. When it is open it is closed and Rct_Image_Vert_Plus
            // is shown again.
            if (ExpandedImage.Dispatcher.Invoke(() => ExpandedImage.IsLoaded))
            {
                Main.Rct_Image_Vert_Plus.Visibility = Visibility.Visible;
                ExpandedImage.Close();
            }
            else
            {
                // Opening needs a connected instrument and at least one result, because the ROI
                // text below reads a table item.
                if (!AppService.Instance.PelsalorDevice.IsConnected)
                {
                    _messageBoxService.ShowInformation("Please connect an instrument before using expanded mode.");
                    return;
                }

                if (LstVw_Previouse_Results.Items.Count == 0)
                {
                    _messageBoxService.ShowInformation("Please take an image before using expanded mode.");
                    return;
                }

                // A new instance is made each time because a closed window cannot be reopened.
                // Setting Owner keeps it tied to this window.
                ExpandedImage = new ExpandedImageWindow
                {
                    Owner = this
                };

                var tableItems = UiControls.Instance.TableParams.PreviousResults;

                // The selected row is used when there is one; otherwise the newest result, the
                // last in the collection, is used.
                var activeTableItem = LstVw_Previouse_Results.SelectedItems.Count > 0
                    ? tableItems[Main.LstVw_Previouse_Results.SelectedIndex]
                    : tableItems.Last();

                // Each ROI box shows a label line and then its H, S, W and C values. W is in μm
                // and the others are in %. The ROI5 to ROI7 boxes take the v-suffixed values.
                ExpandedImage.TxBx_ROI1.Text =
                    $"H1:{Environment.NewLine}H: {activeTableItem.Hh1}%{Environment.NewLine}S: {activeTableItem.Sh1}%{Environment.NewLine}W: {activeTableItem.Wh1}μm{Environment.NewLine}C: {activeTableItem.Ch1}%";
                ExpandedImage.TxBx_ROI2.Text =
                    $"H2:{Environment.NewLine}H: {activeTableItem.Hh2}%{Environment.NewLine}S: {activeTableItem.Sh2}%{Environment.NewLine}W: {activeTableItem.Wh2}μm{Environment.NewLine}C: {activeTableItem.Ch2}%";
                ExpandedImage.TxBx_ROI3.Text =
                    $"H3:{Environment.NewLine}H: {activeTableItem.Hh3}%{Environment.NewLine}S: {activeTableItem.Sh3}%{Environment.NewLine}W: {activeTableItem.Wh3}μm{Environment.NewLine}C: {activeTableItem.Ch3}%";
                ExpandedImage.TxBx_ROI4.Text =
                    $"H4:{Environment.NewLine}H: {activeTableItem.Hh4}%{Environment.NewLine}S: {activeTableItem.Sh4}%{Environment.NewLine}W: {activeTableItem.Wh4}μm{Environment.NewLine}C: {activeTableItem.Ch4}%";
                ExpandedImage.TxBx_ROI5.Text =
                    $"V1:{Environment.NewLine}H: {activeTableItem.Hv1}%{Environment.NewLine}S: {activeTableItem.Sv1}%{Environment.NewLine}W: {activeTableItem.Wv1}μm{Environment.NewLine}C: {activeTableItem.Cv1}%";
                ExpandedImage.TxBx_ROI6.Text =
                    $"V2:{Environment.NewLine}H: {activeTableItem.Hv2}%{Environment.NewLine}S: {activeTableItem.Sv2}%{Environment.NewLine}W: {activeTableItem.Wv2}μm{Environment.NewLine}C: {activeTableItem.Cv2}%";
                ExpandedImage.TxBx_ROI7.Text =
                    $"V3:{Environment.NewLine}H: {activeTableItem.Hv3}%{Environment.NewLine}S: {activeTableItem.Sv3}%{Environment.NewLine}W: {activeTableItem.Wv3}μm{Environment.NewLine}C: {activeTableItem.Cv3}%";
                ExpandedImage.TxBx_Trans.Text =
                    $"T:{Environment.NewLine}T: {activeTableItem.Vt}%{Environment.NewLine}DT: {activeTableItem.Dt}%{Environment.NewLine}TT: {activeTableItem.Tt}%{Environment.NewLine}";
                ExpandedImage.TxBx_Trans1.Text = $"T1:{Environment.NewLine}T: {activeTableItem.T_1}%";
                ExpandedImage.TxBx_Trans2.Text = $"T2:{Environment.NewLine}T: {activeTableItem.T_2}%";
                ExpandedImage.TxBx_Trans3.Text = $"T3:{Environment.NewLine}T: {activeTableItem.T_3}%";

                // Rct_Image_Vert_Plus stays hidden while the expanded window is open.
                ExpandedImage.Show();
                Main.Rct_Image_Vert_Plus.Visibility = Visibility.Hidden;
            }
        }

        private void Btn_Expand_Table_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle pattern as the image window, except that no instrument or results are
            // needed to open it.
            if (ExpandedTable.Dispatcher.Invoke(() => ExpandedTable.IsLoaded))
            {
                Main.Rct_Table_Vert_Plus.Visibility = Visibility.Visible;
                ExpandedTable.Close();
            }
            else
            {
                ExpandedTable = new ExpandedTableWindow();
                ExpandedTable.Show();
                Main.Rct_Table_Vert_Plus.Visibility = Visibility.Hidden;
            }
        }

        private void Btn_Expand_Graph_Click(object sender, RoutedEventArgs e)
        {
            // The graph window uses the same toggle, with a new owned instance on every open.
            if (ExpandedGraph.Dispatcher.Invoke(() => ExpandedGraph.IsLoaded))
            {
                ExpandedGraph.Close();
            }
            else
            {
                ExpandedGraph = new ExpandedGraphWindow
                {
                    Owner = this
                };
                ExpandedGraph.Show();
            }
        }

        private void Header_Click(object sender, RoutedEventArgs e) // Called when a header is clicked on. This is done to make the header press into a toggle button rather than modifying the xaml header value
        {
            UiControls.Instance.Header_Click(sender, e);
        }

        private void Btn_Live_View_Click(object sender, RoutedEventArgs e)
        {
            // Live view starts only if the closed-eye icon is showing and no loop is already
            // running, so a second loop cannot start. Otherwise the click stops the running loop.
            if (Eye_Closed.Visibility == Visibility.Visible && !ImageProcessing.LiveViewActive)
            {
                ImageProcessing.LiveViewActive = true;

                Task.Run(() =>
                {
                    // The loop runs on a worker thread until the flag is cleared, either by this
                    // button, by leaving the alignment tab, or by a non-zero result from
                    // UpdateLiveViewImage. On the alignment tab it passes false as the second
                    // argument.
                    while (ImageProcessing.LiveViewActive)
                    {
                        if (_targetTab == "TbItm_Alignment_Tab")
                        {
                            if (ImageProcessing.UpdateLiveViewImage(UiControls.Instance.ImageControl, false) != 0)
                                ImageProcessing.LiveViewActive = false; // If the image fails to build, the image thread is stopped because the analyser likely lost connection
                        }
                        else
                        {
                            if (ImageProcessing.UpdateLiveViewImage(UiControls.Instance.ImageControl) != 0)
                                ImageProcessing.LiveViewActive = false; // If the image fails to build, the image thread is stopped because the analyser likely lost connection
                        }
                    }

                    // However the loop ends, the eye icons are reset on the UI thread.
                    Main.Dispatcher.Invoke(() =>
                    {
                        Eye_Closed.Visibility = Visibility.Visible;
                        Eye_Open.Visibility = Visibility.Hidden;
                    });
                });

                

                // The icons switch to open at once on the UI thread while the worker runs.
                Eye_Closed.Visibility = Visibility.Hidden;
                Eye_Open.Visibility = Visibility.Visible;
            }
            else
            {
                ImageProcessing.LiveViewActive = false;
            }
        }

        private void ScrollChanged(object sender, ScrollChangedEventArgs e)

        {
            // The scrolled viewer's horizontal offset is copied onto the results list's
            // ScrollViewer so both scroll together. A null from GetScrollViewer is skipped.
            var scrlVwr = UiControls.Instance.GetScrollViewer(LstVw_Previouse_Results) as ScrollViewer;
            scrlVwr?.ScrollToHorizontalOffset(e.HorizontalOffset);
        }

        private void LstVw_Previous_Results_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // The loop runs once for each item selected when Delete was pressed. Each pass
                // removes the item at the current SelectedIndex, the first selected item. Removing
                // a bound item drops it from the selection, so with rows 2 and 5 selected, row 2
                // goes first and then the old row 5, now at index 4.
                for (int i = LstVw_Previouse_Results.SelectedItems.Count; i > 0; i--)
                {
                    if(LstVw_Previouse_Results.SelectedIndex != -1) UiControls.Instance.TableParams.PreviousResults.Remove(UiControls.Instance.TableParams.PreviousResults[Main.LstVw_Previouse_Results.SelectedIndex]);
                    
                }

                UiControls.Instance.Get_Totals();
            }

            // Only the left Ctrl key is checked, so Ctrl+C with the right Ctrl key does not copy.
            bool isCtrlDown = Keyboard.IsKeyDown(Key.LeftCtrl);

            if (isCtrlDown && e.Key == Key.C)
            {
                // The selected items are converted to the export data structure and then copied to
                // the clipboard.
                var copyingSelectedItems = (sender as ListView)?.SelectedItems;
                if (copyingSelectedItems != null)
                    DataImportExport.CopyToClipboard(AppService.Instance.Convert_To_Data_Structure(copyingSelectedItems));
            }
        }

        private void LstVw_Previous_Results_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The bounds check guards against -1 and against an index past the collection's end
            // while the list is changing.
            int listBoxIndex = Main.LstVw_Previouse_Results.SelectedIndex;
            var tableItems = UiControls.Instance.TableParams.PreviousResults;

            if (Main.LstVw_Previouse_Results.SelectedItems.Count > 0 && listBoxIndex >= 0 &&
                listBoxIndex < tableItems.Count)
            {
                var selectedResult = tableItems[listBoxIndex];
                var imageControl = UiControls.Instance.ImageControl;

                
                // A result with no image shows ErrorImage instead.
                imageControl.ImageSource = selectedResult.Image ?? UiControls.Instance.ErrorImage;

                // The storage slots hold H, Vt, W, S and C in that order, with units already
                // attached.
                UiControls.Instance.UiMetricStorage[0] = selectedResult.H + "%";
                UiControls.Instance.UiMetricStorage[1] = selectedResult.Vt + "%";
                UiControls.Instance.UiMetricStorage[2] = selectedResult.W + "μm";
                UiControls.Instance.UiMetricStorage[3] = selectedResult.S + "%";
                UiControls.Instance.UiMetricStorage[4] = selectedResult.C + "%";

                Main.TxBl_H_Value.Text = selectedResult.H + "%";
                // The swap flags choose which value is shown in each on-screen box: waviness
                // instead of transmittance, and clarity instead of sharpness.
                Main.TxBl_Tmitance_Value.Text = AppService.Instance.SwapTransmissionToWaviness ? selectedResult.W + "μm" : selectedResult.Vt + "%";
                Main.TxBl_S_Value.Text = AppService.Instance.SwapSharpnessToClarity ? selectedResult.C + "%" : selectedResult.S + "%";

                // An open expanded table follows the same row, and an open expanded image window
                // refreshes for it.
                if (ExpandedTable.Dispatcher.Invoke(() => ExpandedTable.IsLoaded))
                {
                    ExpandedTable.LstVw_Previouse_Results.SelectedIndex = listBoxIndex;
                }

                if (ExpandedImage.Dispatcher.Invoke(() => ExpandedImage.IsLoaded))
                {
                    ExpandedImage.Live_Image_Update();
                }
            }
        }

        private void Btn_Show_Image_Panel_Click(object sender, RoutedEventArgs e)
        {
            UiControls.Instance.Update_Image_Panel();
        }

        private void Sld_Measurement_Delay_Entry_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            // Seconds are converted to whole milliseconds, so 2.5 becomes 2500. The cast truncates
            // any fraction of a millisecond.
            Lb_Measurment_Delay_Value.Content = e.NewValue.ToString("0.0 s");
            AppService.Instance.MeasurementDelay = (int)(e.NewValue * 1000);
        }

        private async void Btn_Save_CSV_Click(object sender, RoutedEventArgs e)
        {
            // AddExtension is off because the chosen name is passed to Save_CSV without its
            // extension.
            var fileSaveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = @"CSV files (*.csv)|*.csv",
                AddExtension = false
            };

            if (fileSaveDialog.ShowDialog() == true)
            {
                UiControls.Instance.Disable_Save_Load_Buttons();

                // The directory and the bare file name are joined, so C:\data\run.csv becomes
                // C:\data\run before it is passed on.
                await AppService.Instance.Save_CSV(Path.GetDirectoryName(fileSaveDialog.FileName) + "\\" +
                                                   Path.GetFileNameWithoutExtension(fileSaveDialog.FileName));

                UiControls.Instance.Update_Progress_Bar(0);
                UiControls.Instance.Enable_Save_Load_Buttons();
            }
        }

        private async void Btn_Load_CSV_Click(object sender, RoutedEventArgs e)
        {
            var fileOpenDialog = new Microsoft.Win32.OpenFileDialog();

            if (fileOpenDialog.ShowDialog() == true)
            {
                UiControls.Instance.Disable_Save_Load_Buttons();
                // The save and load buttons stay disabled while the load runs, and the progress
                // bar is cleared afterwards.
                await AppService.Instance.Load_CSV(fileOpenDialog.FileName);
                UiControls.Instance.Update_Progress_Bar(0);
                UiControls.Instance.Enable_Save_Load_Buttons();
            }
        }

        private async void Btn_Save_PRJ_Click(object sender, RoutedEventArgs e)
        {
            var folderSaveDialog = new System.Windows.Forms.FolderBrowserDialog();

            // Project save and load work on a folder. Any result other than OK ends the handler
            // without changes.
            if (folderSaveDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            UiControls.Instance.Disable_Save_Load_Buttons();
            await AppService.Instance.Save_PRJ(folderSaveDialog.SelectedPath);
            UiControls.Instance.Update_Progress_Bar(0);
            UiControls.Instance.Enable_Save_Load_Buttons();
        }

        private async void Btn_Load_PRJ_Click(object sender, RoutedEventArgs e)
        {
            var folderOpenDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = false
            };

            if (folderOpenDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            UiControls.Instance.Disable_Save_Load_Buttons();
            await AppService.Instance.Load_PRJ(folderOpenDialog.SelectedPath);
            UiControls.Instance.Update_Progress_Bar(0);
            UiControls.Instance.Enable_Save_Load_Buttons();
        }

        private void Btn_T_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the current swap state. In remote mode the new state is also sent
            // under the "Swap_T_For_W" key.
            if (AppService.Instance.SwapTransmissionToWaviness)
            {
                UiControls.Instance.Swap_Transmission_For_Waviness(false);

                if (AppService.Instance.RemoteMode)
                {
                    EthernetCommunications.Sync_UI_Element("Swap_T_For_W", false);
                }
            }
            else
            {
                UiControls.Instance.Swap_Transmission_For_Waviness(true);

                if (AppService.Instance.RemoteMode)
                {
                    EthernetCommunications.Sync_UI_Element("Swap_T_For_W", true);
                }
            }
        }

        private void Btn_S_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle as the T button, for sharpness and clarity, sent under "Swap_S_For_C".
            if (AppService.Instance.SwapSharpnessToClarity)
            {
                UiControls.Instance.Swap_Sharpness_For_Clarity(false);

                if (AppService.Instance.RemoteMode)
                {
                    EthernetCommunications.Sync_UI_Element("Swap_S_For_C", false);
                }
            }
            else
            {
                UiControls.Instance.Swap_Sharpness_For_Clarity(true);

                if (AppService.Instance.RemoteMode)
                {
                    EthernetCommunications.Sync_UI_Element("Swap_S_For_C", true);
                }
            }
        }


        private void TxBx_Multiple_Sample_Count_LostFocus(object sender, RoutedEventArgs e)
        {
            // The sample count is synced only in remote mode.
            if (!AppService.Instance.RemoteMode) return;

            // It should be noted that the LostFocus only works when elsewhere in the application, and focus is lost over the whole application, not just the one element,
            // to make it work with any adjacent element, the focus would have to be overridden.

            var digitsAndNegatives = "[^0-9 -]";
            // Digits, spaces and minus signs are kept, so "x10" sends "10". Text that is empty
            // after stripping is not sent.
            var regex = new Regex(digitsAndNegatives); // regex that matches off disallowed text
            var replacedText = regex.Replace(TxBx_Multiple_Sample_Count.Text, "");

            if (replacedText != "")
            {
                EthernetCommunications.Sync_UI_Element("x3", replacedText);
            }
        }

        private void LstBx_Delimiter_Variants_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Indexes follow the XAML item order, which matches SetDelimiter: 0 [Delim], 1 Comma,
            // 2 Tab. No selection (-1) leaves the delimiter unchanged.
            switch (CbBx_Delimiter_Variants.SelectedIndex)
            {
                case 0: // [Delim]
                    AppService.Instance.DelimiterIndex = 0;
                    DataImportExport.SetDelimiter(0);
                    break;
                case 1: // Comma
                    AppService.Instance.DelimiterIndex = 1;
                    DataImportExport.SetDelimiter(1);
                    break;
                case 2: // Tab
                    AppService.Instance.DelimiterIndex = 2;
                    DataImportExport.SetDelimiter(2);
                    break;
            }
        }

        private void Btn_Manually_Add_Device_To_List_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The "Identify" message goes to the typed IP address and port. A return value of
                // 0 ends the handler with no message.
                if (EthernetCommunications.Send_Data("Identify", TxBx_Manual_Device_IP_Entry.Text, int.Parse(TxBx_Manual_Device_Port_Entry.Text), null) == 0) return;
            }
            catch
            {
                
            }

            // A port that is not a number and a failed send both end here.
            _messageBoxService.ShowError("Could not reach the device, Please check its IP address and port");
        }

        private void Btn_Refresh_Available_Devices_List_Click(object sender, RoutedEventArgs e)
        {
            // The refresh icon's rotation binding is switched on before the device search is
            // started.
            UiControls.Instance.GeneralUiBindings.RefreshButtonRotationOn = true;
            EthernetCommunications.GetDeviceList();
        }

        private async void Btn_Set_Static_IP_Click(object sender, RoutedEventArgs e)
        {
            // The selected adapter index must lie inside StoredAdapters, so a -1 selection never
            // reaches the indexer.
            if (EthernetCommunications.SelectedNetworkAdaptor < 0 ||
                EthernetCommunications.SelectedNetworkAdaptor >= EthernetCommunications.StoredAdapters.Count)
            {
                _messageBoxService.ShowInformation("Please select a network adapter before setting a static IP.");
                return;
            }

            await EthernetCommunications.Set_Static_IP(
                EthernetCommunications.StoredAdapters[EthernetCommunications.SelectedNetworkAdaptor],
                TxBx_Set_IP_Entry.Text,
                TxBx_Set_Mask_Entry.Text,
                TxBx_Set_Gateway_Entry.Text);

                // The communication thread is stopped and started again once the new address has
                // been applied.
                EthernetCommunications.Stop_Communication_Thread(); // Restarts the meter communication process
                EthernetCommunications.Start_Communication_Thread();
        }

        private void Btn_Set_Static_Port_Click(object sender, RoutedEventArgs e)
        {
            // A port that is not a number is sent as 0.
            if (!int.TryParse(TxBx_Set_Port_Entry.Text, out int port))
            {
                port = 0;
            }
            EthernetCommunications.Set_Port_Number(port);

            EthernetCommunications.Stop_Communication_Thread(); // Restarts the meter communication process
            EthernetCommunications.Start_Communication_Thread();

            // After the port change and the restart, the adapter list is refilled and the first
            // entry is selected.
            UiControls.Instance.Get_Network_adapters();
            CbBx_Ethernet_Interface_Selection.SelectedIndex = 0;
        }

        private void Btn_Refresh_Network_Adapters_Click(object sender, RoutedEventArgs e)
        {
            // The restart runs before the adapter list is refilled. The first entry is selected
            // only if the list is not empty.
            EthernetCommunications.Stop_Communication_Thread(); // Restarts the meter communication process
            EthernetCommunications.Start_Communication_Thread();
            UiControls.Instance.Get_Network_adapters();

            if (CbBx_Ethernet_Interface_Selection.Items.Count > 0) CbBx_Ethernet_Interface_Selection.SelectedIndex = 0;
        }

        private void AddDeviceToSlot(int deviceIndex, bool isPrimary, Label targetLabel, Func<int, int> connectFunc)
        {
            try
            {
                // The device comes from the discovered-devices list selection. With no selection
                // the index is -1, the indexer throws, and the catch below reports it.
                var device = EthernetCommunications.DeviceList[Main.LstBx_Discovered_Devices.SelectedIndex];

                // The slot and its label are updated before connecting, so they show the new
                // device even if the connection then fails.
                if (isPrimary) EthernetCommunications.PrimaryDevices[deviceIndex] = device;
                else EthernetCommunications.ExternalDevices[deviceIndex] = device;
                targetLabel.Content = $"Device: {device.DeviceName}, SN: {device.DeviceSn} @ {device.DeviceIp} : {device.DevicePort}";

                // A non-zero connect result is reported with the same message as an exception.
                if (connectFunc(deviceIndex) != 0)
                    _messageBoxService.ShowError("Could not set this device to this slot, Please check if the device slot is compatible with this device type");
            }
            catch (Exception ex)
            {
                _messageBoxService.ShowError("Could not set this device to this slot, Please check if the device slot is compatible with this device type");
                _loggingService.Log("Error Adding Device - " + ex.Message);
            }
        }

        /// <summary>
        /// The primary slot passes ConnectToPrimaryInstrument directly, so its int result is
        /// checked.
        /// </summary>
        private void Btn_Add_Primary_Device_Click(object sender, RoutedEventArgs e) =>
            AddDeviceToSlot(0, true, Main.Lb_Current_Primary_Instrument_Entry,
                EthernetCommunications.ConnectToPrimaryInstrument);

        /// <summary>
        /// Button n maps to external slot n - 1. These wrappers always return 0, so for external
        /// slots only an exception reports a failure.
        /// </summary>
        private void Btn_Add_External_Device_1_Click(object sender, RoutedEventArgs e) =>
            AddDeviceToSlot(0, false, Main.Lb_Current_External_Device_1_Entry, idx =>
            {
                EthernetCommunications.ConnectToExternalDevice(idx);
                return 0;
            });

        private void Btn_Add_External_Device_2_Click(object sender, RoutedEventArgs e) =>
            AddDeviceToSlot(1, false, Main.Lb_Current_External_Device_2_Entry, idx =>
            {
                EthernetCommunications.ConnectToExternalDevice(idx);
                return 0;
            });

        private void Btn_Add_External_Device_3_Click(object sender, RoutedEventArgs e) =>
            AddDeviceToSlot(2, false, Main.Lb_Current_External_Device_3_Entry, idx =>
            {
                EthernetCommunications.ConnectToExternalDevice(idx);
                return 0;
            });

        private void Btn_Add_External_Device_4_Click(object sender, RoutedEventArgs e) =>
            AddDeviceToSlot(3, false, Main.Lb_Current_External_Device_4_Entry, idx =>
            {
                EthernetCommunications.ConnectToExternalDevice(idx);
                return 0;
            });

        private void Btn_Add_External_Device_5_Click(object sender, RoutedEventArgs e) =>
            AddDeviceToSlot(4, false, Main.Lb_Current_External_Device_5_Entry, idx =>
            {
                EthernetCommunications.ConnectToExternalDevice(idx);
                return 0;
            });

        private void Btn_Remove_Primary_Device_Click(object sender, RoutedEventArgs e)
        {
            // Removing the primary device disables every button, leaves remote mode and marks the
            // instrument as not connected.
            UiControls.Instance.Disable_All_Buttons();
            AppService.Instance.RemoteMode = false;
            EthernetCommunications.PrimaryDevices[0] = null;
            AppService.Instance.PelsalorDevice.IsConnected = false;
            Main.Lb_Current_Primary_Instrument_Entry.Content = "None";
        }

        private void Btn_Remove_External_Device_1_Click(object sender, RoutedEventArgs e)
        {
            // Removing an external device only clears its slot and label; no disconnect call is
            // made here.
            EthernetCommunications.ExternalDevices[0] = null;
            Main.Lb_Current_External_Device_1_Entry.Content = "None";
        }

        private void Btn_Remove_External_Device_2_Click(object sender, RoutedEventArgs e)
        {
            EthernetCommunications.ExternalDevices[1] = null;
            Main.Lb_Current_External_Device_2_Entry.Content = "None";
        }

        private void Btn_Remove_External_Device_3_Click(object sender, RoutedEventArgs e)
        {
            EthernetCommunications.ExternalDevices[2] = null;
            Main.Lb_Current_External_Device_3_Entry.Content = "None";
        }

        private void Btn_Remove_External_Device_4_Click(object sender, RoutedEventArgs e)
        {
            EthernetCommunications.ExternalDevices[3] = null;
            Main.Lb_Current_External_Device_4_Entry.Content = "None";
        }

        private void Btn_Remove_External_Device_5_Click(object sender, RoutedEventArgs e)
        {
            EthernetCommunications.ExternalDevices[4] = null;
            Main.Lb_Current_External_Device_5_Entry.Content = "None";
        }

        private void Btn_Align_Instrument_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled while this runs and re-enabled on both exits.
            Btn_Allign_Instrument.IsEnabled = false;

            if (!AppService.Instance.PelsalorDevice.IsConnected)
            {
                _messageBoxService.ShowInformation("Please connect an instrument before using alignment mode.");
                Btn_Allign_Instrument.IsEnabled = true;
                return;
            }

            // A result of 0 from AlignRois counts as success. The seven ROI boxes and Trans to
            // Trans3 are then shown, Trans4 to Trans6 are hidden, and the layout is resized.
            if (ImageProcessing.AlignRois(AppService.Instance.PelsalorDevice) == 0)
            {
                TxBx_ROI1.Visibility = Visibility.Visible;
                TxBx_ROI2.Visibility = Visibility.Visible;
                TxBx_ROI3.Visibility = Visibility.Visible;
                TxBx_ROI4.Visibility = Visibility.Visible;
                TxBx_ROI5.Visibility = Visibility.Visible;
                TxBx_ROI6.Visibility = Visibility.Visible;
                TxBx_ROI7.Visibility = Visibility.Visible;
                TxBx_Trans.Visibility = Visibility.Visible;
                TxBx_Trans1.Visibility = Visibility.Visible;
                TxBx_Trans2.Visibility = Visibility.Visible;
                TxBx_Trans3.Visibility = Visibility.Visible;
                TxBx_Trans4.Visibility = Visibility.Hidden;
                TxBx_Trans5.Visibility = Visibility.Hidden;
                TxBx_Trans6.Visibility = Visibility.Hidden;
                UiControls.Instance.Resize_Elements(Main);
            }

            Btn_Allign_Instrument.IsEnabled = true;
        }

        private void TbCtr_Main_Menu_SelectionChanged(object sender, SelectionChangedEventArgs e) // Main body tab
        {
            // SelectionChanged is a routed event that bubbles up from combo boxes and lists inside
            // the tabs, so only events raised by a TabControl itself are handled.
            if (e.Source is not TabControl tabControl)
                return;

            var selectedTabItem = tabControl.SelectedItem as TabItem; // Gets the tab that is selected
            // The tab is identified by its Tag text, which live view and the checks below compare
            // with "TbItm_Alignment_Tab".
            _targetTab = (selectedTabItem)?.Tag?.ToString(); // Tag is a variable within TabItem that identifies the tab

            // Code for when the alignment tab is selected
            if (_targetTab == "TbItm_Alignment_Tab")
            {
                // On the alignment tab, live view starts only in remote mode, and only if it is
                // not already running.
                if (!AppService.Instance.RemoteMode) return;

                if (Eye_Closed.Visibility == Visibility.Visible && !ImageProcessing.LiveViewActive) Btn_Live_View_Click(sender, e);

                Btn_Allign_Instrument.IsEnabled = true;
            }
            else
            {
                // Leaving the alignment tab always stops live view, resets the eye icons and
                // disables the align button.
                ImageProcessing.LiveViewActive = false;

                Eye_Closed.Visibility = Visibility.Visible;
                Eye_Open.Visibility = Visibility.Hidden;

                Btn_Allign_Instrument.IsEnabled = false;
            }
        }

        private void CbBx_Ethernet_Interface_Selection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The raw index is stored even when it is -1 or the variables list is empty, in which
            // case the bindings keep their previous source.
            EthernetCommunications.SelectedNetworkAdaptor = CbBx_Ethernet_Interface_Selection.SelectedIndex;

            if (EthernetCommunications.DynamicVars.Count == 0 || EthernetCommunications.SelectedNetworkAdaptor == -1)
            {
                return;
            }

            // All the address, mask, gateway and port boxes bind to the same DynamicVars entry for
            // the selected adapter.
            TxBx_Current_IP_Display.DataContext =
                EthernetCommunications.DynamicVars[EthernetCommunications.SelectedNetworkAdaptor];
            TxBx_Current_Mask_Display.DataContext =
                EthernetCommunications.DynamicVars[EthernetCommunications.SelectedNetworkAdaptor];
            TxBx_Current_Gateway_Display.DataContext =
                EthernetCommunications.DynamicVars[EthernetCommunications.SelectedNetworkAdaptor];
            TxBx_Set_IP_Entry.DataContext =
                EthernetCommunications.DynamicVars[EthernetCommunications.SelectedNetworkAdaptor];
            TxBx_Set_Mask_Entry.DataContext =
                EthernetCommunications.DynamicVars[EthernetCommunications.SelectedNetworkAdaptor];
            TxBx_Set_Gateway_Entry.DataContext =
                EthernetCommunications.DynamicVars[EthernetCommunications.SelectedNetworkAdaptor];
            TxBx_Current_Port_Display.DataContext =
                EthernetCommunications.DynamicVars[EthernetCommunications.SelectedNetworkAdaptor];
            TxBx_Set_Port_Entry.DataContext =
                EthernetCommunications.DynamicVars[EthernetCommunications.SelectedNetworkAdaptor];
        }

        private void ChBx_Image_Enabled_Checked(object sender, RoutedEventArgs e)
        {
            // Each checkbox pair only writes its AppService flag; the flags take effect where
            // AppService is read.
            AppService.Instance.ImagesEnabled = true;
        }

        private void ChBx_Image_Enabled_Unchecked(object sender, RoutedEventArgs e)
        {
            AppService.Instance.ImagesEnabled = false;
        }

        private void ChBx_Align_On_Measurement_Mode_Enabled_Checked(object sender, RoutedEventArgs e)
        {
            AppService.Instance.AutoAlignOnMeasure = true;
        }

        private void ChBx_Align_On_Measurement_Mode_Enabled_Unchecked(object sender, RoutedEventArgs e)
        {
            AppService.Instance.AutoAlignOnMeasure = false;
        }

        private void ChBx_Auto_Expose_On_Measurement_Mode_Enabled_Checked(object sender, RoutedEventArgs e)
        {
            AppService.Instance.AutoExposeOnMeasure = true;
        }

        private void ChBx_Auto_Expose_On_Measurement_Mode_Enabled_Unchecked(object sender, RoutedEventArgs e)
        {
            AppService.Instance.AutoExposeOnMeasure = false;
        }

        private void TxBx_Images_Per_Sample_Entry_KeyDown(object sender, KeyEventArgs e)
        {
            // The value is applied only when Enter is pressed. Text that cannot be parsed shows a
            // message and leaves both the setting and the label unchanged.
            if (e.Key == Key.Enter)
                try
                {
                    AppService.Instance.ImagesPerSample = int.Parse(TxBx_Images_Per_Sample_Entry.Text);
                    Lb_Current_Images_Per_Sample.Content = AppService.Instance.ImagesPerSample;
                }
                catch
                {
                    _messageBoxService.ShowInformation("Please enter a valid number. E.g 1, 10, 100");
                }
        }


        private void ChBx_Disable_Sounds_Checked(object sender, RoutedEventArgs e)
        {
            // Both copies of the sound flag are set together, matching the startup code that
            // copies it into SoundBoardService.
            AppService.Instance.DisableSounds = true;
            SoundBoardService.Instance.DisableSounds = true;
        }

        private void ChBx_Disable_Sounds_Unchecked(object sender, RoutedEventArgs e)
        {
            AppService.Instance.DisableSounds = false;
            SoundBoardService.Instance.DisableSounds = false;
        }
    }
