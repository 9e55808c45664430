/*
 * Wraps one connection to a G4 device, held as a native handle plus an RFConfig, and runs
 * discovery and configuration writes on thread-pool workers whose outcomes come back as
 * parameterless events. Connect, ConnectHub, ConfigureDongle and ConfigureHub only queue a worker.
 * Configure_ThreadProc reports through SetWriteError or SetWriteComplete, and connection outcomes
 * arrive through SetConnected, SetHubConnected or SetCnxError, which update eState and bConnecting
 * and raise events on the calling thread. errMsg is shared by these paths and holds the latest
 * error text. Event-argument classes for a separate RF state machine follow.
 */
using System;
using System.Threading;
using System.Diagnostics;

namespace RFeratorCPPWF
{
    //This class encapsulates the state machine for EITHER HUB Connection/Configuration OR Datalogger connection/configuration.
    public partial class G4DongleCnx : IDisposable
    {
        /// <summary>
        /// Native connection handle; the value -1 means no connection, which is the test
        /// ValidHandle uses.
        /// </summary>
        private unsafe void* hG4Cnx;
        eG4CnxState eState;
        private bool rfcfgInitialized;


        private bool bConnecting;
        public readonly RFConfig rfcfg;





        /// <summary>
        /// Starts with the -1 handle sentinel and state _NONE, then calls Close before clearing
        /// rfcfgInitialized.
        /// </summary>
        public unsafe G4DongleCnx()
        {
            hG4Cnx = (void*)-1;
            eState = eG4CnxState._NONE;
            bConnecting = false;
            rfcfg = new RFConfig();


            Close();
            rfcfgInitialized = false;

            errMsg = "";

        }

        private void Finalize()
        {
            Close();
        }



        /// ///////////////////////////////////////////////////EVENT GENERATORS

        public event CnxEventHandler OnCnxEvent;
        /// <summary>
        /// Each raise helper checks the event for null so raising with no subscribers does nothing.
        /// </summary>
        protected void raise_OnCnxEvent()
        {
            if (OnCnxEvent != null)
                OnCnxEvent();
        }
        public event CnxErrorEventHandler OnCnxError;
        protected void raise_OnCnxError()
        {
            if (OnCnxError != null)
                OnCnxError();
        }


        public event WriteEventHandler OnWriteComplete;
        protected void raise_OnWriteComplete()
        {
            if (OnWriteComplete != null)
                OnWriteComplete();
        }
        public event WriteErrorEventHandler OnWriteError;
        protected void raise_OnWriteError()
        {
            if (OnWriteError != null)
                OnWriteError();
        }

        /// <summary>
        /// Holds the latest error text, set by SetCnxError, SetWriteError and the config-file
        /// methods; Connect, ConnectHub and ConfigureDongle clear it first.
        /// </summary>
        public String ErrorMsg
        {
            get { return errMsg; }
            set { errMsg = value; }
        }


