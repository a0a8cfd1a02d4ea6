using DataProtocol;
using UpdaterFacade.Model;
using UpdaterFacade.Updater;

namespace UpdaterApp.Helper
{
    /// <summary>
    /// What the pages hand on to each other: the logger, whether the update comes from the
    /// engineering page, and the update to run.
    /// </summary>
    public class CStateMachine
    {
        public CStateMachine(CLogger logger)
        {
            Logger = logger;
        }

        public bool CustomMode { get; set; }

        public CLogger Logger { get; private set; }

        public UpdaterHolder UpdaterHolder { get; set; }

        public UpdateProcedure SelectedProcedure { get; set; }
    }
}
