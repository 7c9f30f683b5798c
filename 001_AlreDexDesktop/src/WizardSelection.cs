/*
 * Holds the setup wizard's choices: source, sport, camera input, protocol, and the serial or
 * network connection settings.
 */
using AlreDex.Desktop.Services;

namespace AlreDex.Desktop
{
    public sealed class WizardSelection
    {
        public WizardSourceKind Source { get; set; }
        public ScoreboardSportBranch Sport { get; set; }
        public WizardCameraInput CameraInput { get; set; }
        public string CameraSource { get; set; } = "";
        public ScoreboardDataSourceMode Protocol { get; set; } = ScoreboardDataSourceMode.CustomAutoProtocol;
        public string ComPort { get; set; } = "";
        public ProtocolTransportType NetworkTransport { get; set; } = ProtocolTransportType.TcpServer;
        public string NetworkHost { get; set; } = "";
        /// <summary>
        /// The default of 9000 is one of the main window's standard protocol ports.
        /// </summary>
        public int NetworkPort { get; set; } = 9000;
    }
}