        public  bool Connect()
        {
            bConnecting = true;
            errMsg = "";
            // The return value only says whether the work item was queued, not whether a device
            // was found; the outcome arrives later through an event.
            return System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DiscoverDongle_ThreadProc), this);

        }
        public bool ConnectHub()
        {
            bConnecting = true;
            errMsg = "";
            return System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(DiscoverHub_ThreadProc), this);

        }

        public  bool ConfigureDongle()
        {
            errMsg = "";
            return System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(Configure_ThreadProc), this);

        }

        public void GenHubMap()
        {
            rfcfg.GenHubMap();

        }

        public bool BrandNew()
        {

            // A device id of 0xff marks a device treated as brand new.
            return (rfcfg._device_id == 0xff);


        }
        public void InitBrandNewDongle()
        {

            rfcfg.InitBrandNewDongle();

        }
        /// <summary>
        /// Builds this hub's configuration from the given connection's rfcfg, passing id by
        /// reference.
        /// </summary>
        public  void InitHubCfg(ref byte id, G4DongleCnx pr)
        {
            rfcfg.initHub(ref id, pr.rfcfg);
        }

        public  bool ConfigureHub()
        {
            // Unlike ConfigureDongle, this leaves errMsg as it is before queuing the same write
            // worker.
            return System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(Configure_ThreadProc), this);

        }

        public static void Configure_ThreadProc(Object stateInfo)
        {
            // stateInfo is the instance passed when queuing; WriteConfig's result picks which of
            // the two write events is raised.
            G4DongleCnx me = stateInfo as G4DongleCnx;

            if (!me.WriteConfig())
                me.SetWriteError("Error writing to the G4 device.");
            else
                me.SetWriteComplete();
        }


        public unsafe bool ValidHandle()
        {
            
            return hG4Cnx != (void*)-1;
        }


        /// <summary>
        /// Moves straight to _OPEN whatever the prior state, ends the connecting phase and raises
        /// OnCnxEvent.
        /// </summary>
        public unsafe void SetConnected(void* h)
        {
            bConnecting = false;
            hG4Cnx = h;
            eState = eG4CnxState._OPEN;
            if (OnCnxEvent != null)
                OnCnxEvent();
        }


        /// <summary>
        /// Hub connection has two stages: the first call, from _NONE, stores the handle, enters
        /// _HUBWAIT and queues a boot-wait worker, and a call in _HUBWAIT finishes at _OPEN. In any
        /// other state only the handle is stored.
        /// </summary>
        public unsafe void SetHubConnected(void* h)
        {

            hG4Cnx = h;
            if (eState == eG4CnxState._NONE)
            {

                eState = eG4CnxState._HUBWAIT;

                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(WaitHubBoot_ThreadProc), this);

            }
            else if (eState == eG4CnxState._HUBWAIT)
            {
                eState = eG4CnxState._OPEN;
                bConnecting = false;
                if (OnCnxEvent != null)
                    OnCnxEvent();
            }





        }
        /// <summary>
        /// Closes the current handle, forces _HUBWAIT and reconnects, so the next SetHubConnected
        /// takes the _HUBWAIT branch and reaches _OPEN.
        /// </summary>
        public  void SetWaitHubBootComplete(bool b)
        {

            bConnecting = false;
            Close();
            rfcfgInitialized = false;

            eState = eG4CnxState._HUBWAIT;
            ConnectHub();
        }




        public void SetCnxError(String err)
        {
            
           errMsg = err;
           bConnecting = false;
           // Back to _NONE, so the next hub connect starts again from the boot-wait stage, and
           // the next discovery reads the device's configuration afresh.
           eState = eG4CnxState._NONE;
           rfcfgInitialized = false;
            if (OnCnxError != null)
                OnCnxError();
        }
        /// <summary>
        /// Only writes a debug trace; the state, handle and events are left unchanged.
        /// </summary>
        public void SetCnxAborted()
        {
            System.Diagnostics.Debug.WriteLine("CG4DongleCnx::SetCnxAborted " );



        }

        /// <summary>
        /// Like SetCnxAborted, only writes a debug trace.
        /// </summary>
        public void SetHubCnxAborted()
        {
            
            System.Diagnostics.Debug.WriteLine("CG4DongleCnx::SetHubCnxAborted ");


        }
        public void SetWriteError(String err)
        {
            // The message is stored before OnWriteError fires so handlers can read it through
            // ErrorMsg.
            errMsg = err;
            if (OnWriteError != null)
                OnWriteError();
        }
        public void SetWriteComplete()
        {
            if (OnWriteComplete != null)
                OnWriteComplete();
        }

        /// <summary>
        /// Returns to the state the constructor sets up, closing any open handle, so the next hub
        /// connect starts from the boot-wait stage again.
        /// </summary>
        public void Initialize()
        {
            bConnecting = false;
            Close();
            eState = eG4CnxState._NONE;
            rfcfgInitialized = false;

        }


       public bool WriteCfgFile(String fp)
        {
        
            bool b = rfcfg.WriteCfgFile(fp);
            // Copies rfcfg's error text into errMsg, then clears it on rfcfg so a later call does
            // not report a stale message.
            errMsg = rfcfg.ErrorMsg;
            rfcfg.ErrorMsg = "";
            return b;
        }

        public bool ReadCfgFile(String fp)
        {

            bool b = rfcfg.ReadCfgFile(fp);
            errMsg = rfcfg.ErrorMsg;
            rfcfg.ErrorMsg = "";
            return b;


        }

        public void ResetHubList()
        {

            rfcfg.ResetHubMapList();

        }


        /// <summary>
        /// Standard dispose pattern: Close runs only on an explicit Dispose, and SuppressFinalize
        /// then stops finalization for this instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Close();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private String errMsg;

    }

    #region RFeratorStateMachine

    /// <summary>
    /// Carries a display string, an instruction string and the new eRFState for a state-change
    /// notification.
    /// </summary>
    public class NewStateEventArgs : EventArgs
    {

        public String DisplayString
        {
            get { return displayString; }
            set { displayString = value; }
        }
        public String InstruxString
        {
            get { return instruxString; }
            set { instruxString = value; }
        }
        public eRFState eState
        {
            get { return state; }
            set { state = value; }
        }
        public NewStateEventArgs(String s, String sI, eRFState e)
        {
            DisplayString = s;
            InstruxString = sI;
            eState = e;
        }


        private String displayString;

        private String instruxString;

        private eRFState state;

    }


    /// <summary>
    /// Carries an error message, a description and the eRFState in effect when the error is
    /// reported.
    /// </summary>
    public class RFSMErrorEventArgs : EventArgs
    {

        public String ErrorMsg
        {
            get { return errorMsg; }
            set { errorMsg = value; }
        }
        public String DescripMsg
        {
            get { return descripMsg; }
            set { descripMsg = value; }
        }
        public eRFState eState
        {
            get { return state; }
            set { state = value; }
        }
        public RFSMErrorEventArgs(String sE, String sD, eRFState e)
        {
            ErrorMsg = sE;
            DescripMsg = sD;
            eState = e;
        }


        private String errorMsg;

        private String descripMsg;

        private eRFState state;


    }
    #endregion
}
