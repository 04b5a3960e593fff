/*
 * MVVM Toolkit observable UI state: a measurement status that starts as "Idle", and a flag for
 * rotating the refresh button.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using BelviLin.Communications;

namespace BelviLin.Models
{
    public partial class GeneralUiBindings : ObservableObject
    {
        [ObservableProperty]
        [NotNull]
        private string? measurementStatus = "Idle";

        /// <summary>
        /// The generated setter calls this on each change, and it broadcasts the new status to
        /// external devices as UTF-8 bytes.
        /// </summary>
        partial void OnMeasurementStatusChanged(string value)
        {
            EthernetCommunications.BroadcastToExternalDevices("Measurement_Status", Encoding.UTF8.GetBytes(value));
        }

        [ObservableProperty] private bool refreshButtonRotationOn;
    }
}
