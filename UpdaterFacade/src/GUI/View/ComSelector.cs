using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace UpdaterFacade.GUI.View
{
    /// <summary>
    /// The serial ports of this computer and the one the board answered on.
    /// </summary>
    public class ComSelector
    {
        public string SelectedComPort { get; set; }

        public List<string> GetComPorts()
        {
            return SerialPort.GetPortNames().ToList();
        }

        /// <summary>
        /// The selected port's name alone, "" when none is selected.
        /// </summary>
        public string GetShortSelectedComPort()
        {
            return (SelectedComPort ?? "").Split(' ')[0];
        }
    }

    /// <summary>
    /// Hands out the program's one ComSelector.
    /// </summary>
    public class ComObjectSelector
    {
        private readonly ComSelector comSelector = new ComSelector();

        public ComSelector getComSelector()
        {
            return comSelector;
        }
    }
}
