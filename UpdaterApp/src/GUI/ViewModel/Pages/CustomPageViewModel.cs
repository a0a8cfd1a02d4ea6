/*
 * Backs the engineering (custom) page, where the user picks a software CPU, an EEPROM protocol and
 * a flash CPU with bank and mode, together with their input files, then starts an update or
 * exports the choice as a batch file. The constructor fills the option lists from the database
 * reader and preselects values from the command-line arguments. Nearly every bound setter raises
 * its change notification and calls SetNextButtonStatus, which enables or disables Next and
 * Export. Next and Export both run ValidateFieldContent, which builds an UpdateProcedure, loads an
 * UpdaterHolder through UpdateProcedureFactory and stores both on the shared CStateMachine. Export
 * then waits for a file name before ExecuteExport writes the batch file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using UpdaterApp.Exceptions;
using UpdaterApp.Helper;
using UpdaterApp.GUI.Model;
using UpdaterFacade;
using UpdaterFacade.Factory;
using UpdaterFacade.GUI.View;
using UpdaterFacade.Updater;
using UpdaterFacade.Model;
using UpdaterFacade.Helper;

namespace UpdaterApp.GUI.ViewModel.Pages {
    /// <summary>
    /// Every bound property raises OnPropertyChanged with its own name, so the view refreshes. Most
    /// selection and file-text setters also call SetNextButtonStatus, which keeps CanGoFurther and
    /// CanExport in step with the fields.
    /// </summary>
    public class CustomPageViewModel : StaticUserControlBaseViewModel {
        /// <summary>
        /// The constructor puts a blank entry at index 0 of the CPU, EEPROM protocol and flash CPU
        /// lists, so index 0 means nothing is chosen. The flash bank list gets no blank entry.
        /// </summary>
        private List<string> cpuTypeList;
        private List<string> eepProtocolList;
        private List<string> flashcpuTypeList;
        private List<string> flashBankList;
        private List<string> eepromActionList;
        private List<string> flashActionList;
        /// <summary>
        /// Shared with the rest of the updater. ValidateFieldContent writes the chosen procedure
        /// and the loaded UpdaterHolder into it, and Button_Click_Next switches it to custom mode.
        /// </summary>
        private CStateMachine _stateMachine;
        /// <summary>
        /// Supplies SoftwareID for the database map lookups. Its PropertyChanged event is hooked in
        /// the constructor.
        /// </summary>
        private SoftwareIDDeterminator softwareIdScanner;
        /// <summary>
        /// Fetched once in the constructor from the global selector. Button_Click_Next reads the
        /// chosen COM port from it.
        /// </summary>
        private ComSelector comSelector;

        /// <summary>
        /// Backing fields for the two check boxes. Their setters also copy each value into
        /// UpdaterFacade.GlobalObjects.
        /// </summary>
        private bool eepromInitChecked, powerOffOnChecked;

        public List<string> CPUTypeList {
            get {
                return cpuTypeList;
            }

            set {
                cpuTypeList = value;
                OnPropertyChanged("CPUTypeList");
            }
        }

        public List<string> FlashCPUTypeList {
            get {
                return flashcpuTypeList;
            }

            set {
                flashcpuTypeList = value;
                OnPropertyChanged("FlashCPUTypeList");
            }
        }

        public List<string> FlashBankList {
            get {
                return flashBankList;
            }

            set {
                flashBankList = value;
                OnPropertyChanged("FlashBankList");
            }
        }

        public List<string> EEPProtocolList {
            get {
                return eepProtocolList;
            }

            set {
                eepProtocolList = value;
                OnPropertyChanged("EEPProtocolList");
            }
        }

        public List<string> EepromActionList {
            get { return this.eepromActionList; }
            set {
                this.eepromActionList = value;
                OnPropertyChanged("EepromActionList");
            }

        }

        public List<string> FlashActionList {
            get { return this.flashActionList; }
            set {
                this.flashActionList = value;
                OnPropertyChanged("FlashActionList");
            }

        }

        public bool EepromInitChecked {
            get { return this.eepromInitChecked; }
            set {
                this.eepromInitChecked = value;
                OnPropertyChanged("EepromInitChecked");
                // Writes the new value straight into the global, so the value is global as soon as
                // the box changes. Button_Click_Next writes the same global again before it
                // navigates.
                UpdaterFacade.GlobalObjects.eepromInitialization = eepromInitChecked;
            }
        }

        public bool PowerOffOnChecked {
            get { return this.powerOffOnChecked; }
            set {
                this.powerOffOnChecked = value;
                OnPropertyChanged("PowerOffOnChecked");
                // Copied to the global on every change, as for EepromInitChecked.
                // CopyAndWriteIntoBatchFile always writes the value as -powerOffOn 1 or 0.
                UpdaterFacade.GlobalObjects.powerOffOn = powerOffOnChecked;
            }
        }

        /// <summary>
        /// The mode indices are zero-based combo positions. The code turns them into EepromMode and
        /// FlashMode values by adding 1, so index 0 becomes enum value 1.
        /// </summary>
        private int selectedIndexEepromMode;

        private int selectedIndexCPU;

        private int selectedIndexEEPProtocol;

        private int selectedIndexFlashCPU;

        private int selectedIndexFlashBank;
        /// <summary>
        /// Holds the procedure number from the arguments. It stays -1 when none was given, and the
        /// constructor then skips the protocol lookup.
        /// </summary>
        private int selectedIndex = -1;

        private int selectedIndexFlashMode;

        /// <summary>
        /// Reset to EProtocolType.None at the start of each ValidateFieldContent call, then set
        /// only for the parts of the form that are filled in.
        /// </summary>
        private EProtocolType swProtocol;
        private EProtocolType eepromProtocol;
        private EProtocolType flashProtocol;
        /// <summary>
        /// Caches the database protocol name for the selected CPU, set in SetPGGEnabledStatus.
        /// ValidateFieldContent uses it as the software part of the procedure description.
        /// </summary>
        private string swProtocolName = "";
        private bool updateSWTextEnabled;
        private bool btnSwUpdateFileEnabled, eepromModeEnabled, flashModeEnabled;

        private bool eepromFileBoxEnabled;
        private bool btnEepromFileBoxEnabled;
        private bool verifyFileTextEnabled;
        private bool btnVerifyFileTextEnabled;

        private bool flashFileBoxEnabled;
        private bool btnFlashFileBoxEnabled;
        private bool verifyFlashFileTextEnabled;
        private bool btnVerifyFlashFileTextEnabled;
        private bool disableFallThroughChecked;
       

        /// <summary>
        /// Starts hidden. setPowerOffOnVisibility shows it only for the write mode combined with
        /// one EEPROM protocol.
        /// </summary>
        private System.Windows.Visibility powerOffOnVisibility = System.Windows.Visibility.Hidden;

        public string SWText { get; set; }
        public string EepromText { get; set; }

        /// <summary>
        /// Changing the EEPROM mode index only re-evaluates the buttons. Labels, init enablement
        /// and power off/on visibility update when SelectedValueEepromMode is set.
        /// </summary>
        public int SelectedIndexEepromMode {
            get { return this.selectedIndexEepromMode; }
            set {
                this.selectedIndexEepromMode = value;
                OnPropertyChanged("SelectedIndexEepromMode");
                SetNextButtonStatus();
            }
        }

        public int SelectedIndexFlashMode {
            get { return this.selectedIndexFlashMode; }
            set {
                this.selectedIndexFlashMode = value;
                OnPropertyChanged("SelectedIndexFlashMode");
                SetNextButtonStatus();
            }
        }

        /// <summary>
        /// An index of 0 is the blank entry, so SetNextButtonStatus and ValidateFieldContent treat
        /// the software part as unused unless the index is above 0.
        /// </summary>
        public int SelectedIndexCPU {
            get { return this.selectedIndexCPU; }
            set {
                selectedIndexCPU = value;
                OnPropertyChanged("SelectedIndexCPU");
                SetNextButtonStatus();
            }
        }

        public int SelectedIndexFlashCPU {
            get { return this.selectedIndexFlashCPU; }
            set {
                selectedIndexFlashCPU = value;
                OnPropertyChanged("SelectedIndexFlashCPU");
                SetNextButtonStatus();
            }
        }

        /// <summary>
        /// The flash bank list has no blank entry, so index 0 is the first real bank.
        /// ValidateFieldContent turns it into FlashBank value 1.
        /// </summary>
        public int SelectedIndexFlashBank {
            get { return this.selectedIndexFlashBank; }
            set {
                selectedIndexFlashBank = value;
                OnPropertyChanged("SelectedIndexFlashBank");
                SetNextButtonStatus();
            }
        }

        /// <summary>
        /// Shows the power off/on option only when the EEPROM mode is the write mode and the chosen
        /// EEPROM protocol maps to PGG12B068_EEPROM. In every other case it stays hidden.
        /// </summary>
        private void setPowerOffOnVisibility()
        {
            PowerOffOnVisibility = Visibility.Hidden;

            // The mapping key is built from the combo index. For example, index 2 gives "EEP_2".
            // ContainsKey keeps the indexer from throwing for index 0 or for an unmapped protocol,
            // and the visibility then stays hidden.
            if (this.SelectedIndexEepromMode + 1 == (int)EepromMode.Write && UpdaterFacade.GlobalObjects.protocolMapping.ContainsKey(string.Format("EEP_{0}", SelectedIndexEEPProtocol))
            && EProtocolType.PGG12B068_EEPROM == UpdaterFacade.GlobalObjects.protocolMapping[string.Format("EEP_{0}", SelectedIndexEEPProtocol)])
                PowerOffOnVisibility = Visibility.Visible;
        }

        public int SelectedIndexEEPProtocol {
            get { return this.selectedIndexEEPProtocol; }
            set {
                this.selectedIndexEEPProtocol = value;
                // The visibility is recomputed before the change is announced, so the protocol
                // change and the visibility change reach the view together.
                this.setPowerOffOnVisibility();
                OnPropertyChanged("SelectedIndexEEPProtocol");
                SetNextButtonStatus();
            }
        }
        public bool EepromModeEnabled {
            get { return eepromModeEnabled; }
            set {
                eepromModeEnabled = value;
                OnPropertyChanged("EepromModeEnabled");
            }
        }

        public bool FlashModeEnabled {
            get { return this.flashModeEnabled; }
            set {
                this.flashModeEnabled = value;
                OnPropertyChanged("FlashModeEnabled");
            }
        }

        public bool EepromFileBoxEnabled {
            get { return eepromFileBoxEnabled; }
            set {
                eepromFileBoxEnabled = value;
                OnPropertyChanged("EepromFileBoxEnabled");
            }
        }        

        public bool BtnEepromFileBoxEnabled {
            get { return btnEepromFileBoxEnabled; }
            set {
                btnEepromFileBoxEnabled = value;
                OnPropertyChanged("BtnEepromFileBoxEnabled");
            }
        }
        public bool FlashFileBoxEnabled {
            get { return flashFileBoxEnabled; }
            set {
                flashFileBoxEnabled = value;
                OnPropertyChanged("FlashFileBoxEnabled");
            }
        }

        public bool BtnFlashFileBoxEnabled {
            get { return btnFlashFileBoxEnabled; }
            set {
                btnFlashFileBoxEnabled = value;
                OnPropertyChanged("BtnFlashFileBoxEnabled");
            }
        }

        private string selectedValueEEPProtocol;
        private string selectedValueCPU;
        private string selectedValueFlashCPU;
        private string selectedValueFlashBank;
        private string updateFileBoxText;
        private string eepromFileBoxText;
        private string verifyFileBoxText;
        private string flashFileBoxText;
        private string verifyFlashFileBoxText;
        private string noComPortErrorText;
        private string sWFileErrorText;
        private string eepromFileErrorText;
        private string verifyFileErrorText;
        private string flashFileErrorText;
        private string verifyFlashFileErrorText;
        private string disableFallThroughText;

        private bool canGoFurther, canExport;
        private string eepromModeText;
        private string eepromFileLabelText;
        private string flashFileLabelText;
        private string eepromVerifyLabelText;
        private string flashVerifyLabelText;
        private bool eepromInitEnabled;
        private bool flashInitEnabled;

        public string SelectedValueEEPProtocol {
            get { return this.selectedValueEEPProtocol; }
            set {
                this.selectedValueEEPProtocol = value;
                // An empty or null protocol disables the EEPROM file, verify box and buttons, and
                // clears only the verify map text. Any other value enables all four controls.
                if (value == null || value == "") {
                    DisableEEPROMBox();
                } else {
                    EnableEEPROMBox();
                }
                OnPropertyChanged("SelectedValueEEPProtocol");
            }
        }

        public bool UpdateSWTextEnabled {
            get { return this.updateSWTextEnabled; }
            set {
                updateSWTextEnabled = value;
                OnPropertyChanged("UpdateSWTextEnabled");
            }
        }

        public bool BtnSwUpdateFileEnabled {
            get { return this.btnSwUpdateFileEnabled; }
            set {
                btnSwUpdateFileEnabled = value;
                OnPropertyChanged("BtnSwUpdateFileEnabled");
            }
        }

        public string SelectedValueCPU {
            get { return selectedValueCPU; }
            set {
                selectedValueCPU = value;
                OnPropertyChanged("SelectedValueCPU");
                // Clearing the CPU turns the software part off. It empties the update file,
                // unlocks both mode combos and resets the Configurator option to disabled and
                // unchecked.
                if (value == null || value == "") {
                    this.swProtocolName = "";
                    BtnSwUpdateFileEnabled = false;
                    UpdateSWTextEnabled = false;
                    EepromModeEnabled = true;
                    FlashModeEnabled = true;
                    UpdateFileBoxText = "";
                    PGGEnabled = false;
                    PGGChecked = false;
                } else {
                    // Choosing a CPU enables the software file controls and forces both mode
                    // combos back to index 0.
                    UpdateSWTextEnabled = true;
                    BtnSwUpdateFileEnabled = true;

                    SelectedIndexEepromMode = 0;
                    SelectedIndexFlashMode = 0;

                    // With a software CPU chosen, the mode combos are locked at index 0 until the
                    // CPU is cleared again.
                    FlashModeEnabled = false;
                    EepromModeEnabled = false;

                    // The old update file path is cleared on every CPU change. That also re-runs
                    // SetNextButtonStatus through the setter.
                    UpdateFileBoxText = "";

                    // Looks up the CPU's software protocol name. This decides whether the
                    // Configurator option can be used and fills swProtocolName.
                    this.SetPGGEnabledStatus();
                }
            }
        }
        public string SelectedValueFlashCPU {
            get { return selectedValueFlashCPU; }
            set {
                selectedValueFlashCPU = value;
                OnPropertyChanged("SelectedValueFlashCPU");
                // An empty flash CPU clears and disables the flash file and verify boxes. The
                // button state is then recomputed either way.
                if (value == null || value == "")
                {
                    DisableFlash();
                }
                else
                {
                    EnableFlash();
                }
                SetNextButtonStatus();
            }
        }

        public string SelectedValueFlashBank {
            get { return this.selectedValueFlashBank; }
            set {
                this.selectedValueFlashBank = value;
                OnPropertyChanged("SelectedValueFlashBank");
            }
        }

        // Set the status of the radio button PGG Configurator
        // according to the type of SW.
        private void SetPGGEnabledStatus()
        {
            // When no CPU is set, the method does nothing, and swProtocolName and PGGEnabled keep
            // their earlier values. The SelectedValueCPU setter resets both for that case itself.
            if (!string.IsNullOrEmpty(SelectedValueCPU))
            {
                var protocol = UpdaterFacade.GlobalObjects.dbReader.GetSWProtocolFromCPU(SelectedValueCPU);

                this.swProtocolName = protocol;

                // A null, empty or whitespace-only protocol name from the database turns the
                // Configurator option off.
                if(string.IsNullOrWhiteSpace(protocol))
                {
                    PGGEnabled = false;
                } else {
                    PGGEnabled = true;
                }             

            }
        }




        /// <summary>
        /// The file path setters re-run SetNextButtonStatus, because a filled or empty path decides
        /// whether a section counts as complete.
        /// </summary>
        public string UpdateFileBoxText {
            get { return this.updateFileBoxText; }
            set {
                updateFileBoxText = value;
                OnPropertyChanged("UpdateFileBoxText");
                SetNextButtonStatus();
            }
        }

        public string EepromFileBoxText {
            get { return this.eepromFileBoxText; }
            set {
                this.eepromFileBoxText = value;
                OnPropertyChanged("EepromFileBoxText");
                SetNextButtonStatus();
            }
        }

        public string FlashFileBoxText {
            get { return this.flashFileBoxText; }
            set {
                this.flashFileBoxText = value;
                OnPropertyChanged("FlashFileBoxText");
                SetNextButtonStatus();
            }
        }

        public string VerifyFileBoxText {
            get { return this.verifyFileBoxText; }
            set {
                this.verifyFileBoxText = value;
                OnPropertyChanged("VerifyFileBoxText");
                SetNextButtonStatus();
            }
        }

        public string VerifyFlashFileBoxText {
            get { return this.verifyFlashFileBoxText; }
            set {
                this.verifyFlashFileBoxText = value;
                OnPropertyChanged("VerifyFlashFileBoxText");
                SetNextButtonStatus();
            }
        }

        public bool VerifyFileTextEnabled {
            get { return this.verifyFileTextEnabled; }
            set {
                this.verifyFileTextEnabled = value;
                OnPropertyChanged("VerifyFileTextEnabled");
            }
        }
        public bool VerifyFlashFileTextEnabled {
            get { return this.verifyFlashFileTextEnabled; }
            set {
                this.verifyFlashFileTextEnabled = value;
                OnPropertyChanged("VerifyFlashFileTextEnabled");
            }
        }

        public bool BtnVerifyFileTextEnabled {
            get { return this.btnVerifyFileTextEnabled; }
            set {
                this.btnVerifyFileTextEnabled = value;
                OnPropertyChanged("BtnVerifyFileTextEnabled");
            }
        }

        public bool BtnVerifyFlashFileTextEnabled {
            get { return this.btnVerifyFlashFileTextEnabled; }
            set {
                this.btnVerifyFlashFileTextEnabled = value;
                OnPropertyChanged("BtnVerifyFlashFileTextEnabled");
            }
        }

        /// <summary>
        /// Set by Button_Click_Next when no COM port is chosen, and cleared by HideErrorMessages.
        /// </summary>
        public string NoComPortErrorText {
            get { return noComPortErrorText; }
            set {
                noComPortErrorText = value;
                OnPropertyChanged("NoComPortErrorText");
            }
        }

        public string SWFileErrorText {
            get { return this.sWFileErrorText; }
            set {
                this.sWFileErrorText = value;
                OnPropertyChanged("SWFileErrorText");
            }
        }

        /// <summary>
        /// Shows the text of validation exceptions, or a fixed Configurator message, in
        /// HandleLoadProcedureDataExceptions.
        /// </summary>
        public string GeneralErrorText {
            get { return generalErrorText; }
            set {
                generalErrorText = value;
                OnPropertyChanged("GeneralErrorText");
            }
        }

        public string SwFlashCpuErrorText {
            get { return swFlashCpuErrorText; }
            set {
                swFlashCpuErrorText = value;
                OnPropertyChanged("SwFlashCpuErrorText");
            }
        }

        public string EepromFileErrorText {
            get { return this.eepromFileErrorText; }
            set {
                this.eepromFileErrorText = value;
                OnPropertyChanged("EepromFileErrorText");
            }
        }

        public string FlashFileErrorText {
            get { return this.flashFileErrorText; }
            set {
                this.flashFileErrorText = value;
                OnPropertyChanged("FlashFileErrorText");
            }
        }

        public string VerifyFileErrorText {
            get { return this.verifyFileErrorText; }
            set {
                this.verifyFileErrorText = value;
                OnPropertyChanged("VerifyFileErrorText");
            }
        }

        public string VerifyFlashFileErrorText {
            get { return this.verifyFlashFileErrorText; }
            set {
                this.verifyFlashFileErrorText = value;
                OnPropertyChanged("VerifyFlashFileErrorText");
            }
        }

        /// <summary>
        /// Set by SetNextButtonStatus. Button_Click_Next also overwrites it after a successful
        /// validation and does nothing while it is false.
        /// </summary>
        public bool CanGoFurther {
            get { return canGoFurther; }
            set {
                canGoFurther = value;
                OnPropertyChanged("CanGoFurther");
            }
        }

        /// <summary>
        /// Set only by SetNextButtonStatus. It is true only when Next is allowed and both EEPROM
        /// and flash are either unused or in their first mode.
        /// </summary>
        public bool CanExport {
            get { return canExport; }
            set {
                canExport = value;
                OnPropertyChanged("CanExport");
            }
        }

        public string EepromModeText {
            get { return eepromModeText; }
            set {
                eepromModeText = value;
                OnPropertyChanged("EepromModeText");
            }
        }

        public string EepromFileLabelText {
            get { return eepromFileLabelText; }
            set {
                eepromFileLabelText = value;
                OnPropertyChanged("EepromFileLabelText");
            }
        }

        public string FlashFileLabelText {
            get { return flashFileLabelText; }
            set {
                flashFileLabelText = value;
                OnPropertyChanged("FlashFileLabelText");
            }
        }
        public string EepromVerifyLabelText {
            get { return eepromVerifyLabelText; }
            set {
                eepromVerifyLabelText = value;
                OnPropertyChanged("EepromVerifyLabelText");
            }
        }
        public string FlashVerifyLabelText {
            get { return flashVerifyLabelText; }
            set {
                flashVerifyLabelText = value;
                OnPropertyChanged("FlashVerifyLabelText");
            }
        }
        public bool EepromInitEnabled {
            get { return eepromInitEnabled; }
            set {
                eepromInitEnabled = value;
                OnPropertyChanged("EepromInitEnabled");
            }
        }
        public Visibility PowerOffOnVisibility {
            get { return this.powerOffOnVisibility; }
            set {
                this.powerOffOnVisibility = value;
                OnPropertyChanged("PowerOffOnVisibility");
            }
        }
        public bool FlashInitEnabled {
            get { return flashInitEnabled; }
            set {
                flashInitEnabled = value;
                OnPropertyChanged("FlashInitEnabled");
            }
        }

        private bool pGGEnabled = false;
        public bool PGGEnabled {
            get { return this.pGGEnabled; }
            set {
                this.pGGEnabled = value;
                OnPropertyChanged("PGGEnabled");
            }
        }

        private bool pGGChecked = false;
        public bool PGGChecked {
            get { return this.pGGChecked; }
            set {
                this.pGGChecked = value;
                OnPropertyChanged("PGGChecked");
            }
        }

        private string selectedValueEepromMode;
        private string selectedValueFlashMode;

        public string SelectedValueEepromMode {
            get { return selectedValueEepromMode; }
            set {
                selectedValueEepromMode = value;
                this.setEEPROMFileMapLanguage();
                // The init check box is enabled only when the combo index plus 1 equals
                // EepromMode.Write. It reads the index property, not the value string just
                // assigned.
                if (this.SelectedIndexEepromMode + 1 == (int)EepromMode.Write) EepromInitEnabled = true;
                else EepromInitEnabled = false;
                // Error texts are cleared on a mode change, because they may refer to the earlier
                // mode.
                this.setPowerOffOnVisibility();
                HideErrorMessages();
                SetNextButtonStatus();
                OnPropertyChanged("SelectedValueEepromMode");
            }
        }
        private void setEEPROMFileMapLanguage() {
                // The download mode gets its own file and verify-map label texts. All other modes
                // share the general texts.
                if (this.SelectedIndexEepromMode + 1 == (int)EepromMode.Download) {
                    EepromFileLabelText = UpdaterFacade.Resource.Strings.ENG_EepromFileTextDownload;
                    EepromVerifyLabelText = UpdaterFacade.Resource.Strings.ENG_EepromVerifyMapDownload;
                } else {
                    EepromFileLabelText = UpdaterFacade.Resource.Strings.ENG_EepromFileText;
                    EepromVerifyLabelText = UpdaterFacade.Resource.Strings.ENG_EepromVerifyMap;
                }
            }

        public string SelectedValueFlashMode {
            get { return selectedValueFlashMode; }
            set {
                selectedValueFlashMode = value;
                this.setFlashFileMapLanguage();
                // The flash init option follows the same rule as EEPROM: it is enabled only when
                // the flash mode index plus 1 equals FlashMode.Write.
                if (this.SelectedIndexFlashMode + 1 == (int)FlashMode.Write) FlashInitEnabled = true;
                else FlashInitEnabled = false;
                HideErrorMessages();
                SetNextButtonStatus();
                OnPropertyChanged("SelectedValueFlashMode");
            }
        }
        private void setFlashFileMapLanguage() {
                // Mirrors setEEPROMFileMapLanguage for the flash labels, with the download mode
                // again choosing separate texts.
                if (this.SelectedIndexFlashMode + 1 == (int)FlashMode.Download) {
                    FlashFileLabelText = UpdaterFacade.Resource.Strings.ENG_FLASHFileTextDownload;
                    FlashVerifyLabelText = UpdaterFacade.Resource.Strings.ENG_FLASHVerifyMapDownload;
                } else {
                    FlashFileLabelText = UpdaterFacade.Resource.Strings.ENG_FLASHFileText;
                    FlashVerifyLabelText = UpdaterFacade.Resource.Strings.ENG_FLASHVerifyMap;
                }
            }

        /// <summary>
        /// Resets all eight error texts, including the export dialog message and the general error.
        /// Callers run it before a new validation, so old messages never stay next to new ones.
        /// </summary>
        private void HideErrorMessages() {
            SWFileErrorText = "";
            EepromFileErrorText = "";
            VerifyFileErrorText = "";
            FlashFileErrorText = "";
            VerifyFlashFileErrorText = "";
            NoComPortErrorText = "";
            InputFileErrorMsg = "";
            GeneralErrorText = "";
        }

        public bool DisableFallThroughChecked {
            get { return this.disableFallThroughChecked; }
            set {
                this.disableFallThroughChecked = value;
                OnPropertyChanged("DisableFallThroughChecked");
            }
        }

        public string DisableFallThroughText {
            get { return this.disableFallThroughText; }
            set {
                this.disableFallThroughText = value;
                OnPropertyChanged("DisableFallThroughText");
            }
        }

        private string inputBatchFileNameText;
        private string confirmButtonText;
        private string cancelButtonText;
        private bool inputVisibility;
        private bool confirmbuttonEnabled;
        private string inputFileErrorMsg;
        private string generalErrorText;
        private string swFlashCpuErrorText;

        public string InputFileNameText {
            get { return inputBatchFileNameText; }
            set {
                inputBatchFileNameText = value;
                // A null, empty or whitespace-only name disables the confirm button, so
                // ExecuteExport is not reachable through it with a blank name.
                if (string.IsNullOrWhiteSpace(inputBatchFileNameText)) {
                    ConfirmButtonEnabled = false;
                } else {
                    ConfirmButtonEnabled = true;
                }

                OnPropertyChanged("InputFileNameText");
            }
        }

        public string ConfirmButtonText {
            get { return confirmButtonText; }
            set {
                confirmButtonText = value;
                OnPropertyChanged("ConfirmButtonText");
            }
        }

        public string CancelButtonText {
            get { return cancelButtonText; }
            set {
                cancelButtonText = value;
                OnPropertyChanged("CancelButtonText");
            }
        }

        public bool InputVisibility {
            get { return inputVisibility; }
            set {
                inputVisibility = value;
                OnPropertyChanged("InputVisibility");
            }
        }

        public bool ConfirmButtonEnabled {
            get { return confirmbuttonEnabled; }
            set {
                confirmbuttonEnabled = value;
                OnPropertyChanged("ConfirmButtonEnabled");
            }
        }

        public string InputFileErrorMsg {
            get { return inputFileErrorMsg; }
            set {
                inputFileErrorMsg = value;
                OnPropertyChanged("InputFileErrorMsg");
            }
        }

        /// <summary>
        /// Filled by Button_Export from the application base directory. ExecuteExport builds the
        /// storage folder from it.
        /// </summary>
        private string assemblyPath;

        private ICommand nextAction;

        /// <summary>
        /// Each command is created on its first get and then reused, so the view always binds to
        /// the same instance.
        /// </summary>
        public ICommand NextAction {
            get {
                if (nextAction == null) {
                    nextAction = new RelayCommand(
                    p => this.Button_Click_Next()
                    );
                }

                return nextAction;
            }
        }
        private ICommand confirmExport;
        private ICommand exportAction;
        private ICommand cancelExport;

        /// <summary>
        /// Opens the file-name input only after ValidateFieldContent succeeds.
        /// </summary>
        public ICommand ExportAction {
            get {
                if (exportAction == null) {
                    exportAction = new RelayCommand(
                    p => this.Button_Export()
                    );
                }

                return exportAction;
            }
        }
        /// <summary>
        /// Writes the batch file under the name typed into InputFileNameText.
        /// </summary>
        public ICommand ConfirmExport {
            get {
                if (confirmExport == null) {
                    confirmExport = new RelayCommand(
                    p => this.ExecuteExport()
                    );
                }

                return confirmExport;
            }
        }
        /// <summary>
        /// Cancelling only hides the name input. Nothing is written and the state machine keeps
        /// whatever the last validation stored.
        /// </summary>
        public ICommand CancelExport {
            get {
                if (cancelExport == null) {
                    cancelExport = new RelayCommand(
                    p => this.InputVisibility = false
                    );
                }

                return cancelExport;
            }
        }

        /// <summary>
        /// Order matters here. The lists and Translate must run before the argument values are
        /// applied, because the mode arguments index into the action lists that Translate creates.
        /// Each argument is applied through its property setter, so enabling, clearing and button
        /// checks run as if the user had made the choice.
        /// </summary>
        public CustomPageViewModel(CStateMachine stateMachine, SoftwareIDDeterminator sWIdScanner, ArgsParser argsParser) {
            this._stateMachine = stateMachine;
            selectedIndex = argsParser.procedure;
            this.comSelector = UpdaterFacade.GlobalObjects.comObjectSelector.getComSelector();
            this.softwareIdScanner = sWIdScanner;

            var cpu_List = UpdaterFacade.GlobalObjects.dbReader.getAllProcessors().ToList();
            // The blank first entry lets index 0 mean no CPU. It also shifts each database entry
            // up by one, which the -eeprom_protocol index relies on.
            cpu_List.Insert(0, "");
            CPUTypeList = cpu_List;

            var eepProtocol_List = UpdaterFacade.GlobalObjects.dbReader.getAllEepromProtocols().ToList();
            eepProtocol_List.Insert(0, "");
            EEPProtocolList = eepProtocol_List;

            var flashCPU_List = UpdaterFacade.GlobalObjects.dbReader.getAllFlashProcessors().ToList();
            flashCPU_List.Insert(0, "");
            FlashCPUTypeList = flashCPU_List;

            // No blank entry is added here, so the -flash_bank argument is 1-based. A value of 1
            // picks list index 0.
            var flashBank_List = UpdaterFacade.GlobalObjects.dbReader.getAllFlashBanks().ToList();
            FlashBankList = flashBank_List;

            EepromModeEnabled = true;
            FlashModeEnabled = true;

            // Creates EepromActionList and FlashActionList and sets the texts. The mode arguments
            // below index into these lists.
            this.Translate();

            // Check arguments given at Updater start.
            List<string> errorCodes = new List<string>();

            try {
                // The argument is 1-based. For example, eepromMode 1 picks index 0, while 0 or 4
                // fall outside the three entries, throw ArgumentOutOfRangeException and add
                // "-eeprom_mode" to the warning list.
                SelectedValueEepromMode = EepromActionList[argsParser.eepromMode - 1];
            } catch (ArgumentOutOfRangeException) {
                errorCodes.Add("-eeprom_mode");
            }

            try {
                // Same 1-based lookup as the EEPROM mode. Out-of-range values are reported as
                // "-flash_mode".
                SelectedValueFlashMode = FlashActionList[argsParser.flashMode - 1];
            } catch (ArgumentOutOfRangeException) {
                errorCodes.Add("-flash_mode");
            }

            try {
                // Same 1-based lookup into the database bank list. It fails for 0 or for a value
                // above the bank count.
                SelectedValueFlashBank = FlashBankList[argsParser.flashBank - 1];
            } catch (ArgumentOutOfRangeException) {
                errorCodes.Add("-flash_bank");
            }

            // Runs after the mode arguments. A given CPU therefore resets both mode indices to 0
            // and locks the mode combos through the SelectedValueCPU setter.
            try {
                if (!string.IsNullOrEmpty(argsParser.cpu)) {
                    SelectedValueCPU = argsParser.cpu;
                }
            } catch (ArgumentOutOfRangeException) {
                errorCodes.Add("-cpu");
            }

            try {
                if (!string.IsNullOrEmpty(argsParser.cpuFlash)) {
                    SelectedValueFlashCPU = argsParser.cpuFlash;
                }
            } catch (ArgumentOutOfRangeException) {
                errorCodes.Add("-cpu_flash");
            }

            // The EEPROM protocol index starts at 0, the blank entry. It is then replaced by the
            // protocol of a given procedure, and last by an explicit -eeprom_protocol value.
            int eepProtocol = 0;
            bool PGGSWConfig = false;
            try {
                if (selectedIndex >= 0) {
                    // Get_EEP_Protocol_ID throws KeyNotFoundException for an unknown procedure.
                    // The catch then reports "-procedure", and eepProtocol stays 0.
                    eepProtocol = UpdaterFacade.GlobalObjects.Get_EEP_Protocol_ID(selectedIndex);
                    // These two procedure numbers preset the Configurator option. They are
                    // compared as literal values.
                    if (selectedIndex == 14 || selectedIndex == 16)
                    {
                        PGGSWConfig = true;
                    }
                }
            } catch (KeyNotFoundException) {
                errorCodes.Add("-procedure");
            }

            // An explicit configurator argument wins over the value derived from the procedure.
            if (argsParser.Configurator.HasValue) {
                PGGSWConfig = argsParser.Configurator.Value;
                
            }

            // Any value of 0 or more overrides the procedure-based protocol. The value is used as
            // a list index, so 0 selects the blank entry and 3 selects the third database
            // protocol.
            if (argsParser.EepromProtocol >= 0)
            {
                eepProtocol = argsParser.EepromProtocol;

                
            }

            // Set before the protocol and file texts, so the later SetNextButtonStatus calls see
            // the final Configurator state.
            this.PGGChecked = PGGSWConfig;

            try
            {
                // Setting the protocol value enables or disables the EEPROM boxes. An index past
                // the list end is reported as "-eeprom_protocol".
                SelectedValueEEPProtocol = EEPProtocolList[eepProtocol];
            }
            catch (ArgumentOutOfRangeException) {
                errorCodes.Add("-eeprom_protocol");
            }

            // A null argument becomes "". Each setter re-runs SetNextButtonStatus, so after the
            // last file text the button state reflects all arguments.
            UpdateFileBoxText = argsParser.softwareFile != null ? argsParser.softwareFile : "";

            EepromFileBoxText = argsParser.eepromFile != null ? argsParser.eepromFile : "";

            VerifyFileBoxText = argsParser.verifyMapFile != null ? argsParser.verifyMapFile : "";

            FlashFileBoxText = argsParser.flashFile != null ? argsParser.flashFile : "";

            VerifyFlashFileBoxText = argsParser.verifyFlashMapFile != null ? argsParser.verifyFlashMapFile : "";

            EepromInitChecked = argsParser.initEeprom;

            PowerOffOnChecked = argsParser.powerOffOn;

            // Hooked after the initial values are set. Later changes in the scanner, such as a new
            // SoftwareID, re-run the button checks, because the database map lookups there depend
            // on it.
            sWIdScanner.PropertyChanged += sWIdScanner_PropertyChanged;

            InputVisibility = false;

            // Invalid arguments do not stop construction. They are only collected and shown once,
            // one per line, in a warning box.
            if (errorCodes.Count > 0) {
                string message = "The following arguments have unknown values and will be ignored:\n";
                foreach (string errorCode in errorCodes) {
                    message += "   " + errorCode + "\n";
                }

                MessageBox.Show(message, "Updater", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Replaces both action lists with new list instances, so their change notifications fire.
        /// It then re-applies the file and verify labels for the current mode indices.
        /// </summary>
        public override void Translate() {
            EepromActionList = new List<string>() {
                 UpdaterFacade.Resource.Strings.ENG_EepromMode1,
                 UpdaterFacade.Resource.Strings.ENG_EepromMode2,
                 UpdaterFacade.Resource.Strings.ENG_EepromMode3
            };

            FlashActionList = new List<string>() {
                 UpdaterFacade.Resource.Strings.ENG_FLASHMode1,
                 UpdaterFacade.Resource.Strings.ENG_FLASHMode2,
                 UpdaterFacade.Resource.Strings.ENG_FLASHMode3
            };

            MainTitle = UpdaterFacade.Resource.Strings.ENG_EngineeringModeTitle;

            DisableFallThroughText = UpdaterFacade.Resource.Strings.GUI_DisableFallThroughCbText;
            setEEPROMFileMapLanguage();
            setFlashFileMapLanguage();
        }



        /// <summary>
        /// Handler for the FW ID determinator.
        /// Forces an update of the next button status.
        /// </summary>
        private void sWIdScanner_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            // SetNextButtonStatus reads softwareIdScanner.SoftwareID for the database map checks,
            // so any scanner property change re-runs them.
            SetNextButtonStatus();
        }

        /// <summary>
        /// Clears errors and the name box, then validates the form before showing the name input.
        /// Validation also stores the procedure and UpdaterHolder on the state machine.
        /// </summary>
        private void Button_Export() {
            HideErrorMessages();
            InputFileNameText = "";
            // Saved here for ExecuteExport, which runs later through ConfirmExport.
            this.assemblyPath = AppDomain.CurrentDomain.BaseDirectory;

            try {
                // A failed validation never shows the name input. File and validation errors go to
                // the error texts, and any other exception type is rethrown by the handler.
                this.ValidateFieldContent();
                InputVisibility = true;
            } catch (Exception ex) {
                this.HandleLoadProcedureDataExceptions(ex);
            }
        }

        /// <summary>
        /// Does nothing unless SetNextButtonStatus has enabled Next.
        /// </summary>
        private void Button_Click_Next() {
            if (CanGoFurther) {
                // These global flags are set before the COM port check. A missing port therefore
                // returns with custom mode already switched on.
                UpdaterFacade.CustomModeVars.active = true;
                _stateMachine.CustomMode = true;
                UpdaterFacade.GlobalObjects.forcedMode = false;
                UpdaterFacade.GlobalObjects.BackupMode = false;

                // Only the COM port error is shown in this case. Earlier error texts are cleared
                // only once a port is present.
                if (string.IsNullOrWhiteSpace(comSelector.GetShortSelectedComPort())) {
                    NoComPortErrorText = UpdaterFacade.Resource.Strings.ENG_ComPortError;
                    return;
                }
                HideErrorMessages();
                bool isDownloadFromDB;
                try {
                    // On success the state machine holds the new procedure and UpdaterHolder. On
                    // failure the handler shows the error and the page stays open.
                    this.ValidateFieldContent(out isDownloadFromDB);
                } catch (Exception ex) {
                    this.HandleLoadProcedureDataExceptions(ex);
                    return;
                }

                UpdaterFacade.GlobalObjects.eepromInitialization = EepromInitChecked;
                // After a download that uses the database maps, Next stays disabled until a later
                // SetNextButtonStatus call enables it again.
                CanGoFurther = !isDownloadFromDB;
                UpdaterFacade.GlobalObjects.powerOffOn = PowerOffOnChecked;
                // Navigation happens only after validation succeeded and the globals were written,
                // so UpdateBaseViewModel finds them set.
                NavigateTo = typeof(UpdateBaseViewModel);
            }
        }

        /// <summary>
        /// Read the set values from the GUI and write them into the updaterholder
        /// </summary>
        private void ValidateFieldContent() {
            // Used by Export, which needs only the side effects of validation and not the database
            // download flag.
            bool isDownloadFromDB;
            this.ValidateFieldContent(out isDownloadFromDB);
        }


        /// <summary>
        /// Read the set values from the GUI and write them into the updaterholder
        /// </summary>
        private void ValidateFieldContent(out bool isDownloadFromDB) {
            // Builds the procedure in three parts (software, EEPROM, flash). Each part adds its
            // E_UpdateType value to updateType, its protocol and a piece of the description.
            // Combination rules are checked along the way by throwing typed exceptions, which
            // HandleLoadProcedureDataExceptions turns into texts. The selected mode then picks one
            // of three factory loaders.
            isDownloadFromDB = false;
            UpdateProcedureFactory factory = new UpdateProcedureFactory();
            int updateType = 0;
            this.swProtocol = EProtocolType.None;
            this.eepromProtocol = EProtocolType.None;
            this.flashProtocol = EProtocolType.None;
            string selectedCPU = string.Empty;
            bool PGGSWFile = false;

            List<string> description_list = new List<string>();

            //Fill the "flashing" part of the GUI
            if (SelectedIndexCPU > 0) {
                selectedCPU = SelectedValueCPU;
                // With the Configurator option checked, the software part uses PGG12B068_APP
                // instead of the protocol stored for the CPU. The procedure is also marked as a
                // Configurator file.
                if (PGGChecked) {
                    swProtocol = EProtocolType.PGG12B068_APP;
                    PGGSWFile = true;
                }
                else
                {
                    // Get the SW Flash protocol type from the given CPU.
                    int swProtocolID = UpdaterFacade.GlobalObjects.dbReader.GetSWProtocolIDFromCPU(this.SelectedValueCPU);
                    // The database protocol ID becomes a mapping key. For example, ID 5 gives
                    // "SW_5". An ID with no entry makes the dictionary indexer throw, and the
                    // handler rethrows that.
                    swProtocol = UpdaterFacade.GlobalObjects.protocolMapping[String.Format("SW_{0}", swProtocolID)];
               }

                // swProtocolName is the name cached by SetPGGEnabledStatus, not swProtocol. It stays
                // empty for a CPU that has no SW protocol.
                description_list.Add(swProtocolName);
                // The software flag is counted whenever a CPU is chosen. SetNextButtonStatus has
                // already required an update file in that case.
                updateType += (int)E_UpdateType.SW;
            }

            //Fill the "eeprom" part of the GUI
            if (SelectedIndexEEPProtocol > 0) {
                // The EEPROM protocol is set whenever a protocol is chosen. The EEPROM flag is
                // added only when an EEPROM file path is present.
                eepromProtocol = UpdaterFacade.GlobalObjects.protocolMapping[string.Format("EEP_{0}", SelectedIndexEEPProtocol)];
                if (!string.IsNullOrWhiteSpace(EepromFileBoxText)) {
                    updateType += (int)E_UpdateType.EEPROM;
                }

                description_list.Add(SelectedValueEEPProtocol);
            }
            // Combo index 0 becomes EepromMode value 1. The same +1 rule applies to the flash mode
            // and bank below.
            EepromMode eepromMode = (EepromMode) (SelectedIndexEepromMode+1);
            // Rejects a software part using the Configurator protocol together with an EEPROM part
            // whose protocol is not PGG12B068_EEPROM. The handler shows a fixed Configurator
            // message for this, not the exception text.
            if (updateType == 3 && eepromProtocol != EProtocolType.PGG12B068_EEPROM && swProtocol == EProtocolType.PGG12B068_APP)
            {
                throw new ProcedureNotExistsException(UpdaterFacade.Resource.Strings.ENG_SWEepromNotAlignedProtocol);
            }

            // Fill the "flash" part of the GUI
            FlashMode flashMode = (FlashMode)(SelectedIndexFlashMode + 1);
            // The bank is computed even without a flash file, because loadProcedureDataFromFiles
            // and the UpdaterHolder both receive it.
            FlashBank chosen_flashBank = (FlashBank)(SelectedIndexFlashBank+1) ;

            // The flash part counts only when a flash file path is given. Its four checks run in
            // this order, and the first one that fails decides the message shown.
            if (!string.IsNullOrWhiteSpace(FlashFileBoxText)) {
                // When both software and flash are used, they must name the same CPU string.
                if(swProtocol != EProtocolType.None && SelectedValueCPU != SelectedValueFlashCPU) {
                    throw new CPUIncorrectException(UpdaterFacade.Resource.Strings.ENG_SWFlashDifferentCPU);
                }

                // The flash CPU replaces the software CPU as the procedure's CPU, unless it is
                // null.
                if(SelectedValueFlashCPU != null) selectedCPU = SelectedValueFlashCPU;

                var banksFromSelectedCPU = UpdaterFacade.GlobalObjects.dbReader.getFlashBanksFromCPU(selectedCPU);

                // The chosen bank must be one the database lists for this CPU.
                if (!banksFromSelectedCPU.Contains(chosen_flashBank)) {
                    throw new FlashBankIncorrectException(UpdaterFacade.Resource.Strings.ENG_FlashBankIncorrect);
                }

                // The modes are compared by numeric value after casting the flash mode to
                // EepromMode. EEPROM and flash therefore need the same combo position.
                if (eepromProtocol != EProtocolType.None && eepromMode != (EepromMode)flashMode) {
                    throw new ModeIncorrectException(UpdaterFacade.Resource.Strings.ENG_EepromFlashIncorrectModes);
                }

                // These two EEPROM protocol indices cannot be combined with flash.
                // SetNextButtonStatus also ignores a flash CPU while either one is chosen.
                if(SelectedIndexEEPProtocol == 6 || SelectedIndexEEPProtocol == 7) {
                    throw new EEPProtocolIncorrectException(UpdaterFacade.Resource.Strings.ENG_EepromFlashIncorrectProtocol);
                }

                updateType += (int)E_UpdateType.Flash;

                flashProtocol = EProtocolType.Flash;

                description_list.Add("Flash data");
            }

            // The parts used are joined with "+". For example, a software protocol name, an EEPROM
            // protocol and flash give "name+protocol+Flash data". Software only gives just the
            // protocol name.
            string description = string.Join("+", description_list);

            // A Configurator software file replaces the whole joined description.
            if (PGGSWFile)
            {
                description = "Configurator";
            }

            // The counters and "***" fields are fixed placeholders for a custom procedure. Only
            // the description, CPU, update type, the three protocols, the Configurator flag and
            // power off/on come from the form.
            UpdateProcedure procedure_Data = new UpdateProcedure(description, 0, 0, 0, "***", "***", "***", "***", "***", "", false,
                                                                 selectedCPU, false, (E_UpdateType)updateType, swProtocol, eepromProtocol, flashProtocol,
                                                                 PGGSWFile, PowerOffOnChecked, "", false);

            UpdaterHolder updaterHolder;

            // If either part is in download mode, the procedure is loaded for download. Otherwise
            // the normal file loader is used.
            if (eepromMode == EepromMode.Download || flashMode == FlashMode.Download) {

                // The database maps are used only when no EEPROM verify file is given and the
                // database knows a map for the scanned software ID. The two flags passed to the
                // factory come from comparing updateType with fixed sums.
                if (string.IsNullOrWhiteSpace(VerifyFileBoxText) && !string.IsNullOrWhiteSpace(UpdaterFacade.GlobalObjects.dbReader.getEepromMapIDFromSoftwareID(this.softwareIdScanner.SoftwareID))) {
                    isDownloadFromDB = true;
                    updaterHolder = factory.loadProcedureForDownloadFromDatabase(procedure_Data, _stateMachine.Logger, softwareIdScanner.SoftwareID,
                        EepromFileBoxText, updateType == 2 || updateType == 6, FlashFileBoxText, updateType == 4 || updateType == 6);
                }
                else {
                    // Without database maps, both verify map files and both data files are passed
                    // by path. Empty texts are passed unchanged.
                    updaterHolder = factory.loadProcedureForDownloadFromFiles(procedure_Data, _stateMachine.Logger, VerifyFileBoxText,
                                                                                    EepromFileBoxText, VerifyFlashFileBoxText, FlashFileBoxText);
                }

            } else {
                // The non-download path also takes the update file and the chosen flash bank.
                updaterHolder = factory.loadProcedureDataFromFiles(procedure_Data, _stateMachine.Logger, UpdateFileBoxText,
                    EepromFileBoxText, VerifyFileBoxText, FlashFileBoxText, VerifyFlashFileBoxText, chosen_flashBank);
            }

            // The form choices are copied onto the holder after loading, because none of the
            // factory calls receives them.
            updaterHolder.FallThroughDisabled = DisableFallThroughChecked;
            updaterHolder.ChosenEepromMode = eepromMode;
            updaterHolder.ChosenFlashMode = flashMode;
            updaterHolder.ChosenFlashBank = chosen_flashBank;
            this._stateMachine.UpdaterHolder = updaterHolder;
            this._stateMachine.SelectedProcedure = procedure_Data;
        }

        /// <summary>
        /// Turns known exceptions into on-page messages and rethrows any other type. File errors
        /// set a code and the logical file name. The name is matched against E_ExceptionFiles names
        /// to pick the error field.
        /// </summary>
        private void HandleLoadProcedureDataExceptions(Exception ex) {
            string file = "";
            string errorCode = "";

            if (ex is System.IO.FileNotFoundException) {
                file = ((System.IO.FileNotFoundException)ex).FileName;
                errorCode = UpdaterFacade.Resource.Strings.ENG_FileNotFound;
            } else if (ex is ParseFileException) {
                file = ((ParseFileException)ex).FileName;
                errorCode = UpdaterFacade.Resource.Strings.CON_ParseFileError;
            } else if (ex is ProcedureNotExistsException) {
                // For a wrong combination, a fixed Configurator text is shown instead of the
                // exception message.
                GeneralErrorText = UpdaterFacade.Resource.Strings.GUI_ConfiguratorWrongCombination;
            } else if (ex is CPUIncorrectException || 
                       ex is EEPProtocolIncorrectException || 
                       ex is ModeIncorrectException ||
                       ex is FlashBankIncorrectException) {
                // These validation exceptions carry a resource text as their message, which is
                // shown as is. The file name stays "", so none of the file error fields below is
                // set.
                GeneralErrorText = ex.Message;
            } else {
                throw ex;
            }

            // Only a file name that equals one of the E_ExceptionFiles names gets an error text.
            // Any other name leaves the field texts untouched.
            if (E_ExceptionFiles.SW_File.ToString() == file) {
                SWFileErrorText = errorCode;
            } else if (E_ExceptionFiles.EEPROM_File.ToString() == file) {
                EepromFileErrorText = errorCode;
            } else if (E_ExceptionFiles.VERIFY_EEPROM_File.ToString() == file) {
                VerifyFileErrorText = errorCode;
            } else if (E_ExceptionFiles.FLASH_File.ToString() == file) {
                FlashFileErrorText = errorCode;
            } else if (E_ExceptionFiles.VERIFY_FLASH_File.ToString() == file) {
                VerifyFlashFileErrorText = errorCode;
            }
        }

        private void UpdateProtocolList(string CPU_ID) {

        }

        /// <summary>
        /// Decides whether Next and Export are enabled. Software, EEPROM and flash each count as
        /// unused, complete, or started but incomplete. Next is allowed only when no part is
        /// incomplete and at least one part is complete.
        /// </summary>
        private void SetNextButtonStatus() {
            bool configOK = false, updFileOK = false, eepTypeOk = false, eepModeOk = false, eepFilesExist = false;
            bool flashModeOk = false, flashFilesExists = false, flashCpuOk = false, flashModeChecks = false, configMethodOk = false;

            // The software part is started when a CPU is chosen, and complete only when an update
            // file path is also present.
            if (SelectedIndexCPU > 0) {
                configOK = true;
            }

            if (configOK && !string.IsNullOrWhiteSpace(UpdateFileBoxText)) {
                updFileOK = true;
            }

            if (SelectedIndexEEPProtocol > 0) {
                eepTypeOk = true;
            }
            string fmode = "";
            // The EEPROM part is complete when a protocol is chosen, an EEPROM file path is
            // present and the mode check passes. A verify map alone does not count as a file.
            if (eepTypeOk) {
                fmode = SelectedValueEepromMode;

                if (!string.IsNullOrWhiteSpace(eepromFileBoxText) || !string.IsNullOrWhiteSpace(verifyFileBoxText)) {
                    if (!string.IsNullOrWhiteSpace(eepromFileBoxText)) {
                        eepFilesExist = true;
                    }
                }

                // The mode is compared by its display text. For the third mode, a verify map is
                // required either from the text box or from the database for the current software
                // ID.
                if (fmode == UpdaterFacade.Resource.Strings.ENG_EepromMode3) {
                    string fwId = this.softwareIdScanner.SoftwareID;

                    if (!string.IsNullOrWhiteSpace(VerifyFileBoxText) || !string.IsNullOrWhiteSpace(UpdaterFacade.GlobalObjects.dbReader.getEepromMapIDFromSoftwareID(fwId))) {
                        eepModeOk = true;
                    }
                } else {
                    eepModeOk = true;
                }
            }

            //Flash part
            if (selectedIndexEEPProtocol != 6 && selectedIndexEEPProtocol != 7 && SelectedIndexFlashCPU > 0) {
                // A flash CPU counts only when the EEPROM protocol index is not 6 or 7. With
                // either of those, the flash part is treated as unused even if a CPU is chosen.
                flashCpuOk = true;
            }

            string fmode_flash = "";
            if(flashCpuOk) {
                fmode_flash = selectedValueFlashMode;

                // As for EEPROM, only a flash data file marks the files as present. A verify map
                // on its own does not.
                if(!string.IsNullOrWhiteSpace(flashFileBoxText) || !string.IsNullOrWhiteSpace(verifyFlashFileBoxText)) {
                    if(!string.IsNullOrWhiteSpace(flashFileBoxText)) {
                        flashFilesExists = true;
                    }
                }

                // If the flash map lookup throws NotImplementedException, flashModeOk stays false,
                // so a chosen flash CPU blocks Next.
                try {
                    if(fmode_flash == UpdaterFacade.Resource.Strings.ENG_FLASHMode3) {
                        if(!string.IsNullOrWhiteSpace(verifyFlashFileBoxText) || !string.IsNullOrWhiteSpace(UpdaterFacade.GlobalObjects.dbReader.getFlashMapIDFromSoftwareID(this.softwareIdScanner.SoftwareID))) {
                            flashModeOk = true;
                        }
                    } else {
                        flashModeOk = true;
                    }
                } catch (NotImplementedException) {

                }
            }

            // The non-short-circuit & still gives the AND of three flags that are already
            // computed.
            if (eepTypeOk & eepFilesExist & eepModeOk) {
                configMethodOk = true;
            }

            if (flashCpuOk & flashFilesExists & flashModeOk) {
                flashModeChecks = true;
            }


            // These are the seven allowed cases. For example, CPU plus update file with no EEPROM
            // protocol and no flash CPU passes the fourth line. A CPU without an update file fails
            // every line.
            if ((configOK && updFileOK && configMethodOk && flashModeChecks) ||
            (configOK && updFileOK && configMethodOk && !flashCpuOk) ||
            (configOK && updFileOK && !eepTypeOk && flashModeChecks) ||
            (configOK && updFileOK && !eepTypeOk && !flashCpuOk) ||
            (!configOK && configMethodOk && flashModeChecks) ||
            (!configOK && !eepTypeOk && flashModeChecks) ||
            (!configOK && configMethodOk && !flashCpuOk)) {
                this.CanGoFurther = true;

                // Export is allowed only when the EEPROM part is unused or in the first mode, and
                // the flash part is unused or in the first mode. It is compared by the mode
                // display text.
                if (!eepTypeOk || fmode == UpdaterFacade.Resource.Strings.ENG_EepromMode1) {
                    if (!flashCpuOk || fmode_flash == UpdaterFacade.Resource.Strings.ENG_FLASHMode1) {
                        //If these conditions are met, the download can be done without CPU restart
                        CanExport = true;
                    } else {
                        CanExport = false;
                    }
                } else {
                    CanExport = false;
                }

            } else {
                this.CanGoFurther = false;
                this.CanExport = false;
            }
        }

        /// <summary>
        /// Enables the EEPROM file and verify controls together. Existing texts are kept.
        /// </summary>
        private void EnableEEPROMBox() {
            EepromFileBoxEnabled = true;
            BtnEepromFileBoxEnabled = true;
            VerifyFileTextEnabled = true;
            BtnVerifyFileTextEnabled = true;
        }

        /// <summary>
        /// Clears only the verify map text, so VerifyFileBoxText no longer counts. The EEPROM file
        /// text stays, but its controls are disabled.
        /// </summary>
        private void DisableEEPROMBox() {
            VerifyFileBoxText = "";
            EepromFileBoxEnabled = false;
            BtnEepromFileBoxEnabled = false;
            VerifyFileTextEnabled = false;
            BtnVerifyFileTextEnabled = false;
        }

        private void EnableFlash() {
            FlashFileBoxEnabled = true;
            BtnFlashFileBoxEnabled = true;
            VerifyFlashFileTextEnabled = true;
            BtnVerifyFlashFileTextEnabled = true;
        }

        /// <summary>
        /// Clears both flash texts before disabling them. Each setter re-runs SetNextButtonStatus,
        /// so the flash part stops counting at once.
        /// </summary>
        private void DisableFlash() {
            FlashFileBoxText = "";
            VerifyFlashFileBoxText = "";
            FlashFileBoxEnabled = false;
            BtnFlashFileBoxEnabled = false;
            VerifyFlashFileTextEnabled = false;
            BtnVerifyFlashFileTextEnabled = false;
        }

        /// <summary>
        /// Writes a batch file into path. It restarts the updater in engineering mode with the
        /// current selections, and copies each input file into path so that only file names appear
        /// in the command line.
        /// </summary>
        private void CopyAndWriteIntoBatchFile(string path, string batchFileName, int procID) {
        string updFileName = System.IO.Path.GetFileName(UpdateFileBoxText);
            string eepromFileName = System.IO.Path.GetFileName(EepromFileBoxText);
            string verifyFileName = System.IO.Path.GetFileName(VerifyFileBoxText);
            string flashFileName = System.IO.Path.GetFileName(FlashFileBoxText);
            string verifyFlashFileName = System.IO.Path.GetFileName(VerifyFlashFileBoxText);
            string selCpuStr = "";
            string selCpuFlashStr = "";
            string swCfg1Str = "";
            string eepProtType = "";
            string updFileStr = "";
            string eepromFileStr = "";
            string verifyFileStr = "";
            string flashFileStr = "";
            string verifyFlashFileStr = "";
            string eepInitStr = "";
            string powerOffOnStr = "";

        // The CPU is written by name and read back by the constructor through SelectedValueCPU.
        if (!string.IsNullOrEmpty(this.SelectedValueCPU)) {
                selCpuStr = " -cpu " + this.SelectedValueCPU;
            }

            if (this.PGGChecked) {
                swCfg1Str = " -configurator 1 ";
            }

            // The protocol is written as its combo index, which the constructor uses directly as a
            // list index. This works because both sides include the blank entry at 0.
            if (!string.IsNullOrEmpty(this.SelectedValueEEPProtocol)) {
                eepProtType = " -eeprom_protocol " + this.SelectedIndexEEPProtocol;
            }

            if (!String.IsNullOrEmpty(updFileName)) {
                // A file is copied only when its path has a directory that differs from path, and
                // an existing copy is overwritten. A bare file name is not copied. The file name
                // is written in quotes so that names with spaces work.
                if (Path.GetDirectoryName(UpdateFileBoxText) != "" &&
                    Path.GetDirectoryName(UpdateFileBoxText) != path) {
                    File.Copy(UpdateFileBoxText, Path.Combine(path, updFileName), true);
                }

                updFileStr = " -software \"" + updFileName + "\"";
            }

            if (!String.IsNullOrEmpty(eepromFileName)) {
                if (Path.GetDirectoryName(EepromFileBoxText) != "" &&
                    Path.GetDirectoryName(EepromFileBoxText) != path) {
                    File.Copy(EepromFileBoxText, Path.Combine(path, eepromFileName), true);
                }

                eepromFileStr = " -eeprom \"" + eepromFileName + "\"";
            }

            if (!String.IsNullOrEmpty(verifyFileName)) {
                if (Path.GetDirectoryName(VerifyFileBoxText) != "" &&
                    Path.GetDirectoryName(VerifyFileBoxText) != path) {
                    File.Copy(VerifyFileBoxText, Path.Combine(path, verifyFileName), true);
                }

                verifyFileStr = " -verifyMap \"" + verifyFileName + "\"";
            }

            if (!string.IsNullOrEmpty(this.SelectedValueFlashCPU)) {
                selCpuFlashStr = " -cpu_flash " + this.SelectedValueFlashCPU;
            }

            if (!String.IsNullOrEmpty(flashFileName)) {
                if (Path.GetDirectoryName(FlashFileBoxText) != "" &&
                    Path.GetDirectoryName(FlashFileBoxText) != path) {
                    File.Copy(FlashFileBoxText, Path.Combine(path, flashFileName), true);
                }

                flashFileStr = " -flash \"" + flashFileName + "\"";
            }

            if (!String.IsNullOrEmpty(verifyFlashFileName)) {
                if (Path.GetDirectoryName(VerifyFlashFileBoxText) != "" &&
                    Path.GetDirectoryName(VerifyFlashFileBoxText) != path) {
                    File.Copy(VerifyFlashFileBoxText, Path.Combine(path, verifyFlashFileName), true);
                }

                verifyFlashFileStr = " -verifyFlashMap \"" + verifyFlashFileName + "\"";
            }

            // -init is written only when checked. -powerOffOn below is always written, with 1 or
            // 0.
            if (EepromInitChecked) {
                eepInitStr = " -init 1 ";
            }

            if (PowerOffOnChecked)
            {
                powerOffOnStr = " -powerOffOn 1 ";
            }
            else
            {
                powerOffOnStr = " -powerOffOn 0 ";
            }

            File.WriteAllText(Path.Combine(path, batchFileName),
                                "@echo off\r\n" +
                                "start ..\\updater.exe engineering" +
                                    selCpuStr +
                                    selCpuFlashStr +
                                    swCfg1Str +
                                    eepProtType +
                                    updFileStr +
                                    eepromFileStr +
                                    verifyFileStr +
                                    flashFileStr +
                                    verifyFlashFileStr +
                                    eepInitStr +
                                    powerOffOnStr);
        }

        /// <summary>
        /// Runs from the name dialog after Button_Export has set assemblyPath. It creates the
        /// GeneratedBatchFiles folder if missing, checks the name, refuses to overwrite, then
        /// writes the batch file and closes the dialog.
        /// </summary>
        private void ExecuteExport() {
            HideErrorMessages();
            string storageFolder = assemblyPath + "GeneratedBatchFiles";
            Directory.CreateDirectory(storageFolder);

            // The .bat extension is added only when missing. For example, "run" becomes "run.bat",
            // while "run.bat" stays as it is.
            string completeFileName = (InputFileNameText.EndsWith(".bat")) ? InputFileNameText : InputFileNameText + ".bat";
            string absoluteFileName = Path.Combine(storageFolder, completeFileName);

            // The typed name may contain only letters, digits, underscore, hyphen, dot and space.
            // For example, "run 1" passes, while "a/b" or "a:b" sets the invalid-name message and
            // keeps the dialog open.
            if (!System.Text.RegularExpressions.Regex.IsMatch(InputFileNameText, @"^[\w\-. ]+$")) {
                InputFileErrorMsg = UpdaterFacade.Resource.Strings.GUI_NotAValidFileName;
                return;
            }

            // An existing file of the same name is never replaced. The dialog stays open so the
            // user can pick another name.
            if (File.Exists(Path.Combine(storageFolder, completeFileName))) {
                InputFileErrorMsg = UpdaterFacade.Resource.Strings.GUI_FileAlreadyExists;
                return;
            }

            // File copy or write errors are not caught here. On success, the input files and the
            // batch file sit together in the storage folder.
            CopyAndWriteIntoBatchFile(storageFolder, completeFileName, 1);

            // The dialog is hidden only after the file was written.
            InputVisibility = false;
        }
    }
}
