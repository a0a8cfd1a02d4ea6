using System.ComponentModel;
using DataProtocol;
using DataProtocol.Communication;
using DataProtocol.Protocol;
using UpdaterFacade.GUI.View;

namespace UpdaterApp.GUI.Model
{
    /// <summary>
    /// Finds the board: the first serial port whose RAM monitor answers the read info command
    /// becomes the selected port, and its answer the software ID.
    /// </summary>
    public class SoftwareIDDeterminator : INotifyPropertyChanged
    {
        private readonly ComSelector comSelector;
        private readonly CLogger logger;
        private string softwareID = "";

        public SoftwareIDDeterminator(ComSelector comSelector, CLogger logger)
        {
            this.comSelector = comSelector;
            this.logger = logger;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Four hex digits, as the database writes software IDs; "" while no board answered.
        /// </summary>
        public string SoftwareID
        {
            get { return softwareID; }
            private set
            {
                softwareID = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SoftwareID"));
            }
        }

        /// <summary>
        /// Tries the ports in turn and waits for each answer, so it belongs off the UI thread.
        /// Without an answer, the selected port and the software ID are cleared.
        /// </summary>
        public void Scan()
        {
            foreach (string port in comSelector.GetComPorts())
            {
                var protocol = new CProtocolRamMonitorNordavia(new CSerialPortCommunication(port, logger), logger);
                ushort id = 0;
                bool answered = protocol.ProtocolInit() == E_RESULT.OK && protocol.ReadInfo(ref id) == E_RESULT.OK;
                protocol.CleanUp();
                if (answered)
                {
                    comSelector.SelectedComPort = port;
                    SoftwareID = id.ToString("X4");
                    return;
                }
            }
            comSelector.SelectedComPort = null;
            SoftwareID = "";
        }
    }
}
