//
// Stand-in for the host video editor's SDK, which no registry serves: only
// what the Dordavo property page uses.
//
namespace Sony.MediaSoftware.ExternalVideoDevice
{
    //
    // The face a device's property page shows. The page keeps each mode's
    // settings under this number as instance ID.
    //
    public enum DeviceMode
    {
        Preview = 1,
        Recorder = 2,
        Capture = 4
    }
}
