/*
 * Defines what the setup shares: the state sets of the dongle and hub machines, the events both
 * machines accept, the dongle connection states, and the delegate types behind the machines'
 * notifications.
 */
using System;

namespace RFeratorCPPWF
{
    // States of the dongle setup machine, RFStateMachine. _NOTSTARTED comes first, so it is
    // the start value.
    public enum eRFState
    {
        _NOTSTARTED,
        _INITDCNX,
        _DCONNECTED,
        _DPRECFG_NOFILE,
        _DPRECONFIGURED,
        _WAITUSER_DRFG_NEXT,
        _WAITUSER_DCFG_APPLY,
        _SETDCFG,
        _DCFG_DONE,
        _DCFG_RETRY,
        _WAITUSER_HUBCFG_DONE,
        _WAITUSER_FINISH,
        _FINISHDCFG,
        _FINISHDCFG_DONE,
        _FINISHDCFG_SKIPPED,
        _FINISHDCFG_RETRYCNX,
        _FINISHDCFG_RETRYCFG,
        _FILESAVE_SKIPPED,
        _FILESAVE_DONE,
        _RFSM_DONE,
        _ERROR_STATES,
        _DCNX_ERROR,
        _HUB_IN_ERROR,
        _DCFG_ERROR,
        _FINISHDCFG_ERROR,
        _FINISHDCFG_HUB_IN_ERROR
    }

    // States of the hub setup machine, HubCfgStateMachine.
    public enum eHCState
    {
        /// <summary>
        /// _NOTSTARTED is first here too, so a default eHCState is the not-started state.
        /// </summary>
        _NOTSTARTED,
        _INITHCNX,
        _NEXTHCNX,
        _HCNX_SKIP,
        _WAIT_FOR_UNPLUG,
        _WAITMORE_FOR_UNPLUG,
        _HCONNECTED,
        _WAITUSER_HCFG_APPLY,
        _SETHCFG,
        _HCFG_DONE,
        _HCFG_RETRY,
        _ERROR_STATES,
        _HCNX_ERROR,
        _DGL_IN_ERROR,
        _HCFG_ERROR
    }

    // Events both machines take through OnEvent.
    public enum eRFSMEvent
    {
        /// <summary>
        /// Both machines take this one set, so a machine can be sent an event it has no use for;
        /// OnEvent reports through its bool result whether the event was taken.
        /// </summary>
        _START,
        _DCONNECTED,
        _HCONNECTED,
        _CNXERROR,
        _RETRY,
        _USERRETURN,
        _USERNEXT,
        _USERSKIP,
        _USERAPPLY,
        _USERSAVE,
        _USEROPENFILE,
        _WRITECOMPLETE,
        _WRITEERROR,
        _END,
        _FINISH
    }

    // Connection states of G4DongleCnx.
    public enum eG4CnxState
    {
        _NONE,
        _OPEN,
        _HUBWAIT
    }

    /// <summary>
    /// The four connection and write delegates take no arguments, so their events only signal that
    /// something happened; new-state and error events carry their details in their args.
    /// </summary>
    public delegate void CnxEventHandler();
    public delegate void CnxErrorEventHandler();
    public delegate void WriteEventHandler();
    public delegate void WriteErrorEventHandler();
    public delegate void NewStateEventHandler(NewStateEventArgs e);
    public delegate void RFSMErrorEventHandler(RFSMErrorEventArgs e);
}
