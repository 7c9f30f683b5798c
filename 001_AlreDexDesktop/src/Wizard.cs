/*
 * Enums for the source kinds and camera inputs offered by the setup wizard.
 */
namespace AlreDex.Desktop;

using AlreDex.Desktop.Services;
using AlreDex.Desktop.Vision;

public enum WizardSourceKind
{
    Camera,
    SerialCable,
    NetworkCable
}

public enum WizardCameraInput
{
    LocalDevice,
    DeckLink,
    Ndi,
    Omt,
    Rtsp,
    SrtOrRtmp,
    VideoFile
}
