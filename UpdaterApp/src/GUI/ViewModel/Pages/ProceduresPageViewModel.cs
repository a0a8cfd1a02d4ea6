/*
 * Lists the database's update procedures and filters them by text. On Next, it checks the selected
 * procedure against the scanned software ID and the selected port, then loads the procedure's
 * files into an UpdaterHolder. The holder and procedure are stored on the shared state machine,
 * and setting NavigateTo hands control to the update page. The backup and forced flags pass
 * straight through to GlobalObjects, so they outlive this page instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using UpdaterApp.GUI.Model;
using UpdaterApp.Helper;
using UpdaterFacade;
using UpdaterFacade.Factory;
using UpdaterFacade.Helper;
using UpdaterFacade.Model;
using UpdaterFacade.Resource;
using UpdaterFacade.Updater;

namespace UpdaterApp.GUI.ViewModel.Pages {
    public class ProceduresPageViewModel : StaticUserControlBaseViewModel {
        private CStateMachine _stateMachine;
        private SoftwareIDDeterminator softwareIdScanner;
        /// <summary>
        /// Holds the full list from the database. Procedures holds the filtered view and is
        /// replaced with a new list on each filter change.
        /// </summary>
        private List<UpdateProcedure> allProcedures;
        private List<UpdateProcedure> procedures;
        private string filter;
        private Visibility engineeringVisibility = Visibility.Hidden;
        private ICommand nextAction;
        private ICommand engineeringAction;

        public ProceduresPageViewModel(CStateMachine stateMachine, SoftwareIDDeterminator sWIdScanner) {
            this._stateMachine = stateMachine;
            this.softwareIdScanner = sWIdScanner;
            allProcedures = GlobalObjects.dbReader.GetProcedures();
            Procedures = allProcedures;
            Translate();
        }

        public List<UpdateProcedure> Procedures {
            get { return procedures; }
            set {
                procedures = value;
                OnPropertyChanged("Procedures");
            }
        }

        public UpdateProcedure SelectedProcedure { get; set; }

        /// <summary>
        /// Keeps the procedures whose description, models or references contain the text, in
        /// any case; empty keeps them all.
        /// </summary>
        public string Filter {
            get { return filter; }
            set {
                filter = value;
                // Rebuilds the list from allProcedures each time, so clearing the text restores
                // every procedure. For example, "ab" matches the description "Cabin". Contains
                // reads the field set on the line above.
                Procedures = allProcedures.Where(p => Contains(p.Description) || Contains(p.Models) || Contains(p.References)).ToList();
                OnPropertyChanged("Filter");
            }
        }

        private bool Contains(string text) {
            // Null fields count as empty. A null or empty filter matches everything, because
            // IndexOf of an empty string returns 0.
            return (text ?? "").IndexOf(filter ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public bool BackupChecked {
            get { return GlobalObjects.BackupMode; }
            set { GlobalObjects.BackupMode = value; }
        }

        public bool ForcedChecked {
            get { return GlobalObjects.forcedMode; }
            set { GlobalObjects.forcedMode = value; }
        }

        /// <summary>
        /// Only stored here; Button_Click_Next copies it onto the loaded holder.
        /// </summary>
        public bool DisableFallThroughChecked { get; set; }

        public Visibility EngineeringVisibility {
            get { return this.engineeringVisibility; }
            set {
                this.engineeringVisibility = value;
                OnPropertyChanged("EngineeringVisibility");
            }
        }

        public ICommand NextAction {
            get {
                if (nextAction == null) {
                    nextAction = new RelayCommand(
                    p => this.Button_Click_Next(),
                    p => SelectedProcedure != null
                    );
                }

                return nextAction;
            }
        }

        public ICommand EngineeringAction {
            get {
                if (engineeringAction == null) {
                    engineeringAction = new RelayCommand(
                    p => NavigateTo = typeof(CustomPageViewModel)
                    );
                }

                return engineeringAction;
            }
        }

        public override void Translate() {
            MainTitle = Strings.GUI_ProceduresTitle;
        }

        /// <summary>
        /// The engineering button is shown only after the version label is double-clicked.
        /// </summary>
        public override void OnVersionDoubleClicked() {
            EngineeringVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Loads the selected procedure and goes on to the update, unless the board found by the
        /// scan is not among its references (and forcedMode is off), no port is selected, or a
        /// file of the procedure is missing or cannot be parsed.
        /// </summary>
        private void Button_Click_Next() {
            UpdateProcedure procedure = SelectedProcedure;
            string softwareID = softwareIdScanner.SoftwareID;
            // References is split on single spaces and compared exactly. For example, "1234 5678"
            // accepts the scanned ID "5678".
            if (!GlobalObjects.forcedMode && !procedure.References.Split(' ').Contains(softwareID)) {
                MessageBox.Show(string.Format(Strings.GUI_WrongSoftwareID, softwareID));
                return;
            }

            if (string.IsNullOrWhiteSpace(GlobalObjects.comObjectSelector.getComSelector().GetShortSelectedComPort())) {
                MessageBox.Show(Strings.ENG_ComPortError);
                return;
            }

            // Copies the procedure's EEPROM and power settings into the globals before loading,
            // and switches custom mode off for this run.
            GlobalObjects.eepromInitialization = procedure.EepromInitialization;
            GlobalObjects.powerOffOn = procedure.PowerOffOn;
            CustomModeVars.active = false;
            _stateMachine.CustomMode = false;

            UpdaterHolder updaterHolder;
            try {
                // Only missing files and parse errors are caught and shown; any other exception
                // leaves the command unhandled here.
                updaterHolder = new UpdateProcedureFactory().loadProcedureFromDatabase(procedure, _stateMachine.Logger);
            } catch (FileNotFoundException ex) {
                MessageBox.Show(Strings.ENG_FileNotFound + ": " + ex.FileName);
                return;
            } catch (ParseFileException ex) {
                MessageBox.Show(Strings.CON_ParseFileError + ": " + ex.FileName);
                return;
            }

            updaterHolder.FallThroughDisabled = DisableFallThroughChecked;
            // Must be set before navigating, because UpdateBaseViewModel reads UpdaterHolder in
            // its constructor and starts the run at once.
            _stateMachine.UpdaterHolder = updaterHolder;
            _stateMachine.SelectedProcedure = procedure;
            NavigateTo = typeof(UpdateBaseViewModel);
        }
    }
}
