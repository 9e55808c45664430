using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using G4UsbStub;
using Microsoft.Win32;
using RFeratorCPPWF;
using Xunit;

// The stand-in bus, the environment variable and the registry value are shared by the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RFeratorCPPWF.Tests
{
    /// <summary>
    /// A dongle machine and a hub machine joined as the main window joins them, over the stand-in
    /// USB bus in a temporary folder, with the G4 files folder set in the registry.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public const string Dongle = "dongle-D4100107.xml", Hub1 = "hub-H4200311.xml", Hub2 = "hub-H4200312.xml";
        private const string Key = "HKEY_CURRENT_USER\\Software\\Obreria", Value = "G4Files111";

        public readonly string Bus, Files;
        public readonly RFStateMachine RF = new RFStateMachine();
        public readonly HubCfgStateMachine HC = new HubCfgStateMachine();
        public readonly BlockingCollection<RFSMErrorEventArgs> Errors = new BlockingCollection<RFSMErrorEventArgs>();
        private readonly BlockingCollection<NewStateEventArgs> rfStates = new BlockingCollection<NewStateEventArgs>();
        private readonly BlockingCollection<NewStateEventArgsHC> hcStates = new BlockingCollection<NewStateEventArgsHC>();
        private readonly string root;
        private readonly object oldFiles;

        public Rig()
        {
            root = Path.Combine(Path.GetTempPath(), "g4rig-" + Guid.NewGuid().ToString("N"));
            Bus = Path.Combine(root, "bus");
            Files = Path.Combine(root, "files");
            Directory.CreateDirectory(Bus);
            Directory.CreateDirectory(Files);
            Environment.SetEnvironmentVariable(G4Usb.BusVariable, Bus);
            oldFiles = Registry.GetValue(Key, Value, null);
            Registry.SetValue(Key, Value, Files);

            HC.pDSM = RF;
            RF.OnNewStateEvent += e => rfStates.Add(e);
            RF.OnRFSMErrorEvent += e => Errors.Add(e);
            HC.OnNewStateEvent += e => hcStates.Add(e);
        }

        public void Plug(string device)
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices", device), Path.Combine(Bus, device));
        }

        public void Unplug(string device)
        {
            File.Delete(Path.Combine(Bus, device));
        }

        // The record the device holds now.
        public RFConfig Record(string device)
        {
            RFConfig c = new RFConfig();
            Assert.True(c.ReadCfgFile(Path.Combine(Bus, device)));
            return c;
        }

        // Waits for the dongle machine to announce the state, passing over the states before it.
        public NewStateEventArgs WaitRF(eRFState state)
        {
            NewStateEventArgs e;
            do
                Assert.True(rfStates.TryTake(out e, 10000), "no dongle state " + state);
            while (e.eState != state);
            return e;
        }

        public NewStateEventArgsHC WaitHC(eHCState state)
        {
            NewStateEventArgsHC e;
            do
                Assert.True(hcStates.TryTake(out e, 10000), "no hub state " + state);
            while (e.eState != state);
            return e;
        }

        // Plugs in a dongle configured before as serial D1, and returns a configuration of it
        // with hub H77 joined as Hub 1, for a .g4d file.
        public RFConfig PlugConfiguredDongle()
        {
            RFConfig c = new RFConfig();
            c.SNum = "D1";
            c.InitBrandNewDongle();
            Assert.True(c.WriteCfgFile(Path.Combine(Bus, "D1.xml")));
            JoinedHub hub = (JoinedHub)c.unjoinedHubs[0];
            hub.SNum = "H77";
            c.unjoinedHubs.Remove(hub);
            c.joinedHubs.Add(hub);
            return c;
        }

        // A brand-new dongle plugged in and found.
        public void ConnectNewDongle()
        {
            Plug(Dongle);
            RF.Start();
            WaitRF(eRFState._DCONNECTED);
            // The machine announces _DCONNECTED before it gives the dongle its defaults.
            Assert.True(SpinWait.SpinUntil(() => RF.DongleCfgChanged, 5000));
        }

        // A brand-new dongle found, programmed, and the machine stepped on to hub setup.
        public void ProgramNewDongle()
        {
            ConnectNewDongle();
            RF.Next();
            RF.Apply();
            WaitRF(eRFState._DCFG_DONE);
            RF.Next();
            WaitRF(eRFState._WAITUSER_HUBCFG_DONE);
        }

        // Joins the hub plugged in now; the hub machine ends in _HCFG_DONE.
        public void JoinHub()
        {
            HC.Start();
            WaitHC(eHCState._HCONNECTED);
            HC.Apply();
            WaitHC(eHCState._HCFG_DONE);
        }

        public void Dispose()
        {
            RF.Dispose();
            HC.Dispose();
            if (oldFiles == null)
                Registry.CurrentUser.OpenSubKey("Software\\Obreria", true).DeleteValue(Value, false);
            else
                Registry.SetValue(Key, Value, oldFiles);
            Directory.Delete(root, true);
        }
    }
}
