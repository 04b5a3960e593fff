using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelviLin.Models
{
    /// <summary>
    /// The image shown by every bound image element; live view replaces it on each frame.
    /// </summary>
    public partial class ImageControl : ObservableObject
    {
        [ObservableProperty] private ImageSource imageSource;
    }
}
