using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UpdaterFacade.Model;

namespace UpdaterFacade
{
    /// <summary>
    /// Reads the database: processors, protocols, flash banks, maps, software IDs and procedures.
    /// Files named by procedures lie relative to the database's folder.
    /// </summary>
    public class DatabaseReader
    {
        private readonly XElement root;
        private readonly string dataFolder;

        public DatabaseReader(string fileName)
        {
            root = XDocument.Load(fileName).Root;
            dataFolder = Path.GetDirectoryName(Path.GetFullPath(fileName));
        }

        public string GetVersion()
        {
            return (string)root.Attribute("version");
        }

        public List<string> getAllProcessors()
        {
            return Names("Processors");
        }

        public List<string> getAllEepromProtocols()
        {
            return Names("EepromProtocols");
        }

        public List<string> getAllFlashProcessors()
        {
            return Names("FlashProcessors");
        }

        public List<string> getAllFlashBanks()
        {
            return Names("FlashBanks");
        }

        /// <summary>
        /// SW_ and the SW protocol id, EEP_ and the position in the EEPROM protocol list (from 1),
        /// each with its protocol type.
        /// </summary>
        public Dictionary<string, EProtocolType> GetProtocolMapping()
        {
            var mapping = root.Element("SWProtocols").Elements().ToDictionary(
                p => "SW_" + (int)p.Attribute("id"), p => ProtocolType(p));
            int position = 1;
            foreach (XElement protocol in root.Element("EepromProtocols").Elements())
            {
                mapping.Add("EEP_" + position++, ProtocolType(protocol));
            }
            return mapping;
        }

        /// <summary>
        /// The name of the CPU's SW protocol, "" when it has none.
        /// </summary>
        public string GetSWProtocolFromCPU(string cpu)
        {
            XElement protocol = SWProtocol(cpu);
            return protocol == null ? "" : (string)protocol.Attribute("name");
        }

        /// <summary>
        /// The id of the CPU's SW protocol, 0 when it has none.
        /// </summary>
        public int GetSWProtocolIDFromCPU(string cpu)
        {
            XElement protocol = SWProtocol(cpu);
            return protocol == null ? 0 : (int)protocol.Attribute("id");
        }

        /// <summary>
        /// The flash area of a CPU: start, end (inclusive) and page size; zeros for an unknown CPU.
        /// </summary>
        public void GetFlashArea(string cpu, out uint start, out uint end, out int pageSize)
        {
            XElement processor = Find("Processors", "name", cpu);
            start = processor == null ? 0 : Number(processor, "flashStart");
            end = processor == null ? 0 : Number(processor, "flashEnd");
            pageSize = processor == null ? 0 : (int)processor.Attribute("pageSize");
        }

        /// <summary>
        /// The device code a CPU's SH7046 boot mode is selected with; empty when it has none.
        /// </summary>
        public byte[] GetDeviceCode(string cpu)
        {
            string code = (string)Find("Processors", "name", cpu)?.Attribute("deviceCode") ?? "";
            return Enumerable.Range(0, code.Length / 2).Select(i => Convert.ToByte(code.Substring(2 * i, 2), 16)).ToArray();
        }

        public List<FlashBank> getFlashBanksFromCPU(string cpu)
        {
            string banks = (string)Find("FlashProcessors", "name", cpu)?.Attribute("banks") ?? "";
            return banks.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => (FlashBank)int.Parse(b)).ToList();
        }

        /// <summary>
        /// The EEPROM map id of a software ID, "" where none.
        /// </summary>
        public string getEepromMapIDFromSoftwareID(string softwareID)
        {
            return (string)Find("SoftwareIDs", "id", softwareID)?.Attribute("eepromMap") ?? "";
        }

        /// <summary>
        /// The flash map id of a software ID, "" where none.
        /// </summary>
        public string getFlashMapIDFromSoftwareID(string softwareID)
        {
            return (string)Find("SoftwareIDs", "id", softwareID)?.Attribute("flashMap") ?? "";
        }

        /// <summary>
        /// The inclusive {start, end} ranges of a map, null for an unknown id.
        /// </summary>
        public uint[][] GetMap(string mapID)
        {
            return Find("Maps", "id", mapID)?.Elements().Select(r => new uint[] { Number(r, "start"), Number(r, "end") }).ToArray();
        }

        /// <summary>
        /// The path of a procedure's installer information document.
        /// </summary>
        public string GetAdditionalInstallerInfo(int procedureIndex)
        {
            return GetProcedures().Single(p => p.ProcedureIndex == procedureIndex).InstallerInfo;
        }

        /// <summary>
        /// The procedures, with their files as full paths and their update type and protocols
        /// following from the files they name.
        /// </summary>
        public List<UpdateProcedure> GetProcedures()
        {
            Dictionary<string, EProtocolType> mapping = GetProtocolMapping();
            return root.Element("Procedures").Elements().Select(p =>
            {
                string cpu = (string)p.Attribute("cpu");
                int eepromProtocolID = (int?)p.Attribute("eepromProtocol") ?? 0;
                bool configurator = (bool?)p.Attribute("configurator") ?? false;
                string sw = DataFile(p, "sw"), eeprom = DataFile(p, "eeprom"), flash = DataFile(p, "flash");
                E_UpdateType updateType = (sw != "" ? E_UpdateType.SW : 0) | (eeprom != "" ? E_UpdateType.EEPROM : 0) | (flash != "" ? E_UpdateType.Flash : 0);
                EProtocolType swProtocol = sw == "" ? EProtocolType.None
                    : configurator ? EProtocolType.PGG12B068_APP : mapping["SW_" + GetSWProtocolIDFromCPU(cpu)];
                EProtocolType eepromProtocol = eeprom == "" ? EProtocolType.None : mapping["EEP_" + eepromProtocolID];
                return new UpdateProcedure((string)p.Attribute("description"), (int)p.Attribute("index"), eepromProtocolID,
                    (int?)p.Attribute("flashBank") ?? 1, (string)p.Attribute("models"), (string)p.Attribute("references"),
                    sw, eeprom, flash, DataFile(p, "info"), (bool?)p.Attribute("init") ?? false, cpu, false, updateType,
                    swProtocol, eepromProtocol, flash == "" ? EProtocolType.None : EProtocolType.Flash, configurator,
                    (bool?)p.Attribute("powerOffOn") ?? false, "", false);
            }).ToList();
        }

        private List<string> Names(string list)
        {
            return root.Element(list).Elements().Select(e => (string)e.Attribute("name")).ToList();
        }

        private XElement Find(string list, string attribute, string value)
        {
            return root.Element(list).Elements().FirstOrDefault(e => (string)e.Attribute(attribute) == value);
        }

        private XElement SWProtocol(string cpu)
        {
            string id = (string)Find("Processors", "name", cpu)?.Attribute("swProtocol");
            return Find("SWProtocols", "id", id);
        }

        private static EProtocolType ProtocolType(XElement protocol)
        {
            return (EProtocolType)Enum.Parse(typeof(EProtocolType), (string)protocol.Attribute("type"));
        }

        private static uint Number(XElement element, string attribute)
        {
            return Convert.ToUInt32((string)element.Attribute(attribute), 16);
        }

        /// <summary>
        /// The full path of a file a procedure names, "" where it names none.
        /// </summary>
        private string DataFile(XElement procedure, string attribute)
        {
            string file = (string)procedure.Attribute(attribute);
            return string.IsNullOrEmpty(file) ? "" : Path.Combine(dataFolder, file);
        }
    }
}
