/*
 * Drives the USB setup of one G4 hub at a time through a state machine kept in eState. Connection
 * and write events from the G4DongleCnx built in the constructor, and user commands from the
 * forms, enter through public wrappers that log and call the On* handlers. Each handler checks the
 * current state, opens, closes or writes on the connection, and moves to a new state; every
 * transition raises OnNewStateEvent with heading and instruction text computed from the new state.
 * A hub that finishes configuration is moved into the joined list of the RFStateMachine in pDSM,
 * which must be assigned before a hub is connected or applied. Defining DEBUG here keeps this
 * file's Debug.Write calls compiled in for any build.
 */
#define DEBUG

using System;
using System.Diagnostics;

namespace RFeratorCPPWF
{
	//
	// This State Machine Class handles the State Machine for configuring new G4 hubs over USB.
	//
	public class HubCfgStateMachine : System.IDisposable
	{
		/// <summary>
		/// Current state. Every transition writes it before the event args are built, because
		/// StateDisplayStr and StateInstruxStr read this field rather than taking the state as a
		/// parameter.
		/// </summary>
		private eHCState eState;
		/// <summary>
		/// Connection to the hub being configured. Its four events are wired once in the
		/// constructor, so it is reset with Initialize or Close rather than replaced.
		/// </summary>
		public readonly G4DongleCnx g4h;
		/// <summary>
		/// Owning state machine. Its rfcfg supplies the settings copied into each hub and receives
		/// the finished hub, and it is dereferenced on the _HCONNECTED, _SETHCFG and _HCFG_DONE
		/// paths, so it must be set first.
		/// </summary>
		public RFStateMachine pDSM;
		/// <summary>
		/// Hub targeted by the current configuration. It is cleared on start, end and reset, chosen
		/// in SetState(_HCONNECTED) or SelectHub, and must be non-null before any configure step.
		/// </summary>
		public JoinedHub hub;
	
		public event NewStateEventHandlerHC OnNewStateEvent;

		/// <summary>
		/// Returns the one-based hub number shown to the user: hub.ID 0 gives "1", and since the
		/// addition is done in int, ID 255 gives "256". Returns an empty string when no hub is
		/// chosen.
		/// </summary>
		public string HubIDString()
		{
			if (this.hub != null)
				return (this.hub.ID + 1).ToString();
			else
				return "";
		}

		public string HubSNUMString()
		{
			return this.g4h.rfcfg.SNum;
		}

		/// <summary>
		/// Subscribes to the connection's events before any call can start a connection, so no
		/// ready or error event is missed.
		/// </summary>
		public HubCfgStateMachine()
		{
			this.g4h = new G4DongleCnx();
			this.g4h.OnCnxEvent += new CnxEventHandler(this.CnxReady);
			this.g4h.OnCnxError += new CnxErrorEventHandler(this.CnxError);
			this.g4h.OnWriteComplete += new WriteEventHandler(this.WriteComplete);
			this.g4h.OnWriteError += new WriteErrorEventHandler(this.WriteError);
		}

		//
		// Public Methods, mostly called by high-level user commands.
		//
		// Initialize() resets the downloader and sets states to their start states.
		public void Initialize()
		{
			// Leaves eState unchanged, unlike OnStart, which also sets _INITHCNX and reconnects.
			this.g4h.Initialize();
			this.hub = null;
		}

