// Stand-in for LibVLCSharp.WPF's VideoView, whose package is not served here. It holds the media
// player it is given and draws no video.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public MediaPlayer? MediaPlayer { get; set; }
}
