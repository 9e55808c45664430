/*
 * Drives a setup wizard for an RF dongle as a state machine whose current step lives in eState.
 * Every input goes to one On* handler that switches on eState, may call g4h, and assigns a new
 * state: button-style calls from the UI, connection and write callbacks raised by g4h, and file
 * save or open requests. After most changes the handler raises OnNewStateEvent carrying
 * StateDisplayStr, StateInstruxStr and the new state, while file failures raise OnRFSMErrorEvent
 * instead. Dongle writes are asynchronous: a handler calls ConfigureDongle, parks in _SETDCFG or
 * _FINISHDCFG, and the outcome arrives later through WriteComplete or WriteError. The usual run is
 * Start, a dongle connection, Next, Apply, a write completion, Next, Next, Finish, a second write
 * completion and Save. It ends in _RFSM_DONE only once both the final dongle write and the file
 * save have succeeded, in either order.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;

namespace RFeratorCPPWF
{
    public class RFStateMachine : IDisposable
    {
        // ********member data ********
        private eRFState eState;
        /// <summary>
        /// Created once in the constructor and never replaced, so the four event subscriptions made
        /// there stay attached for the life of this object; Dispose disposes it.
        /// </summary>
        public readonly G4DongleCnx g4h;
        // *** The event ***
        public event NewStateEventHandler OnNewStateEvent = delegate { };
        /// <summary>
        /// Raised only by OnUserSave and OnUserOpenFile when writing or reading the .g4d file
        /// fails. It carries g4h.ErrorMsg and the current state, which those methods leave
        /// unchanged.
        /// </summary>
        public event RFSMErrorEventHandler OnRFSMErrorEvent = delegate { };

        /// <summary>
        /// Folder and file name are stored separately and joined by G4DPath. SetDefaultG4DFilePath,
        /// Save, OpenFile and the G4DPath setter all overwrite them.
        /// </summary>
        private string _G4DFolder;
        private string _G4DFile;
        /// <summary>
        /// _DongleFinished and _FileSaved together decide when the run is complete. The final
        /// dongle write sets the first and a successful save sets the second; whichever lands
        /// second moves the machine to _RFSM_DONE. OnStart, OnEnd and the retry back to _INITDCNX
        /// clear both.
        /// </summary>
        private bool _DongleFinished;
        private bool _FileSaved;
        /// <summary>
        /// Set true for a brand-new dongle and after each successful configuration write, and set
        /// false when a previously configured dongle connects. OnEnd and OnStart do not clear it.
        /// </summary>
        private bool _DongleCfgChanged;
        private bool _HubMapChanged;

        /// <summary>
        /// Routes the four g4h callbacks into this machine: connection ready, connection error,
        /// write complete and write error. Each ends in the matching On* handler, which acts on
        /// eState as it stands when the callback arrives.
        /// </summary>
        public RFStateMachine()
        {
            g4h = new G4DongleCnx();
            g4h.OnCnxEvent += new CnxEventHandler(CnxReady);
            g4h.OnCnxError += new CnxErrorEventHandler(CnxError);
            g4h.OnWriteComplete += new WriteEventHandler(WriteComplete);
            g4h.OnWriteError += new WriteErrorEventHandler(WriteError);
        }

        #region Properties
        public string G4DFolder
        {
            get { return _G4DFolder; }
            set { this._G4DFolder = value; }
        }
        public string G4DFile
        {
            get { return _G4DFile; }
            set { this._G4DFile = value; }
        }

        /// <summary>
        /// The getter joins with a single backslash, so folder C:\Data and file 1234.g4d give
        /// C:\Data\1234.g4d. The setter splits with Path.GetDirectoryName and Path.GetFileName,
        /// which undoes that join for such a path.
        /// </summary>
        public string G4DPath
        {
            get { return string.Format("{0}\\{1}", _G4DFolder, _G4DFile); }
            set
            {
                this._G4DFolder = Path.GetDirectoryName(value);
                this._G4DFile = Path.GetFileName(value);
            }
        }

        public bool DongleFinished
        {
            get { return _DongleFinished; }
            set { this._DongleFinished = value; }
        }

        public bool FileSaved
        {
            get { return _FileSaved; }
            set { this._FileSaved = value; }
        }

        public bool DongleCfgChanged
        {
            get { return _DongleCfgChanged; }
            set { this._DongleCfgChanged = value; }
        }

        public bool HubMapChanged
        {
            get { return _HubMapChanged; }
            set { this._HubMapChanged = value; }
        }

        /// <summary>
        /// Reads the serial number directly from g4h.rfcfg; the default file name in
        /// SetDefaultG4DFilePath and several state texts are built from the same value.
        /// </summary>
        public String DongleSNUMString()
        {
                return g4h.rfcfg.SNum;
        }

        /// <summary>
        /// Calls g4h.TestConnection on every call, so the text is a live check rather than a stored
        /// flag. StateDisplayStr returns this for _WAITUSER_FINISH.
        /// </summary>
        public String DongleConnectionStateStr()
        {
            if(g4h.TestConnection())
                return "RF Dongle Connected.";
            else
                return "RF Dongle Not Connected.";
        }

        /// <summary>
        /// Passes through the list held by g4h.rfcfg; ResetHubList and UpdateHubMap act on that
        /// same configuration object.
        /// </summary>
        public System.Collections.ArrayList JoinedHubs
        {
            get { return g4h.rfcfg.joinedHubs; }
        }

        public System.Collections.ArrayList UnjoinedHubs
        {
            get { return g4h.rfcfg.unjoinedHubs; }
        }
        
        /// <summary>
        /// Returns the first element of the unjoined list cast to JoinedHub. With an empty list the
        /// ArrayList indexer throws ArgumentOutOfRangeException, and an element of another type
        /// throws InvalidCastException. NextJoined below behaves the same way on the joined list.
        /// </summary>
        public JoinedHub NextUnjoined
        {
            get
            {
                return (JoinedHub)g4h.rfcfg.unjoinedHubs[0];
            }
        }
 
        public JoinedHub NextJoined
        {
            get 
            {
                return (JoinedHub)g4h.rfcfg.joinedHubs[0];
            }
        } 

        #endregion

        /// <summary>
        /// Forwards to GenHubMap, the same call this machine makes itself before every final dongle
        /// write; it changes neither eState nor raises an event.
        /// </summary>
        public void UpdateHubMap()
        {
           g4h.rfcfg.GenHubMap();
        }

        public JoinedHub LastJoined { get; set; }

        /// <summary>
        /// Builds the default location. The folder comes from a per-user value under
        /// HKEY_CURRENT_USER, and the file name is the dongle serial number plus .g4d, so serial
        /// 1234 gives 1234.g4d.
        /// </summary>
        public void SetDefaultG4DFilePath()
        {
            string defaultD, parentFiles;

            parentFiles = String.Format("{0}\\..\\Obreria\\G4 Files", System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows));
            // Registry.GetValue returns the fallback folder when the value name is absent under an
            // existing key, and null when the key itself is absent. A stored value that is not a
            // string makes the cast throw InvalidCastException.
            defaultD = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Obreria", "G4Files111", parentFiles);
            _G4DFolder = defaultD;

            // Needs g4h.rfcfg.SNum to be filled in. That is why it is called from OnDConnected
            // after a dongle connects and when skipping past a missing file.
            _G4DFile = String.Format("{0}.g4d", g4h.rfcfg.SNum);
        }

        #region State Transition Functions
        // Call this to connect a new or newly programmed dongle after it has been plugged in.
        public void Initialize()
        {
            // Only resets the connection object; it neither changes eState nor raises
            // OnNewStateEvent. OnStart, by contrast, also connects and moves to _INITDCNX.
            g4h.Initialize();
        }

        /// <summary>
        /// Forwards to ResetHubMapList without changing eState or raising an event.
        /// </summary>
        public void ResetHubList()
        {
            g4h.rfcfg.ResetHubMapList();
        }

        /// <summary>
        /// Handler for g4h.OnCnxEvent. A nonzero _direct2hub is treated as a hub on the connection
        /// and goes to OnHConnected; zero goes to OnDConnected. Either handler then decides what to
        /// do from the current eState.
        /// </summary>
        public void CnxReady()
        {
            Debug.WriteLine("RFStateMachine::CnxReady()\r\n");

            // If on HUB: for HUB_IN_ERROR or joined and unjoined HUB states
            if(g4h.rfcfg._direct2hub != 0)
            {
                Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._HCONNECTED, eState));
                this.OnHConnected();
            }
            else
            {
                Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._DCONNECTED, eState));
                this.OnDConnected();
            }
        }

        /// <summary>
        /// Handler for g4h.OnCnxError. It logs and forwards to OnCnxError, whose effect depends on
        /// the phase recorded in eState.
        /// </summary>
        public void CnxError()
        {
            Debug.WriteLine("RFStateMachine::CnxError()\r\n");
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._CNXERROR, eState));
            this.OnCnxError();
        }

        /// <summary>
        /// Handler for g4h.OnWriteComplete. Only _SETDCFG and _FINISHDCFG react, the two states
        /// entered just before a ConfigureDongle write starts.
        /// </summary>
        public void WriteComplete()
        {
            Debug.WriteLine("RFStateMachine::WriteReady()\r\n");
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._WRITECOMPLETE, eState));
            this.OnWriteComplete();
        }

        /// <summary>
        /// Handler for g4h.OnWriteError; like WriteComplete, it only has an effect in _SETDCFG or
        /// _FINISHDCFG.
        /// </summary>
        public void WriteError()
        {
            Debug.WriteLine("RFStateMachine::WriteError()\r\n");
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._WRITEERROR, eState));
            this.OnWriteError();
        }

        public void Start() 
        {
            // State Begins.
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._START, eState));
            // Starts a fresh run through OnStart, which reinitializes, clears the completion flags
            // and connects.
            this.OnStart();
        }

        public void End() 
        {
            //State Ends
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._END, eState));
            // Goes through OnEnd, which resets to _NOTSTARTED and does not reconnect, so nothing
            // happens until Start is called again.
            this.OnEnd();
        }

        // Catchall. Includes ESC button like behavior
        public void Retry() 
        {
            // Only the error states react; OnRetry shows which retry path each one takes.
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._RETRY, eState));
            this.OnRetry();
        }

        // OK button like behavior
        public void Next() 
        {
            // OnUserNext holds the per-state table. In states where a write or retry is pending,
            // Next does nothing.
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._USERNEXT, eState));
            this.OnUserNext();
        }

        // Continue button like behavior
        public void Skip() 
        {
            // OnUserSkip lets early and error states jump straight to hub setup without writing
            // the dongle.
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._USERSKIP, eState));
            this.OnUserSkip();
        }

        public void Return() 
        {
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._USERRETURN, eState));
            // Goes back to _WAITUSER_DCFG_APPLY, and only from _WAITUSER_HUBCFG_DONE or
            // _WAITUSER_FINISH.
            this.OnUserReturn();
        }

        public void Apply() 
        {
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._USERAPPLY, eState));
            // Starts the dongle write only from _WAITUSER_DCFG_APPLY or _DCFG_ERROR.
            this.OnUserApply();
        }

        public void Finish() 
        {
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._FINISH, eState));
            // Runs OnFinish, which acts only in the finish-phase states it lists.
            this.OnFinish();
        }

        public void Restart()
        {
            // Identical to Start, down to the _START log line.
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._START, eState));
            this.OnStart();
        }


        public bool Save(string folder)
        {
            // Changes only the folder and keeps the file name set earlier. Saving to D:\Backup for
            // dongle 1234 therefore writes D:\Backup\1234.g4d. It returns OnUserSave's result and
            // works in any state.
            this._G4DFolder = folder;
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._USERSAVE, eState));
            return this.OnUserSave();
        }

        public bool OpenFile(string fp)
        {
            //store file path
            this._G4DFolder = Path.GetDirectoryName(fp);
            this._G4DFile = Path.GetFileName(fp);

            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._USEROPENFILE, eState));
            // The new folder and file name stay stored even if the read fails. They remain in
            // G4DPath until SetDefaultG4DFilePath or another path change replaces them, while a
            // failed read leaves eState as it was.
            return this.OnUserOpenFile();
        }

        // bool returns false if an internal error occurs.
        // render error dialog screen with error message.
        public bool OnEvent(eRFSMEvent evt)
        {
            // Dispatches by event code, for callers that hold an eRFSMEvent rather than calling
            // Start, Next and the rest. ret stays true for every event except save and open file,
            // whose result it passes back. An event value with no case falls through and also
            // returns true.
            bool ret = true;
            Debug.WriteLine(String.Format("RFStateMachine::OnEvent {0}, Current State = {1}\r\n", evt, eState));
            switch (evt)
            {
                case eRFSMEvent._START:
                    this.OnStart();
                    break;
                case eRFSMEvent._DCONNECTED:
                    this.OnDConnected();
                    break;
                case eRFSMEvent._HCONNECTED:
                    this.OnHConnected();
                    break;
                case eRFSMEvent._CNXERROR:
                    this.OnCnxError();
                    break;
                case eRFSMEvent._RETRY:
                    this.OnRetry();
                    break;
                case eRFSMEvent._USERRETURN:
                    this.OnUserReturn();
                    break;
                case eRFSMEvent._USERNEXT:
                    this.OnUserNext();
                    break;
                case eRFSMEvent._USERSKIP:
                    this.OnUserSkip();
                    break;
                case eRFSMEvent._USERAPPLY:
                    this.OnUserApply();
                    break;
                case eRFSMEvent._USERSAVE:
                    ret = this.OnUserSave();
                    break;
                case eRFSMEvent._USEROPENFILE:
                    ret = this.OnUserOpenFile();
                    break;
                case eRFSMEvent._WRITECOMPLETE:
                    this.OnWriteComplete();
                    break;
                case eRFSMEvent._WRITEERROR:
                    this.OnWriteError();
                    break;
                case eRFSMEvent._END:
                    this.OnEnd();
                    break;
                case eRFSMEvent._FINISH:
                    this.OnFinish();
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Performs a full reset into _INITDCNX. eState is assigned before g4h.Connect, so any
        /// connection callback finds _INITDCNX and OnDConnected, OnHConnected or OnCnxError takes
        /// its first-connection branch.
        /// </summary>
        public void OnStart()
        {

            //reseting and returning to the very first state
            g4h.Initialize();

            Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._INITDCNX));
            eState = eRFState._INITDCNX;
            _DongleFinished = false;
            _FileSaved = false;

            // The state event is raised after Connect. If a connection callback runs during
            // Connect, listeners see that later state's event before this _INITDCNX one.
            g4h.Connect();

            //update frontend/host listener with our new state.
            OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._INITDCNX));
        }

        /// <summary>
        /// Returns to _NOTSTARTED without calling Connect, so no dongle callback changes the state
        /// until Start. Only DongleFinished and FileSaved are cleared here; DongleCfgChanged,
        /// HubMapChanged and the file path keep their values.
        /// </summary>
        public void OnEnd()
        {
            // Reset everything

            //reseting and returning to the very first state
            g4h.Initialize();

            Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._NOTSTARTED));
            eState = eRFState._NOTSTARTED;
            _DongleFinished = false;
            _FileSaved = false;

            //update frontend/host listener with our new state.
            OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._NOTSTARTED));
        }

        /// <summary>
        /// Handles a dongle, not a hub, becoming ready. A first connection chooses between the
        /// brand-new, no-file and preconfigured states, and a reconnection after a retry issues the
        /// failed write again. All other states ignore the callback.
        /// </summary>
        public void OnDConnected()
        {
            switch (eState)
            {
                case eRFState._NOTSTARTED:
                case eRFState._INITDCNX:
                    {
                        //no g4d changes to save yet.
                        this.SetDefaultG4DFilePath();

                        // A device id of 0xFF takes the brand-new path. The state is published
                        // as _DCONNECTED, InitBrandNewDongle then fills in defaults, and
                        // DongleCfgChanged is set true. Any other id sets it false and looks for a
                        // matching file.
                        if (g4h.rfcfg._device_id == 0xFF)
                        {
                            // The new-state event is raised before InitBrandNewDongle runs and
                            // before DongleCfgChanged is set. Listeners building text from rfcfg
                            // therefore see it as it was before the defaults were filled in.
                            Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._DCONNECTED));
                            eState = eRFState._DCONNECTED;
                            OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._DCONNECTED));

                            //set defaults; use wireless settings because we're connected wireless
                            g4h.rfcfg.InitBrandNewDongle();
                            this.DongleCfgChanged = true;
                        }
                        else
                        {
                            // For a dongle that already has a configuration, ReadCfgFile is tried
                            // at G4DPath. Just above, that path was set to the serial-number
                            // default, so SetDefaultG4DFilePath must stay ahead of this read.
                            this.DongleCfgChanged = false;

                            //is there a configuration file matching the given dongle's serial number?
                            if (!g4h.ReadCfgFile(this.G4DPath))
                            {
                                // Any false return from ReadCfgFile lands here. The instruction
                                // text then names the missing file, and Next, Skip or a successful
                                // OpenFile continue from this state.
                                Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._DPRECFG_NOFILE));
                                eState = eRFState._DPRECFG_NOFILE;
                                OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._DPRECFG_NOFILE));
                            }
                            else
                            {
                                // The file was read, so Next from _DPRECONFIGURED goes on to the
                                // apply step.
                                Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._DPRECONFIGURED));
                                eState = eRFState._DPRECONFIGURED;
                                OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._DPRECONFIGURED));
                            }
                        }
                    }
                    break;
                // A repeated dongle-ready callback in these states is ignored, so it does not
                // restart a step or start a write.
                case eRFState._DCONNECTED:
                case eRFState._DPRECFG_NOFILE:
                case eRFState._DPRECONFIGURED:
                case eRFState._WAITUSER_DRFG_NEXT:
                case eRFState._WAITUSER_DCFG_APPLY:
                case eRFState._SETDCFG:
                case eRFState._DCFG_DONE:
                    break;
                // Reconnected after a failed configuration write, reached through Retry from
                // _DCFG_ERROR. The write is sent again at once, and its result comes back through
                // OnWriteComplete or OnWriteError in _SETDCFG.
                case eRFState._DCFG_RETRY:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._SETDCFG));
                        eState = eRFState._SETDCFG;
                        g4h.ConfigureDongle();
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._SETDCFG));
                    }
                    break;
                // While waiting on the user or on a pending final write, a dongle callback changes
                // nothing.
                case eRFState._WAITUSER_HUBCFG_DONE:
                case eRFState._WAITUSER_FINISH:
                case eRFState._FINISHDCFG:
                case eRFState._FINISHDCFG_DONE:
                case eRFState._FINISHDCFG_SKIPPED:
                    break;

                // Reconnected for the final update. GenHubMap runs before ConfigureDongle, the
                // same order OnFinish and SetState use on entering _FINISHDCFG, and the result
                // arrives in _FINISHDCFG.
                case eRFState._FINISHDCFG_RETRYCNX:
                case eRFState._FINISHDCFG_HUB_IN_ERROR:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG));
                        eState = eRFState._FINISHDCFG;
                        g4h.rfcfg.GenHubMap();
                        g4h.ConfigureDongle();
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG));
                    }
                    break;
                // Same steps as the two cases above, reached through Retry from _FINISHDCFG_ERROR.
                case eRFState._FINISHDCFG_RETRYCFG:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG));
                        eState = eRFState._FINISHDCFG;
                        g4h.rfcfg.GenHubMap();
                        g4h.ConfigureDongle();
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG));
                    }
                    break;


                // Finished and error states ignore a dongle callback. The error states move on
                // through Retry, Skip or Start.
                case eRFState._FILESAVE_SKIPPED:
                case eRFState._FILESAVE_DONE:
                case eRFState._RFSM_DONE:
                case eRFState._ERROR_STATES:
                case eRFState._DCNX_ERROR:
                case eRFState._HUB_IN_ERROR:
                case eRFState._DCFG_ERROR:
                case eRFState._FINISHDCFG_ERROR:
                    break;
            }
        }

        /// <summary>
        /// Handles a hub rather than the dongle answering on the connection. On a first connection
        /// it enters _HUB_IN_ERROR, whose text asks for the dongle. During the retry states it
        /// closes and reconnects to wait for the dongle again, and other states ignore it.
        /// </summary>
        public void OnHConnected()
        {
            switch (eState)
            {
                case eRFState._NOTSTARTED:
                case eRFState._INITDCNX:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._HUB_IN_ERROR));
                        eState = eRFState._HUB_IN_ERROR;

                        // Initialize is called but not Connect. Nothing reconnects until Retry,
                        // which from _HUB_IN_ERROR connects and returns to _INITDCNX.
                        g4h.Initialize();

                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._HUB_IN_ERROR));///ERROR GRAPHIC
                    }
                    break;
                case eRFState._DCONNECTED:
                case eRFState._DPRECFG_NOFILE:
                case eRFState._DPRECONFIGURED:
                case eRFState._WAITUSER_DRFG_NEXT:
                case eRFState._WAITUSER_DCFG_APPLY:
                case eRFState._SETDCFG:
                case eRFState._DCFG_DONE:
                    break;
                // eState already equals _DCFG_RETRY here, so this case only closes and reconnects.
                // The machine keeps waiting in the same state until a dongle or error callback
                // arrives.
                case eRFState._DCFG_RETRY:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._DCFG_RETRY));
                        eState = eRFState._DCFG_RETRY;

                        g4h.Close();
                        g4h.Connect();
                        
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._DCFG_RETRY));
                    }
                    break;
                case eRFState._WAITUSER_HUBCFG_DONE:
                case eRFState._WAITUSER_FINISH:
                case eRFState._FINISHDCFG:
                case eRFState._FINISHDCFG_DONE:
                case eRFState._FINISHDCFG_SKIPPED:
                    break;
                // A hub during the final-update reconnection moves to _FINISHDCFG_HUB_IN_ERROR and
                // tries again at once with Close, Initialize and Connect. A later dongle callback
                // from that state goes to OnDConnected's case, which regenerates the hub map and
                // writes.
                case eRFState._FINISHDCFG_RETRYCNX:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG_HUB_IN_ERROR));
                        eState = eRFState._FINISHDCFG_HUB_IN_ERROR;
                        //reseting and returning to the very first state
                        g4h.Close();
                        g4h.Initialize();
                        g4h.Connect();

                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG_HUB_IN_ERROR));//ERROR GRAPHIC
                    }
                    break;
                // Same as the case above, but reached from the configuration-retry state of the
                // final update.
                case eRFState._FINISHDCFG_RETRYCFG:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG_HUB_IN_ERROR));
                        eState = eRFState._FINISHDCFG_HUB_IN_ERROR;
                        //reseting and returning to the very first state
                        g4h.Close();
                        g4h.Initialize();
                        g4h.Connect();

                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG_HUB_IN_ERROR));
                    }
                    break;
            }
        }

        /// <summary>
        /// Maps a failed connection by phase. Before the first connection, and during a
        /// configuration retry, it becomes _DCNX_ERROR and the connection is closed. During the
        /// final-update retries it becomes _FINISHDCFG_ERROR, and the connection is not closed
        /// here.
        /// </summary>
        public void OnCnxError()
        {
            switch (eState)
            {
                case eRFState._NOTSTARTED:
                case eRFState._INITDCNX:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._DCNX_ERROR));
                        eState = eRFState._DCNX_ERROR;
                        //reseting and returning to the very first state
                        g4h.Close();

                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._DCNX_ERROR));//ERROR GRAPHIC
                    }
                    break;
                // Steps that already have a working connection ignore a connection error.
                case eRFState._DCONNECTED:
                case eRFState._DPRECFG_NOFILE:
                case eRFState._DPRECONFIGURED:
                case eRFState._WAITUSER_DRFG_NEXT:
                case eRFState._WAITUSER_DCFG_APPLY:
                case eRFState._SETDCFG:
                case eRFState._DCFG_DONE:
                    break;
                case eRFState._DCFG_RETRY:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._DCNX_ERROR));
                        eState = eRFState._DCNX_ERROR;
                        g4h.Close();

                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._DCNX_ERROR));
                    }
                    break;
                case eRFState._WAITUSER_HUBCFG_DONE:
                case eRFState._WAITUSER_FINISH:
                case eRFState._FINISHDCFG:
                case eRFState._FINISHDCFG_DONE:
                case eRFState._FINISHDCFG_SKIPPED:
                    break;
                // An error during any final-update retry. Retry from _FINISHDCFG_ERROR closes and
                // reconnects into _FINISHDCFG_RETRYCFG, while Skip goes to _FINISHDCFG_SKIPPED.
                case eRFState._FINISHDCFG_RETRYCNX:
                case eRFState._FINISHDCFG_RETRYCFG:
                case eRFState._FINISHDCFG_HUB_IN_ERROR:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG_ERROR));
                        eState = eRFState._FINISHDCFG_ERROR;

                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG_ERROR));//ERROR GRAPHIC
                    }
                    break;
                // End and error states ignore a further connection error.
                case eRFState._FILESAVE_SKIPPED:
                case eRFState._FILESAVE_DONE:
                case eRFState._RFSM_DONE:
                case eRFState._ERROR_STATES:
                case eRFState._DCNX_ERROR:
                case eRFState._HUB_IN_ERROR:
                case eRFState._DCFG_ERROR:
                case eRFState._FINISHDCFG_ERROR:
                    break;
            }
        }

        public void OnRetry()
        {
            // Retry acts only in the four error states listed, and in any other state the call
            // does nothing. Each branch enters a state from which the next connection callback
            // resumes the right step.
            switch (eState)
            {
                case eRFState._DCNX_ERROR:
                case eRFState._HUB_IN_ERROR:
                    {
                        //go back to the beginning.
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._INITDCNX));
                        // Back to the start with Connect only, without g4h.Initialize. Both
                        // completion flags are cleared as in OnStart.
                        eState = eRFState._INITDCNX;
                        _DongleFinished = false;
                        _FileSaved = false;

                        //soft HID RESET
                        g4h.Connect();

                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._INITDCNX));///ERROR GRAPHIC Retry
                    }
                    break;
                case eRFState._DCFG_ERROR:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._DCFG_RETRY));
                        // The configuration write failed, so close and reconnect. OnDConnected in
                        // _DCFG_RETRY then sends the configuration again, OnHConnected keeps
                        // waiting, and OnCnxError turns it into _DCNX_ERROR.
                        eState = eRFState._DCFG_RETRY;
                        //soft HID RESET
                        g4h.Close();
                        g4h.Connect();

                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._DCFG_RETRY));///ERROR GRAPHIC Retry
                    }
                    break;
                case eRFState._FINISHDCFG_ERROR:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG_RETRYCFG));
                        // The final update failed. Reconnect without Initialize; the next dongle
                        // callback regenerates the hub map and writes again.
                        eState = eRFState._FINISHDCFG_RETRYCFG;
                        g4h.Close();
                        g4h.Connect();

                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG_RETRYCFG));
                    }
                    break;
                case eRFState._FINISHDCFG_HUB_IN_ERROR:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG_RETRYCNX));
                        // A hub was seen during the final update. This branch also calls
                        // Initialize before Connect, matching the hub cases in OnHConnected.
                        eState = eRFState._FINISHDCFG_RETRYCNX;
                        g4h.Close();
                        g4h.Initialize();
                        g4h.Connect();

                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG_RETRYCNX));
                    }
                    break;
            }
        }


        public void OnUserNext()
        {
            // This switch is the Next button table. Connected or preconfigured states move to the
            // apply step, _DCFG_DONE moves to hub setup, and hub setup and the finish-phase states
            // move to _WAITUSER_FINISH. While a write or retry is pending (_SETDCFG, _DCFG_RETRY,
            // _FINISHDCFG), and in the end states, it does nothing, so a repeated click cannot
            // step past a pending write result.
            switch (eState)
            {
                case eRFState._DCONNECTED:
                case eRFState._DPRECONFIGURED:
                case eRFState._WAITUSER_DRFG_NEXT:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._WAITUSER_DCFG_APPLY));
                        eState = eRFState._WAITUSER_DCFG_APPLY;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._WAITUSER_DCFG_APPLY));
                    }
                    break;
                case eRFState._DPRECFG_NOFILE:
                    {
                        //no g4f was read.
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._DPRECONFIGURED));
                        // Goes to _DPRECONFIGURED rather than straight to the apply step, so a
                        // second Next is needed. OnUserOpenFile also calls this after a successful
                        // read, and from _DPRECFG_NOFILE that lands here.
                        eState = eRFState._DPRECONFIGURED;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._DPRECONFIGURED));
                    }
                    break;
                case eRFState._WAITUSER_DCFG_APPLY:
                case eRFState._SETDCFG:
                    break;
                case eRFState._DCFG_DONE:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._WAITUSER_HUBCFG_DONE));
                        eState = eRFState._WAITUSER_HUBCFG_DONE;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._WAITUSER_HUBCFG_DONE));
                    }
                    break;
                case eRFState._DCFG_RETRY:
                    break;
                // Hub setup moves forward to _WAITUSER_FINISH. Next after _FINISHDCFG_DONE or
                // _FINISHDCFG_SKIPPED also comes back there, where Finish can run the final update
                // again.
                case eRFState._WAITUSER_HUBCFG_DONE:
                case eRFState._WAITUSER_FINISH:
                case eRFState._FINISHDCFG_DONE:
                case eRFState._FINISHDCFG_SKIPPED:
                case eRFState._FINISHDCFG_RETRYCNX:
                case eRFState._FINISHDCFG_RETRYCFG:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._WAITUSER_FINISH));
                        eState = eRFState._WAITUSER_FINISH;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._WAITUSER_FINISH));

                    }
                    break;
                case eRFState._FINISHDCFG:
                    break;
                case eRFState._FILESAVE_SKIPPED:
                case eRFState._FILESAVE_DONE:
                case eRFState._RFSM_DONE:
                case eRFState._ERROR_STATES:
                    break;
            }
        }

        public void OnUserSkip()
        {
            // This switch is the Skip button table. Early and error states before hub setup jump
            // to _WAITUSER_HUBCFG_DONE without writing the dongle configuration, and later steps
            // each move one step forward. While a final write is pending in _FINISHDCFG, and in
            // the end states, nothing happens.
            switch (eState)
            {
                case eRFState._NOTSTARTED:
                case eRFState._INITDCNX:
                case eRFState._DCONNECTED:
                case eRFState._DPRECONFIGURED:
                case eRFState._WAITUSER_DRFG_NEXT:
                case eRFState._WAITUSER_DCFG_APPLY:
                case eRFState._SETDCFG:
                case eRFState._DCFG_DONE:
                case eRFState._DCFG_RETRY:
                case eRFState._DCNX_ERROR:
                case eRFState._HUB_IN_ERROR:
                case eRFState._DCFG_ERROR:
                    {
                        //Skip
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._WAITUSER_HUBCFG_DONE));
                        eState = eRFState._WAITUSER_HUBCFG_DONE;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._WAITUSER_HUBCFG_DONE));
                    }
                    break;
                case eRFState._DPRECFG_NOFILE:
                    {
                        //skip is like next
                        this.SetDefaultG4DFilePath();
                        // Runs after the folder and file name were reset to the serial-number
                        // default, which replaces any path a failed OpenFile left behind. It then
                        // behaves like Next and reaches _DPRECONFIGURED.
                        this.OnUserNext();
                    }
                    break;
                case eRFState._WAITUSER_HUBCFG_DONE:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._WAITUSER_FINISH));
                        eState = eRFState._WAITUSER_FINISH;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._WAITUSER_FINISH));
                    }
                    break;
                case eRFState._WAITUSER_FINISH:
                // Skipping the final update leaves _DongleFinished false. A later save then
                // reaches _FILESAVE_DONE but not _RFSM_DONE, and from there Finish can still run
                // the update.
                case eRFState._FINISHDCFG_RETRYCNX:
                case eRFState._FINISHDCFG_RETRYCFG:
                case eRFState._FINISHDCFG_ERROR:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG_SKIPPED));
                        eState = eRFState._FINISHDCFG_SKIPPED;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG_SKIPPED));

                    }
                    break;
                case eRFState._FINISHDCFG:
                    break;
                case eRFState._FINISHDCFG_DONE:
                // Skipping the save leaves _FileSaved false, so the run stops in _FILESAVE_SKIPPED
                // rather than _RFSM_DONE, and OnFinish ignores that state.
                case eRFState._FINISHDCFG_SKIPPED:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FILESAVE_SKIPPED));
                        eState = eRFState._FILESAVE_SKIPPED;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FILESAVE_SKIPPED));
                    }
                    break;
                case eRFState._FILESAVE_SKIPPED:
                case eRFState._FILESAVE_DONE:
                case eRFState._RFSM_DONE:
                case eRFState._ERROR_STATES:
                    break;
            }
        }


        // Acts like the ESC button except in one UI state
        public void OnUserReturn()
        {
            // Both hub-setup waiting states go back to the apply step so the dongle configuration
            // can be written again. The file path and the completion flags are left unchanged.
            switch (eState)
            {
                case eRFState._WAITUSER_HUBCFG_DONE:
                    Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._WAITUSER_DCFG_APPLY));
                    eState = eRFState._WAITUSER_DCFG_APPLY;
                    OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._WAITUSER_DCFG_APPLY));
                    break;

                case eRFState._WAITUSER_FINISH: 
                    Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._WAITUSER_DCFG_APPLY));
                    eState = eRFState._WAITUSER_DCFG_APPLY;
                    OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._WAITUSER_DCFG_APPLY));
                    break;

                // Every other state ignores Return.
                case eRFState._NOTSTARTED:
                case eRFState._INITDCNX:
                case eRFState._DCONNECTED:
                case eRFState._DPRECFG_NOFILE:
                case eRFState._DPRECONFIGURED:
                case eRFState._WAITUSER_DRFG_NEXT:
                case eRFState._WAITUSER_DCFG_APPLY:
                case eRFState._SETDCFG:
                case eRFState._DCFG_DONE:
                case eRFState._DCFG_RETRY:
                case eRFState._DCNX_ERROR:
                case eRFState._HUB_IN_ERROR:
                case eRFState._DCFG_ERROR:
                case eRFState._FINISHDCFG:
                case eRFState._FINISHDCFG_DONE:
                case eRFState._FINISHDCFG_SKIPPED:
                case eRFState._FINISHDCFG_RETRYCNX:
                case eRFState._FINISHDCFG_RETRYCFG:
                case eRFState._FINISHDCFG_ERROR:
                case eRFState._FILESAVE_SKIPPED:
                case eRFState._FILESAVE_DONE:
                case eRFState._RFSM_DONE:
                case eRFState._ERROR_STATES:
                    break;
            }
        }

        // whenever the user says "apply" they always mean apply to dongle (not save to a file)
        // for HID overlapped reads, whenever an action occurs, the read must first successfully
        // complete before the write can occur, then wait for the next write to complete before updating state
        // Possible hang condition: if the dongle NEVER replies to our write or reads, we would remain in the 
        // current state until the cable is unplugged.
        public void OnUserApply()
        {
            // in either of these two states we send our version of the dongle out to 
            // the dongle (and write it to permanent storage on the dongle).
            switch (eState)
            {
                // _DCFG_ERROR is accepted too, so Apply after a failed write sends the
                // configuration again over the current connection. Retry, by contrast, closes and
                // reconnects first.
                case eRFState._WAITUSER_DCFG_APPLY:
                case eRFState._DCFG_ERROR:
                    {
                        // write dongle
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._SETDCFG));
                        // eState is set to _SETDCFG before ConfigureDongle, so a write callback,
                        // even one raised during the call, finds _SETDCFG and is handled by
                        // OnWriteComplete or OnWriteError.
                        eState = eRFState._SETDCFG;
                        g4h.ConfigureDongle();
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._SETDCFG));
                    }
                    break;
                // Every other state, including _SETDCFG while a write is pending, ignores Apply,
                // so a second click cannot start a second write.
                case eRFState._NOTSTARTED:
                case eRFState._INITDCNX:
                case eRFState._DCONNECTED:
                case eRFState._DPRECFG_NOFILE:
                case eRFState._DPRECONFIGURED:
                case eRFState._WAITUSER_DRFG_NEXT:
                case eRFState._SETDCFG:
                case eRFState._DCFG_DONE:
                case eRFState._DCFG_RETRY:
                case eRFState._DCNX_ERROR:
                case eRFState._HUB_IN_ERROR:
                case eRFState._WAITUSER_HUBCFG_DONE:
                case eRFState._WAITUSER_FINISH:
                case eRFState._FINISHDCFG:
                case eRFState._FINISHDCFG_DONE:
                case eRFState._FINISHDCFG_SKIPPED:
                case eRFState._FINISHDCFG_RETRYCNX:
                case eRFState._FINISHDCFG_RETRYCFG:
                case eRFState._FINISHDCFG_HUB_IN_ERROR:
                case eRFState._FINISHDCFG_ERROR:
                case eRFState._FILESAVE_SKIPPED:
                case eRFState._FILESAVE_DONE:
                case eRFState._RFSM_DONE:
                case eRFState._ERROR_STATES:            
                    break;
            }
        }

        public void OnWriteComplete()
        {
            // Only the two writing states react; a completion arriving in any other state is
            // ignored.
            switch (eState)
            {
                case eRFState._SETDCFG:
                    {
                        //write operation to configure the dongle with new values successfull
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._DCFG_DONE));
                        eState = eRFState._DCFG_DONE;
                        // Marks that a configuration write succeeded in this run, replacing the
                        // false that OnDConnected set for a preconfigured dongle.
                        _DongleCfgChanged = true;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._DCFG_DONE));
                    }
                    break;
                case eRFState._FINISHDCFG:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG_DONE));
                        eState = eRFState._FINISHDCFG_DONE;
                        // Set before the check below, so a save that follows later sees the final
                        // write as done and can end the run itself.
                        _DongleFinished = true;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG_DONE));

                        // Mirrors the check in OnUserSave: whichever of the final write and the
                        // save completes second ends the run. For example, after Save first
                        // reaches _FILESAVE_DONE with _FileSaved true, Finish writes, and this
                        // branch closes g4h and raises a second event, for _RFSM_DONE.
                        if (_FileSaved == true)
                        {
                            //the only way to get to this state is to save the file.
                            Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._RFSM_DONE));
                            eState = eRFState._RFSM_DONE;
                            g4h.Close();
                            OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._RFSM_DONE));
                        }
                    }
                    break;
            }
        }

        public void OnWriteError()
        {
            // Maps a failed write to the error state for its phase: _DCFG_ERROR, which Retry or
            // Apply can leave, and _FINISHDCFG_ERROR, which Retry or Skip can leave. Other states
            // ignore the error, and no connection is closed here.
            switch (eState)
            {
                case eRFState._SETDCFG:
                    {
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._DCFG_ERROR));
                        eState = eRFState._DCFG_ERROR;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._DCFG_ERROR));

                    }
                    break;
                case eRFState._FINISHDCFG:
                    {
                        //write operation to finish configuring the dongle with hub ids unsuccessfull
                        Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG_ERROR));
                        eState = eRFState._FINISHDCFG_ERROR;
                        OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG_ERROR));

                    }
                    break;
            }
        }

        public void OnFinish()
        {
            // Starts the final update that writes the hub map to the dongle. It is accepted from
            // _WAITUSER_FINISH, after a skipped update, while waiting to reconnect, and after a
            // save, so the update can come before or after the file is written.
            switch (eState)
            {
                case eRFState._WAITUSER_FINISH:
                case eRFState._FINISHDCFG_SKIPPED:
                case eRFState._FINISHDCFG_RETRYCNX:
                case eRFState._FILESAVE_DONE:
                    {
                        // TestConnection decides between writing now and reconnecting. If the
                        // dongle answers, the hub map is regenerated and ConfigureDongle starts,
                        // and the result returns through OnWriteComplete or OnWriteError in
                        // _FINISHDCFG.
                        if (g4h.TestConnection() == true)//wait for dongle to reply
                        {
                            Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG));
                            eState = eRFState._FINISHDCFG;
                            g4h.rfcfg.GenHubMap();
                            g4h.ConfigureDongle();
                            OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG));
                        }
                        else
                        {
                            // No answer: close, reinitialize and reconnect in
                            // _FINISHDCFG_RETRYCNX. A dongle callback then writes through
                            // OnDConnected, a hub callback goes to _FINISHDCFG_HUB_IN_ERROR, and
                            // pressing Finish again tests once more.
                            Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FINISHDCFG_RETRYCNX));
                            eState = eRFState._FINISHDCFG_RETRYCNX;
                            g4h.Close();
                            g4h.Initialize();
                            g4h.Connect();
                            OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FINISHDCFG_RETRYCNX));
                        }
                    }
                    break;
                // Ignored while a write is pending, after success, during the configuration retry
                // and after the save was skipped; unlisted states are ignored as well.
                case eRFState._FINISHDCFG:
                case eRFState._FINISHDCFG_DONE:
                case eRFState._FINISHDCFG_RETRYCFG:
                case eRFState._FILESAVE_SKIPPED:
                    break;
            }
        }


        public bool OnUserSave()
        {
            // Writes the configuration to G4DPath whatever the current state. On failure it leaves
            // eState and _FileSaved unchanged and returns false. On success it enters
            // _FILESAVE_DONE, and if the final dongle write already succeeded it closes the
            // connection and finishes in _RFSM_DONE.
            if (!g4h.WriteCfgFile(this.G4DPath))//write failed
            {
                //bad, or error writing the file
                OnRFSMErrorEvent(new RFSMErrorEventArgs(g4h.ErrorMsg, String.Format("Error Writing {0}", this.G4DPath), eState));
                return false;
            }
            else//write succeeded
            {
                //update states
                Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._FILESAVE_DONE));
                eState = eRFState._FILESAVE_DONE;
                _FileSaved = true;

                OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._FILESAVE_DONE));
                //the only way we can end up here is to save the file, if we've reached the end, we can stop now.
                if (_DongleFinished == true)
                {
                    Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eRFState._RFSM_DONE));
                    eState = eRFState._RFSM_DONE;
                    g4h.Close();
                    OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eRFState._RFSM_DONE));
                }
            }
            return true;
        }

        public bool OnUserOpenFile()
        {
            // A failed read raises OnRFSMErrorEvent and returns false with the state unchanged. A
            // successful read calls OnUserNext, so the effect depends on the state:
            // _DPRECFG_NOFILE reaches _DPRECONFIGURED, _DCONNECTED or _DPRECONFIGURED go to the
            // apply step, and states where Next does nothing stay where they are.
            if (!g4h.ReadCfgFile(this.G4DPath))
            {
                //bad, or error reading the file
                OnRFSMErrorEvent(new RFSMErrorEventArgs(g4h.ErrorMsg, String.Format("Error Reading {0}", this.G4DPath), eState));
                return false;
            }
            else
            {
                OnUserNext();
                return true;
            }
        }

        // Raise events to notify front-end (user interface) - or possibly Win32 API clients
        // This method was added for debug purpose (to test set individual states randomly)
        public void SetState(eRFState eNew)
        {
            // Forces any state without checking the current one. eState is assigned first, so the
            // strings in the final event describe the new state; the switch then repeats the side
            // effects the normal handlers perform on entering it. Here _FILESAVE_DONE does not
            // check _DongleFinished and _FINISHDCFG_DONE does not check _FileSaved, so neither
            // moves on to _RFSM_DONE.
            Debug.WriteLine(String.Format("RFStateMachine::SetState {0}", eNew));
            eState = eNew;

            switch (eNew)
            {
                case eRFState._NOTSTARTED:
                    {
                        _DongleFinished = false;
                        _FileSaved = false;
                        g4h.Initialize();
                    }
                    break;
                case eRFState._INITDCNX:
                    {
                        _DongleFinished = false;
                        _FileSaved = false;
                        g4h.Connect();
                    }
                    break;
                case eRFState._DCONNECTED:
                    break;
                case eRFState._DPRECFG_NOFILE:
                    break;
                case eRFState._DPRECONFIGURED:
                    break;
                case eRFState._WAITUSER_DRFG_NEXT: break;
                case eRFState._WAITUSER_DCFG_APPLY:
                    break;
                // Entering _SETDCFG or _FINISHDCFG this way starts a real write, so the next write
                // callback is handled just as after the normal transitions.
                case eRFState._SETDCFG:
                    g4h.ConfigureDongle();
                    break;
                case eRFState._DCFG_DONE:
                    _DongleCfgChanged = true;
                    break;
                case eRFState._DCFG_RETRY:
                    g4h.Close();
                    g4h.Connect();
                    break;
                case eRFState._WAITUSER_HUBCFG_DONE:
                case eRFState._WAITUSER_FINISH:
                    break;
                case eRFState._FINISHDCFG:
                    {
                        g4h.rfcfg.GenHubMap();
                        g4h.ConfigureDongle();
                    }
                    break;
                case eRFState._FINISHDCFG_DONE:
                    {
                        _DongleFinished = true;
                    }
                    break;
                case eRFState._FINISHDCFG_SKIPPED:
                    break;
                // Entering either reconnect state closes, reinitializes and reconnects, as
                // OnFinish and OnRetry do.
                case eRFState._FINISHDCFG_RETRYCNX:
                case eRFState._FINISHDCFG_HUB_IN_ERROR:
                    {
                        g4h.Close();
                        g4h.Initialize();
                        g4h.Connect();
                    }
                    break;
                case eRFState._FINISHDCFG_RETRYCFG:
                    {
                        g4h.Close();
                        g4h.Connect();
                    }
                    break;
                case eRFState._FILESAVE_SKIPPED: break;
                case eRFState._FILESAVE_DONE: _FileSaved = true; break;
                case eRFState._RFSM_DONE: 
                    g4h.Close(); break;
                case eRFState._ERROR_STATES: break;
                case eRFState._DCNX_ERROR: 
                    g4h.Close(); break;
                case eRFState._HUB_IN_ERROR: g4h.Initialize(); break;
                case eRFState._DCFG_ERROR: break;
                case eRFState._FINISHDCFG_ERROR: break;
            }

            //update frontend/host listener with our new state.
            OnNewStateEvent(new NewStateEventArgs(StateDisplayStr(), StateInstruxStr(), eNew));
        }


        public String StateDisplayStr()
        {
            // Gives the heading text for the current eState, not for the state named in an event.
            // That is why handlers assign eState before raising OnNewStateEvent. _ERROR_STATES and
            // any value not listed fall through to Unknown State.
            switch (eState)
            {

                case eRFState._NOTSTARTED:
                    return "G4 System RF Setup Not Started";
                case eRFState._INITDCNX:
                    return "Searching for RF Dongle..";
                /** The Dongle is connected. **/
                case eRFState._DCONNECTED:
                case eRFState._DPRECFG_NOFILE:
                case eRFState._DPRECONFIGURED:
                case eRFState._WAITUSER_DRFG_NEXT:
                case eRFState._WAITUSER_DCFG_APPLY:
                    return "RF Dongle Connected: Serial Num " + g4h.rfcfg.SNum;
                case eRFState._SETDCFG:
                    return "Configuring Dongle..";
                case eRFState._DCFG_DONE:
                    return "Dongle Configured Successfully.";
                case eRFState._DCFG_RETRY:
                case eRFState._FINISHDCFG_RETRYCNX:
                case eRFState._FINISHDCFG_RETRYCFG:
                    return "Reconnecting to Dongle..";
                case eRFState._WAITUSER_HUBCFG_DONE:
                    return "eRFState::_WAITUSER_HUBCFG_DONE";
                case eRFState._WAITUSER_FINISH:
                {
                    // Returns the live connection text, so each call in this state tests the
                    // connection through g4h.
                    return DongleConnectionStateStr();
                }
                case eRFState._FINISHDCFG:
                    return "Updating Dongle Configuration..";
                case eRFState._FINISHDCFG_DONE:
                    return "Dongle Updated Successfully.";
                case eRFState._FINISHDCFG_SKIPPED:
                    return "Step 5: Dongle Not Updated.";
                case eRFState._FILESAVE_SKIPPED:
                    return "Step 6: Configuration file " + this.G4DFile + " Not Saved.";
                case eRFState._FILESAVE_DONE:
                    return this.G4DPath + " Saved.";
                case eRFState._RFSM_DONE:
                    return "G4 System Setup is Complete!";
                case eRFState._ERROR_STATES: break;
                case eRFState._DCNX_ERROR:
                    return "Error Connecting to RF Dongle..";
                case eRFState._HUB_IN_ERROR:
                case eRFState._FINISHDCFG_HUB_IN_ERROR:
                    return "G4 Hub Detected.  Please plug in RF Dongle.";
                case eRFState._DCFG_ERROR:
                    return "Dongle Configuration Failed.";
                case eRFState._FINISHDCFG_ERROR:
                    return "Dongle Update Failed.";
            }
            return "Unknown State";
        }
        public String StateInstruxStr()
        {
            // Gives the instruction text for the current state. Listeners must accept null,
            // returned for _SETDCFG, _DCFG_RETRY and _FINISHDCFG while an operation runs. They
            // must also accept an empty string, returned for several waiting and end states,
            // through the final return for _DCFG_ERROR, _FINISHDCFG_ERROR and _ERROR_STATES, and
            // for any value not listed.
            switch (eState)
            {
                case eRFState._NOTSTARTED:
                case eRFState._INITDCNX:
                case eRFState._DCNX_ERROR:
                case eRFState._HUB_IN_ERROR:
                    return "Step 1: Plug in RF Dongle";
                case eRFState._DCONNECTED:
                case eRFState._DPRECONFIGURED:
                case eRFState._WAITUSER_DRFG_NEXT:
                    return "Step 2: Select the RF Channel Group for this Dongle.";
                case eRFState._DPRECFG_NOFILE:
                    // Uses the serial number and file name current at call time; with the default
                    // path for serial 1234 the file part reads 1234.g4d.
                    return string.Format("RF Dongle Serial Num {0}\r\nThis dongle has been configured before, but \r\nmatching dongle configuration file\r\n{1} cannot be found.", g4h.rfcfg.SNum, this.G4DFile);
                case eRFState._WAITUSER_DCFG_APPLY:
                    return "Step 3: When Ready, Program this Dongle Configuration. ";
                case eRFState._SETDCFG:
                //started writing dongle
                case eRFState._DCFG_RETRY:
                    return null;
                case eRFState._DCFG_DONE:
                    return "Step 4: When Ready, Continue to Hub Setup.";
                case eRFState._WAITUSER_HUBCFG_DONE:
                    return "";
                case eRFState._WAITUSER_FINISH:
                    return "Step 5: When Ready, Update Dongle with new Hub IDs.";
                case eRFState._FINISHDCFG:
                    return null;
                case eRFState._FINISHDCFG_DONE:
                case eRFState._FINISHDCFG_SKIPPED:
                    return "Step 6: Save G4 Configuration to file\r\n" + this.G4DFile;
                case eRFState._FINISHDCFG_RETRYCNX:
                    return "Please Plug in Dongle for update.";
                case eRFState._FINISHDCFG_RETRYCFG:
                    return "";
                case eRFState._FILESAVE_SKIPPED:
                    return "_FILESAVE_SKIPPED instrux";
                case eRFState._FILESAVE_DONE:
                    return "";
                case eRFState._RFSM_DONE:
                    return "";
                case eRFState._ERROR_STATES:
                    break;
                case eRFState._DCFG_ERROR:
                    break;
                case eRFState._FINISHDCFG_ERROR:
                    break;
                case eRFState._FINISHDCFG_HUB_IN_ERROR:
                    return "Plug in RF Dongle";


            }
            return "";
        }
        #endregion

        protected virtual void Dispose(bool disposing)
        {
            // Releases the connection object only when called from Dispose(); the event
            // subscriptions made in the constructor are not removed here.
            if (disposing)
            {
                g4h.Dispose();
            }
        }

        public void Dispose()
        {
            // Standard dispose pattern: disposes g4h and tells the runtime to skip finalization
            // for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
