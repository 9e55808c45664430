/*
 * Tests of the hub setup side through the same Rig: error states on start, joining a hub under a
 * chosen ID, retrying a failed write, and driving skip, next and end through OnEvent. Each step
 * waits for its state event before the next check.
 */
using RFeratorCPPWF;
using Xunit;

namespace RFeratorCPPWF.Tests
{
    public class HubSetupTests
    {
        [Fact]
        public void Start_WithTheDongleAlone_OrNothing_GivesTheErrorState()
        {
            using (Rig rig = new Rig())
            {
                rig.Plug(Rig.Dongle);
                rig.HC.Start();
                // With only the dongle plugged in, start reports the dongle; Retry with nothing
                // plugged in is accepted and gives the plain connection error.
                Assert.Equal("G4 Dongle Detected.  Please plug in G4 Hub.", rig.WaitHC(eHCState._DGL_IN_ERROR).DisplayString);
                rig.Unplug(Rig.Dongle);
                Assert.True(rig.HC.Retry());
                Assert.Equal("Error Connecting to Hub..", rig.WaitHC(eHCState._HCNX_ERROR).DisplayString);
            }
        }

        [Fact]
        public void SelectHub_JoinsTheHubAsTheChosenHubID()
        {
            using (Rig rig = new Rig())
            {
                rig.Plug(Rig.Hub1);
                rig.HC.Start();
                Assert.Contains("Click to join as Hub 1", rig.WaitHC(eHCState._HCONNECTED).InstruxString);
                // The test relies on the fresh unjoined list holding ID 4 at index 4; the display
                // shows that ID one-based as Hub 5.
                Assert.True(rig.HC.SelectHub((JoinedHub)rig.RF.UnjoinedHubs[4]));
                Assert.Equal("Hub 5 Configured Successfully.", rig.WaitHC(eHCState._HCFG_DONE).DisplayString);

                Assert.Equal(4, rig.Record(Rig.Hub1)._device_id);
                JoinedHub joined = (JoinedHub)Assert.Single(rig.RF.JoinedHubs);
                Assert.Equal(4, joined.ID);
                Assert.Equal("H4200311", joined.SNum);
                Assert.Equal("H4200311", rig.RF.g4h.rfcfg.hubMap[4]);
                // Joining moves the hub from the unjoined list to the joined one and writes its
                // serial into the map at ID 4.
                Assert.Equal(RFConfig.MaxHubCount - 1, rig.RF.UnjoinedHubs.Count);
            }
        }

        [Fact]
        public void Apply_ToAnUnpluggedHub_Fails_AndRetryConfiguresItWhenItIsBack()
        {
            using (Rig rig = new Rig())
            {
                rig.Plug(Rig.Hub1);
                rig.HC.Start();
                rig.WaitHC(eHCState._HCONNECTED);
                rig.Unplug(Rig.Hub1);
                Assert.True(rig.HC.Apply());
                Assert.Equal("Hub Configuration Failed.", rig.WaitHC(eHCState._HCFG_ERROR).DisplayString);
                // A failed write joins nothing; the later Retry joins the hub as ID 0, the first
                // free ID.
                Assert.Empty(rig.RF.JoinedHubs);

                rig.Plug(Rig.Hub1);
                Assert.True(rig.HC.Retry());
                rig.WaitHC(eHCState._HCFG_DONE);
                Assert.Equal(0, rig.Record(Rig.Hub1)._device_id);
            }
        }

        [Fact]
        public void SkipNextAndEnd_ThroughOnEvent()
        {
            using (Rig rig = new Rig())
            {
                Assert.True(rig.HC.OnEvent(eRFSMEvent._USERSKIP));
                Assert.Equal("", rig.WaitHC(eHCState._HCNX_SKIP).DisplayString);
                // After a skip there is nothing to retry or apply, so OnEvent returns false for
                // both.
                Assert.False(rig.HC.OnEvent(eRFSMEvent._RETRY));
                Assert.False(rig.HC.OnEvent(eRFSMEvent._USERAPPLY));

                Assert.True(rig.HC.OnEvent(eRFSMEvent._USERNEXT));
                rig.WaitHC(eHCState._NEXTHCNX);
                rig.Plug(Rig.Hub2);
                rig.WaitHC(eHCState._HCONNECTED);
                Assert.True(rig.HC.OnEvent(eRFSMEvent._END));
                rig.WaitHC(eHCState._HCNX_SKIP);
                // End closes the hub connection and clears hub.
                Assert.False(rig.HC.g4h.TestConnection());
                Assert.Null(rig.HC.hub);
            }
        }
    }
}
