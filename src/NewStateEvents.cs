/*
 * Carries one state change of the hub setup state machine to its listeners: the heading text, the
 * instruction text and the state entered.
 */
using System;

namespace RFeratorCPPWF
{
    /// <summary>
    /// Subscribers receive only the event args, with no sender.
    /// </summary>
    public delegate void NewStateEventHandlerHC(NewStateEventArgsHC e);

    public class NewStateEventArgsHC : System.EventArgs
    {
        private string m_sStateDisplayStr;
        private string m_sStateInstruxStr;
        private eHCState m_eState;

        public string DisplayString
        {
            get { return this.m_sStateDisplayStr; }
            set { this.m_sStateDisplayStr = value; }
        }

        public string InstruxString
        {
            get { return this.m_sStateInstruxStr; }
            set { this.m_sStateInstruxStr = value; }
        }

        public eHCState eState
        {
            get { return this.m_eState; }
            set { this.m_eState = value; }
        }

        /// <summary>
        /// Either string may be empty, and the instruction text is null for the configuring and
        /// reconnecting states.
        /// </summary>
        public NewStateEventArgsHC(string s, string sI, eHCState e)
        {
            this.DisplayString = s;
            this.InstruxString = sI;
            this.eState = e;
        }
    }

}