		// CnxReady(), CnxError(), WriteComplete() and WriteError are called as events
		// happen on the data stream.
		public void CnxReady()
		{
			Debug.WriteLine("HubCfgStateMachine::CnxReady()\r\n");
			// A nonzero _direct2hub means the hub itself answered. Zero means only the custom
			// dongle did, which is handled as the dongle-alone case.
			if (this.g4h.rfcfg._direct2hub != 0)
			{
				System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._HCONNECTED, this.eState));
				this.OnHConnected();
			}
			else
			{
				System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._DCONNECTED, this.eState));
				this.OnDConnected();
			}
		}

		public void CnxError()
		{
			Debug.WriteLine("HubCfgStateMachine::CnxError()\r\n");
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._CNXERROR, this.eState));
			this.OnCnxError();
		}

		//
		// If at any point teh user unplugs the G4 hub the connection it shows up as an error.
		// We want to ignore that, so we rely on the user to unplug it and we just look
		// for that to happen.
		//
		public void WriteComplete()
		{
			Debug.WriteLine("HubCfgStateMachine::WriteReady()\r\n");
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._WRITECOMPLETE, this.eState));
			// A write completion in any other state is ignored. Only an active configure becomes
			// done, and SetState then records the hub as joined.
			if( this.eState == eHCState._SETHCFG)
				this.SetState( eHCState._HCFG_DONE);
		}

		public void WriteError()
		{
			Debug.WriteLine("HubCfgStateMachine::WriteError()\r\n");
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._WRITEERROR, this.eState));
			this.OnWriteError();
		}

		//
		// User events from the CS Forms.
		//
		// Start()
		// Retry()
		// Next()	- Skip this hub and move on to the next
		// Apply()	- Apply hub config (main routine) Hub Config done.
		// Restart()
		// End()
		//
		public void Start()
		{
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._START, this.eState));
			this.OnStart();
		}

		public bool Retry()
		{
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._RETRY, this.eState));
			return this.OnUserRetry();
		}

		public bool Next()
		{
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._USERNEXT, this.eState));
			return this.OnUserNext();
		}

		public bool Skip()
		{
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._USERSKIP, this.eState));
			return this.OnUserSkip();
		}

		public bool SelectHub(JoinedHub jh)
		{
			// The hub is stored even when the apply is refused because the state is not
			// _HCONNECTED or _WAITUSER_HCFG_APPLY, so a later apply or retry uses it.
			this.hub = jh;
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._USERAPPLY, this.eState));
			return this.OnUserApply();
		}

		public bool Apply()
		{
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._USERAPPLY, this.eState));
			return this.OnUserApply();
		}

		/// <summary>
		/// Behaves exactly like Start.
		/// </summary>
		public void Restart()
		{
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._START, this.eState));
			this.OnStart();
		}

		public void End()
		{
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", eRFSMEvent._END, this.eState));
			this.OnEnd();
		}

		/// <summary>
		/// Dispatches an event code to the same handlers the wrappers use. It returns false only
		/// when a user retry, next, skip or apply is refused in the current state, and true for
		/// codes that have no handler here.
		/// </summary>
		public bool OnEvent(eRFSMEvent evt)
		{
			System.Diagnostics.Debug.WriteLine(string.Format("HubCfgStateMachine::OnEvent {0}, Current State = {1}\r\n", evt, this.eState));
			bool flag = true;
			switch (evt)
			{
				case eRFSMEvent._START: this.OnStart(); break;
				case eRFSMEvent._DCONNECTED: this.OnDConnected(); break;
				case eRFSMEvent._HCONNECTED: this.OnHConnected(); break;
				case eRFSMEvent._CNXERROR: this.OnCnxError(); break;
				case eRFSMEvent._RETRY: flag = this.OnUserRetry(); break;
				case eRFSMEvent._USERRETURN: break;
				case eRFSMEvent._USERNEXT: flag = this.OnUserNext(); break;
				case eRFSMEvent._USERSKIP: flag = this.OnUserSkip(); break;
				case eRFSMEvent._USERAPPLY: flag = this.OnUserApply(); break;
				case eRFSMEvent._USERSAVE: break;
				case eRFSMEvent._USEROPENFILE: break;
				case eRFSMEvent._WRITECOMPLETE: if (this.eState == eHCState._SETHCFG) this.SetState(eHCState._HCFG_DONE); break;
				case eRFSMEvent._WRITEERROR: this.OnWriteError(); break;
				case eRFSMEvent._END: this.OnEnd(); break;
				default: break;
			}
			return flag;
		}

		//
		// Private implementation from here on
		//
		// User Events:
		//
		// OnStart()
		//
		public void OnStart()
		{
			// Resets the connection and forgets the hub before connecting, so a restart in the
			// middle of configuration returns to the first-hub prompt.
			this.g4h.Initialize();
			this.hub = null;

			Debug.Write("HubCfgStateMachine::SetState ");
			Debug.WriteLine(eHCState._INITHCNX);
			// The state is set before the event args are built because the strings read eState.
			this.eState = eHCState._INITHCNX;

			this.g4h.ConnectHub();

			NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._INITHCNX);

			// Copying the delegate to a local keeps it from becoming null between the check and
			// the call if a subscriber detaches.
			NewStateEventHandlerHC handler = this.OnNewStateEvent;
			if (handler != null)
				handler(eArgs);
		}

		/// <summary>
		/// Shows the skip state, whose instruction asks whether more hubs remain. Unlike
		/// OnUserSkip, it also resets the connection and drops the hub.
		/// </summary>
		public void OnEnd()
		{
			this.g4h.Initialize();
			this.hub = null;

			Debug.Write("HubCfgStateMachine::SetState ");
			Debug.WriteLine(eHCState._HCNX_SKIP);
			this.eState = eHCState._HCNX_SKIP;

			NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._HCNX_SKIP);

			NewStateEventHandlerHC handler = this.OnNewStateEvent;
			if (handler != null)
				handler(eArgs);
		}

		public void OnHConnected()
		{
			switch (this.eState)
			{
				// A hub found while searching goes through SetState so the target hub is picked
				// from pDSM.
				case eHCState._NOTSTARTED:
				case eHCState._INITHCNX:
				case eHCState._NEXTHCNX:
					{
						this.SetState(eHCState._HCONNECTED);
						break;
					}
				// After a failed write the retry reconnects. When the hub answers, the
				// configuration is written again to the same hub without asking the user.
				case eHCState._HCFG_RETRY:
					{
						// If we're here, we are fine, nothing else needs to be done other than config the hub.
						Debug.Write("HubCfgStateMachine::SetState ");
						Debug.WriteLine(eHCState._SETHCFG);
						this.eState = eHCState._SETHCFG;

						// initHub takes the index by ref, so it is copied to a local first; any
						// change initHub makes to it does not reach hub.ID.
						byte hubIndex = this.hub.ID;
						this.g4h.rfcfg.initHub( ref hubIndex, this.pDSM.g4h.rfcfg);
						this.g4h.ConfigureHub();

						NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._SETHCFG);
						NewStateEventHandlerHC handler = this.OnNewStateEvent;
						if (handler != null)
							handler(eArgs);
						break;
					}
				// A hub appearing in any other state, such as while configuring or waiting for
				// unplug, is not used. Instead the connection is reset and the hub forgotten.
				default: this.g4h.Initialize(); this.hub = null; break;
			}
		}


		public void OnDConnected()
		{
			switch (this.eState)
			{
				// Only the dongle answered during the first search. The user is told to attach the
				// hub, and the connection stays closed until Retry.
				case eHCState._NOTSTARTED:
				case eHCState._INITHCNX:
					{
						// If we're here, we have the custom dongle plugged in sttiling by itself instead of the hub.
						// The user needs to connect the hub to the dongle.
						Debug.Write("HubCfgStateMachine::SetState ");
						Debug.WriteLine(eHCState._DGL_IN_ERROR);
						this.eState = eHCState._DGL_IN_ERROR;
						this.g4h.Close();

						NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._DGL_IN_ERROR);
						NewStateEventHandlerHC handler = this.OnNewStateEvent;
						if (handler != null)
							handler(eArgs);
						break;
					}
				// During a retry the dongle can answer before the hub does, so the connection is
				// closed and reopened while staying in _HCFG_RETRY.
				case eHCState._HCFG_RETRY:
					{
						// Reconnect to this hub.
						Debug.Write("HubCfgStateMachine::SetState ");
						Debug.WriteLine(eHCState._HCFG_RETRY);
						this.eState = eHCState._HCFG_RETRY;
						this.g4h.Close();
						this.g4h.ConnectHub();

						NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._HCFG_RETRY);
						NewStateEventHandlerHC handler = this.OnNewStateEvent;
						if (handler != null)
							handler(eArgs);
						break;
					}
				// In other states a dongle-only connection is ignored and the connection is left
				// as it is.
				default: break;
			}
		}

		public void OnCnxError()
		{
			switch(this.eState)
			{
				// A failed connection while searching or retrying closes the connection and waits
				// for the user's Retry.
				case eHCState._NOTSTARTED:
				case eHCState._INITHCNX:
				case eHCState._NEXTHCNX:
				{
					Debug.Write("HubCfgStateMachine::SetState ");
					Debug.WriteLine(eHCState._HCNX_ERROR);
					this.eState = eHCState._HCNX_ERROR;
					this.g4h.Close();

					NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._HCNX_ERROR);
					NewStateEventHandlerHC handler = this.OnNewStateEvent;
					if (handler != null)
						handler(eArgs);
					break;
				}
				case eHCState._HCFG_RETRY:
				{
					Debug.Write("HubCfgStateMachine::SetState ");
					Debug.WriteLine(eHCState._HCNX_ERROR);
					this.eState = eHCState._HCNX_ERROR;
					this.g4h.Close();

					NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._HCNX_ERROR);
					NewStateEventHandlerHC handler = this.OnNewStateEvent;
					if (handler != null)
						handler(eArgs);
					break;
				}
				// Connection errors in other states, such as after configuration while the hub is
				// being unplugged, change nothing.
				default: break;
			}
		}

		public bool OnUserRetry()
		{
			bool success = true;
			switch (this.eState)
			{
				// A connection error is retried as a fresh search with a full reset, keeping the
				// chosen hub.
				case eHCState._HCNX_ERROR:
				case eHCState._DGL_IN_ERROR:
				{
					Debug.Write("HubCfgStateMachine::SetState ");
					Debug.WriteLine(eHCState._NEXTHCNX);
					this.eState = eHCState._NEXTHCNX;

					this.g4h.Initialize();
					this.g4h.ConnectHub();

					NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._NEXTHCNX);
					NewStateEventHandlerHC handler = this.OnNewStateEvent;
					if (handler != null)
						handler(eArgs);
					break;
				}
				// A failed write keeps the hub and only reopens the connection; OnHConnected then
				// rewrites the configuration.
				case eHCState._HCFG_ERROR:
				{
					Debug.Write("HubCfgStateMachine::SetState ");
					Debug.WriteLine(eHCState._HCFG_RETRY);
					this.eState = eHCState._HCFG_RETRY;

					this.g4h.Close();
					this.g4h.ConnectHub();

					NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._HCFG_RETRY);
					NewStateEventHandlerHC handler = this.OnNewStateEvent;
					if (handler != null)
						handler(eArgs);
					break;
				}
				// Returns false so the caller knows Retry has no meaning in this state.
				default: success = false; break;
			}
			return success;
		}

		/// <summary>
		/// Accepted in every state, and leaves the connection and hub untouched.
		/// </summary>
		public bool OnUserSkip()
		{
			Debug.Write("HubCfgStateMachine::SetState ");
			Debug.WriteLine(eHCState._HCNX_SKIP);
			this.eState = eHCState._HCNX_SKIP;

			NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._HCNX_SKIP);
			NewStateEventHandlerHC handler = this.OnNewStateEvent;
			if (handler != null)
				handler(eArgs);
			return true;
		}

		public bool OnUserNext()
		{
			bool success = true;
			switch (this.eState)
			{
				// Skipping, or declining a connected hub, goes straight to searching for the next
				// hub.
				case eHCState._HCNX_SKIP:
				case eHCState._HCONNECTED:
				case eHCState._WAITUSER_HCFG_APPLY:
				{
					Debug.Write("HubCfgStateMachine::SetState ");
					Debug.WriteLine(eHCState._NEXTHCNX);
					this.eState = eHCState._NEXTHCNX;

					this.g4h.Initialize();
					this.g4h.ConnectHub();

					NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._NEXTHCNX);
					NewStateEventHandlerHC handler = this.OnNewStateEvent;
					if (handler != null)
						handler(eArgs);
					break;
				}
				case eHCState._WAIT_FOR_UNPLUG:
				case eHCState._WAITMORE_FOR_UNPLUG:
				{
					// TestConnection returning true means the configured hub is still plugged in,
					// so the user is asked again. Each further Next repeats this check until it
					// returns false.
					if (this.g4h.TestConnection())
					{
						Debug.Write("HubCfgStateMachine::SetState ");
						Debug.WriteLine(eHCState._WAITMORE_FOR_UNPLUG);
						this.eState = eHCState._WAITMORE_FOR_UNPLUG;
						NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._WAITMORE_FOR_UNPLUG);
						NewStateEventHandlerHC handler = this.OnNewStateEvent;
						if (handler != null)
							handler(eArgs);
						break;
					}
					Debug.Write("HubCfgStateMachine::SetState ");
					Debug.WriteLine(eHCState._NEXTHCNX);
					this.eState = eHCState._NEXTHCNX;

					this.g4h.Initialize();
					this.g4h.ConnectHub();

					NewStateEventArgsHC eArgs2 = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._NEXTHCNX);
					NewStateEventHandlerHC handler2 = this.OnNewStateEvent;
					if (handler2 != null)
						handler2(eArgs2);
					break;
				}
				// After a successful configuration, Next first checks that the hub is unplugged so
				// the next connection is not the same hub. If it is still connected the state
				// becomes _WAIT_FOR_UNPLUG; otherwise the search for the next hub starts.
				case eHCState._HCFG_DONE:
				{
					if (this.g4h.TestConnection())
					{
						Debug.Write("HubCfgStateMachine::SetState ");
						Debug.WriteLine(eHCState._WAIT_FOR_UNPLUG);
						this.eState = eHCState._WAIT_FOR_UNPLUG;
						NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._WAIT_FOR_UNPLUG);
						NewStateEventHandlerHC handler = this.OnNewStateEvent;
						if (handler != null)
							handler(eArgs);
						break;
					}
					Debug.Write("HubCfgStateMachine::SetState ");
					Debug.WriteLine(eHCState._NEXTHCNX);
					this.eState = eHCState._NEXTHCNX;

					this.g4h.Initialize();
					this.g4h.ConnectHub();

					NewStateEventArgsHC eArgs2 = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._NEXTHCNX);
					NewStateEventHandlerHC handler2 = this.OnNewStateEvent;
					if (handler2 != null)
						handler2(eArgs2);
					break;
				}
				default:
				{
					success = false;
					break;
				}
			}
			return success;
		}

		public bool OnUserApply()
		{
			bool success = true;
			switch (this.eState)
			{
				// Writes the configuration built from pDSM's settings for the chosen hub index.
				// hub must be non-null, and the result arrives later through WriteComplete or
				// WriteError.
				case eHCState._HCONNECTED:
				case eHCState._WAITUSER_HCFG_APPLY:
				{
					Debug.Write("HubCfgStateMachine::SetState ");
					Debug.WriteLine(eHCState._SETHCFG);
					this.eState = eHCState._SETHCFG;

					byte hubIndex = this.hub.ID;
					this.g4h.rfcfg.initHub( ref hubIndex, this.pDSM.g4h.rfcfg);
					this.g4h.ConfigureHub();

					NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._SETHCFG);
					NewStateEventHandlerHC handler = this.OnNewStateEvent;
					if (handler != null)
						handler(eArgs);
					break;
				}
				default:
				{
					success = false;
					break;
				}
			}
			return success;
		}

		/// <summary>
		/// Same check as the _WRITECOMPLETE path in OnEvent and in WriteComplete.
		/// </summary>
		public void OnWriteComplete()
		{
			if (this.eState == eHCState._SETHCFG)
				this.SetState( eHCState._HCFG_DONE);
		}

		public void OnWriteError()
		{
			// Only a failure during an active configure counts. The resulting _HCFG_ERROR state is
			// the one that lets OnUserRetry reconnect to the same hub.
			if (this.eState == eHCState._SETHCFG)
			{
				Debug.Write("HubCfgStateMachine::SetState ");
				Debug.WriteLine(eHCState._HCFG_ERROR);
				this.eState = eHCState._HCFG_ERROR;

				NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eHCState._HCFG_ERROR);
				NewStateEventHandlerHC handler = this.OnNewStateEvent;
				if (handler != null)
					handler(eArgs);
			}
		}

		// Used For New Hub Config
		//  Initialize()	initialize everything
		//  ConnectHub()	
		//  WriteError()	when error detected during hub config downloads.
		//  WriteComplete()	when hub config downloads successfully completed.
		//  CnxError()      when a hub or custom dongle cable or cnx error
		//  CnxReady()      when a new hub or custom dongle cnx ready.
		public void SetState(eHCState eNew)
		{
			// Stores the new state, runs the side effects of entering it, then raises
			// OnNewStateEvent. Handlers that assign eState directly perform their own side effects
			// instead of calling this.
			Debug.Write("HubCfgStateMachine::SetState ");
			Debug.WriteLine(eNew);
			this.eState = eNew;
			switch (eNew)
			{
				// Not Started - Exit GUI and Return to Main Menu or Exit
				case eHCState._NOTSTARTED:
				{
					this.g4h.Initialize();
					this.hub = null;
					break;
				}
				// Initial Connection to the First Hub - Config
				case eHCState._INITHCNX:	
				{
					this.g4h.ConnectHub();
					break;
				}
				// Connection to the Next Hub - Config
				case eHCState._NEXTHCNX:
				{
					// Only need to close & re-open device connection.  OS is still open.
					this.g4h.Initialize();
					this.g4h.ConnectHub();
					break;
				}
				// Connection when skipping this hub and going to the next when doing next w/o config
				case eHCState._HCNX_SKIP:
				{ 
					break;
				}
				case eHCState._WAIT_FOR_UNPLUG:	
				{
					break;
				}
				case eHCState._WAITMORE_FOR_UNPLUG:
				{
					break;
				}
				// If we connected to a hub and all is good, check and see if there
				// are hubs yet to have around the mesh, then we know where to go next.
				case eHCState._HCONNECTED:
				{
					// Unjoined hubs are served first, taken from pDSM.NextUnjoined; only when none
					// remain is pDSM.NextJoined used.
					if( this.pDSM.g4h.rfcfg.unjoinedHubs.Count != 0)
						this.hub = this.pDSM.NextUnjoined;
					else
                    {
						this.hub = this.pDSM.NextJoined;
                    }
					break;
				}
				// This state used to have a next button here to accept the hub config and go on.
				// Not being used for standard setup.  However, this is used for hub reset.
				case eHCState._WAITUSER_HCFG_APPLY:
				{
					break;
				}
				// HUB CONFIG
				case eHCState._SETHCFG:	// Assumes we are already connected to the hub.
				{
					byte hubIndex = this.hub.ID;
					this.g4h.rfcfg.initHub( ref hubIndex, this.pDSM.g4h.rfcfg);
					this.g4h.ConfigureHub();
					break;
				}
				case eHCState._HCFG_DONE:
				{
					// Records the serial number read from the hub and moves the hub from pDSM's
					// unjoined list to its joined list without duplicating it. It then marks
					// pDSM's hub map as changed and unsaved and regenerates the map.
					this.hub.SNum = this.g4h.rfcfg.SNum;
					// Update pDSM
					this.pDSM.g4h.rfcfg.unjoinedHubs.Remove( this.hub);
					if( !this.pDSM.g4h.rfcfg.joinedHubs.Contains( this.hub))
						this.pDSM.g4h.rfcfg.joinedHubs.Add( this.hub);
					this.pDSM.LastJoined = this.hub;
					this.pDSM.DongleFinished = false;
					this.pDSM.FileSaved = false;
					this.pDSM.HubMapChanged = true;
					this.pDSM.g4h.rfcfg.GenHubMap();
					break;
				}
				case eHCState._HCFG_RETRY:
				{
					this.g4h.Close();
					this.g4h.ConnectHub();
					break;
				}
				case eHCState._ERROR_STATES:
				{
					break;
				}
				case eHCState._HCNX_ERROR:
				{
					this.g4h.Close();
					break;
				}
				case eHCState._DGL_IN_ERROR:
				{
					this.g4h.Close();
					break;
				}
			}
			NewStateEventArgsHC eArgs = new NewStateEventArgsHC(this.StateDisplayStr(), this.StateInstruxStr(), eNew);

			NewStateEventHandlerHC handler = this.OnNewStateEvent;
			if (handler != null)
				handler(eArgs);
		}

		public string StateDisplayStr()
		{
			// States with no text here, including _WAITUSER_HCFG_APPLY and _ERROR_STATES, fall
			// through to "Unknown State".
			switch (this.eState)
			{
				case eHCState._NOTSTARTED: return "G4 Hub Setup Not Started";
				case eHCState._INITHCNX: case eHCState._NEXTHCNX: return "Searching for Hub..";
				case eHCState._HCNX_SKIP: return "";
				case eHCState._WAIT_FOR_UNPLUG: case eHCState._HCFG_DONE: return "Hub " + this.HubIDString() + " Configured Successfully.";
				case eHCState._WAITMORE_FOR_UNPLUG: return "Waiting for Hub " + this.HubIDString() + " Disconnect..";
				case eHCState._HCONNECTED: return "Hub Serial Num " + this.g4h.rfcfg.SNum + " Connected";
				case eHCState._WAITUSER_HCFG_APPLY: break;
				case eHCState._SETHCFG: return "Configuring Hub " + this.HubIDString() + "..";
				case eHCState._HCFG_RETRY: return "Reconnecting to Hub..";
				case eHCState._ERROR_STATES: break;
				case eHCState._HCNX_ERROR: return "Error Connecting to Hub..";
				case eHCState._DGL_IN_ERROR: return "G4 Dongle Detected.  Please plug in G4 Hub.";
				case eHCState._HCFG_ERROR: return "Hub Configuration Failed.";
			}
			return "Unknown State";
		}

		public string StateInstruxStr()
		{
			// _SETHCFG and _HCFG_RETRY return null rather than an empty string; unlisted states
			// such as _HCFG_ERROR return "".
			switch (this.eState)
			{
				case eHCState._NOTSTARTED: case eHCState._INITHCNX: return "First Hub:\r\nPlug in first G4 Hub to USB and power on.\r\n(If possible, leave RF Dongle plugged in.)";
				case eHCState._NEXTHCNX: return "Next Hub:\r\nPlug in and power on next G4 Hub.";
				case eHCState._HCNX_SKIP: case eHCState._HCFG_DONE: return "Do you have more hubs to join or\r\n Are you finished?";
				case eHCState._WAIT_FOR_UNPLUG: return "Unplug Hub " + this.HubIDString() + " now.";
				case eHCState._WAITMORE_FOR_UNPLUG: return "Hub still connected.\r\nUnplug Hub " + this.HubIDString() + " now.";
				case eHCState._HCONNECTED: return string.Format("Hub Serial Num {0} Found\r\nClick to join as Hub {1}", this.g4h.rfcfg.SNum, this.HubIDString());
				case eHCState._WAITUSER_HCFG_APPLY: break;
				case eHCState._SETHCFG: return null;
				case eHCState._HCFG_RETRY: return null;
				case eHCState._ERROR_STATES: break;
				case eHCState._HCNX_ERROR: return "Plug in G4 Hub";
				case eHCState._DGL_IN_ERROR: return "Plug in G4 Hub";
			}
			return "";
		}


		protected virtual void Dispose(bool bDisposing)
		{
			// Only the connection is released, and only when called through Dispose().
			if (bDisposing)
			{
				this.g4h.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

	}
}
