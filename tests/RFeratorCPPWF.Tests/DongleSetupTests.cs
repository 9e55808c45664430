/*
 * Tests of the dongle setup machine, each run against its own Rig in a using block, so the fixture
 * is disposed even when an assertion fails. A test plugs or unplugs devices through the Rig, calls
 * the machine's user actions, and waits for the expected state before checking anything, because
 * results arrive as state events. The checks cover display and instruction texts, records read
 * back from devices, the joined and unjoined hub lists, saved .g4d files and the error event.
 */
using System.Collections;
using System.IO;
using RFeratorCPPWF;
using Xunit;

namespace RFeratorCPPWF.Tests
{
    public class DongleSetupTests
    {
        /// <summary>
        /// Renders hubs as "ID SNum", so ID 0 with SNum H77 gives "0 H77", and a whole list
        /// compares in one Assert.Equal.
        /// </summary>
        private static string[] Hubs(ArrayList list)
        {
            string[] s = new string[list.Count];
            for (int i = 0; i < s.Length; i++)
                s[i] = ((JoinedHub)list[i]).ID + " " + ((JoinedHub)list[i]).SNum;
            return s;
        }

        [Fact]
        public void WholeSetup_ProgramsTheDongle_JoinsTwoHubs_FinishesAndSaves()
        {
            using (Rig rig = new Rig())
            {
                rig.ProgramNewDongle();
                // Programming moves the dongle's _device_id off 0xFF; the Skip test shows it is
                // 0xFF when programming is skipped.
                Assert.NotEqual(0xFF, rig.Record(Rig.Dongle)._device_id);

                rig.Plug(Rig.Hub1);
                rig.JoinHub();
                // After a join, two Next presses pass through the two unplug waits while Hub1 is
                // still plugged in; only after the unplug does Next reach _NEXTHCNX.
                rig.HC.Next();
                rig.WaitHC(eHCState._WAIT_FOR_UNPLUG);
                rig.HC.Next();
                rig.WaitHC(eHCState._WAITMORE_FOR_UNPLUG);
                rig.Unplug(Rig.Hub1);
                rig.HC.Next();
                rig.WaitHC(eHCState._NEXTHCNX);
                rig.Plug(Rig.Hub2);
                // ID 0 is taken, so the second hub is offered the next free ID, 1, shown one-based
                // as Hub 2.
                Assert.Contains("join as Hub 2", rig.WaitHC(eHCState._HCONNECTED).InstruxString);
                rig.HC.Apply();
                rig.WaitHC(eHCState._HCFG_DONE);
                rig.Unplug(Rig.Hub2);

                rig.RF.Next();
                rig.WaitRF(eRFState._WAITUSER_FINISH);
                rig.RF.Finish();
                rig.WaitRF(eRFState._FINISHDCFG_DONE);
                string[] hubMap = rig.Record(Rig.Dongle).hubMap;
                // The map holds each joined serial at its hub ID, here ID 0 and then ID 1 in join
                // order.
                Assert.Equal(new[] { "H4200311", "H4200312" }, new[] { hubMap[0], hubMap[1] });

                Assert.True(rig.RF.Save(rig.Files));
                rig.WaitRF(eRFState._FILESAVE_DONE);
                // With both the finish and the save done, the machine reaches _RFSM_DONE; the
                // save-first test reaches it with the two in the other order.
                rig.WaitRF(eRFState._RFSM_DONE);

                using (RFStateMachine fresh = new RFStateMachine())
                {
                    Assert.True(fresh.OpenFile(Path.Combine(rig.Files, "D4100107.g4d")));
                    Assert.Equal(new[] { "0 H4200311", "1 H4200312" }, Hubs(fresh.JoinedHubs));
                    // A machine that never saw a device rebuilds both lists from the file alone:
                    // two hubs joined and every other ID unjoined.
                    Assert.Equal(RFConfig.MaxHubCount - 2, fresh.UnjoinedHubs.Count);
                }
            }
        }

        [Fact]
        public void Start_FindsABrandNewDongle()
        {
            using (Rig rig = new Rig())
            {
                rig.Plug(Rig.Dongle);
                rig.RF.Start();
                Assert.Equal("RF Dongle Connected: Serial Num D4100107", rig.WaitRF(eRFState._DCONNECTED).DisplayString);
            }
        }

        [Fact]
        public void Start_WithAConfiguredDongleAndItsFile_LoadsTheFile()
        {
            using (Rig rig = new Rig())
            {
                // A file written into rig.Files is found by Start itself, so the dongle comes up
                // preconfigured with hub 0 as H77.
                Assert.True(rig.PlugConfiguredDongle().WriteCfgFile(Path.Combine(rig.Files, "D1.g4d")));
                rig.RF.Start();
                rig.WaitRF(eRFState._DPRECONFIGURED);
                Assert.Equal(new[] { "0 H77" }, Hubs(rig.RF.JoinedHubs));
            }
        }

        [Fact]
        public void Start_WithAConfiguredDongleAndNoFile_SaysSo_ThenOpenFileMovesOn()
        {
            using (Rig rig = new Rig())
            {
                // Start does not find a file at this path, so it names the file in its instruction
                // and loads no hubs.
                string elsewhere = Path.Combine(rig.Bus, "..", "D1.g4d");
                Assert.True(rig.PlugConfiguredDongle().WriteCfgFile(elsewhere));
                rig.RF.Start();
                Assert.Contains("D1.g4d cannot be found.", rig.WaitRF(eRFState._DPRECFG_NOFILE).InstruxString);
                Assert.Empty(rig.RF.JoinedHubs);

                // Opening the file by its full path loads the hub and completes the preconfigured
                // step.
                Assert.True(rig.RF.OpenFile(elsewhere));
                rig.WaitRF(eRFState._DPRECONFIGURED);
                Assert.Equal(new[] { "0 H77" }, Hubs(rig.RF.JoinedHubs));
            }
        }

        [Fact]
        public void Start_WithNothingOrAHubPluggedIn_GivesTheErrorState()
        {
            using (Rig rig = new Rig())
            {
                rig.RF.Start();
                Assert.Equal("Error Connecting to RF Dongle..", rig.WaitRF(eRFState._DCNX_ERROR).DisplayString);
                rig.Plug(Rig.Hub1);
                // A hub alone is told apart from no device at all: Restart then gives
                // _HUB_IN_ERROR instead of _DCNX_ERROR.
                rig.RF.Restart();
                Assert.Equal("G4 Hub Detected.  Please plug in RF Dongle.", rig.WaitRF(eRFState._HUB_IN_ERROR).DisplayString);
            }
        }

        [Fact]
        public void Next_StepsOnToApply()
        {
            using (Rig rig = new Rig())
            {
                rig.ConnectNewDongle();
                rig.RF.Next();
                Assert.Equal("Step 3: When Ready, Program this Dongle Configuration. ", rig.WaitRF(eRFState._WAITUSER_DCFG_APPLY).InstruxString);
            }
        }

        [Fact]
        public void Apply_ToAnUnpluggedDongle_Fails_AndRetryWritesWhenItIsBack()
        {
            using (Rig rig = new Rig())
            {
                rig.ConnectNewDongle();
                rig.RF.Next();
                rig.Unplug(Rig.Dongle);
                rig.RF.Apply();
                Assert.Equal("Dongle Configuration Failed.", rig.WaitRF(eRFState._DCFG_ERROR).DisplayString);
                // The failure detail is kept on g4h.ErrorMsg, while the state shows only the short
                // message.
                Assert.Equal("Error writing to the G4 device.", rig.RF.g4h.ErrorMsg);

                rig.Plug(Rig.Dongle);
                rig.RF.Retry();
                rig.WaitRF(eRFState._DCFG_DONE);
                // Once the dongle is back, Retry repeats the write: the device file now holds a
                // hubMap element and the dongle id is RFConfig.DongleDeviceID.
                Assert.Contains("<hubMap>", File.ReadAllText(Path.Combine(rig.Bus, Rig.Dongle)));
                Assert.Equal(RFConfig.DongleDeviceID, rig.Record(Rig.Dongle)._device_id);
            }
        }

        [Fact]
        public void RetryingAFailedWrite_AfterTheDongleIsLost_StartsOverWithTheDongleAsItIs()
        {
            using (Rig rig = new Rig())
            {
                rig.ConnectNewDongle();
                rig.RF.Next();
                rig.Unplug(Rig.Dongle);
                rig.RF.Apply();
                rig.WaitRF(eRFState._DCFG_ERROR);
                rig.RF.Retry();
                // With the dongle still gone, Retry cannot write and drops to the connection
                // error; the Retry after replugging then stops at _DCONNECTED rather than writing
                // again.
                rig.WaitRF(eRFState._DCNX_ERROR);

                rig.Plug(Rig.Dongle);
                rig.RF.Retry();
                rig.WaitRF(eRFState._DCONNECTED);
            }
        }

        [Fact]
        public void Retry_AfterAConnectionError_SearchesAgain()
        {
            using (Rig rig = new Rig())
            {
                rig.RF.Start();
                rig.WaitRF(eRFState._DCNX_ERROR);
                rig.Plug(Rig.Dongle);
                rig.RF.Retry();
                rig.WaitRF(eRFState._DCONNECTED);
            }
        }

        [Fact]
        public void Skip_SkipsProgramming_TheFinalUpdate_AndSaving()
        {
            using (Rig rig = new Rig())
            {
                rig.ConnectNewDongle();
                // Skip from each wait steps on by one state: past programming, past hub setup,
                // past the final update, then past saving, so no write happens and _device_id
                // stays 0xFF.
                rig.RF.Skip();
                rig.WaitRF(eRFState._WAITUSER_HUBCFG_DONE);
                rig.RF.Skip();
                rig.WaitRF(eRFState._WAITUSER_FINISH);
                rig.RF.Skip();
                Assert.Equal("Step 5: Dongle Not Updated.", rig.WaitRF(eRFState._FINISHDCFG_SKIPPED).DisplayString);
                rig.RF.Skip();
                Assert.Equal("Step 6: Configuration file D4100107.g4d Not Saved.", rig.WaitRF(eRFState._FILESAVE_SKIPPED).DisplayString);
                Assert.Equal(0xFF, rig.Record(Rig.Dongle)._device_id);
            }
        }

        [Fact]
        public void Return_GoesBackToApply_FromHubSetupAndFromFinish()
        {
            using (Rig rig = new Rig())
            {
                rig.ProgramNewDongle();
                // Return from the hub-setup wait and Return from the finish wait both land on the
                // apply step; the two Skips in between walk from apply to the finish wait.
                rig.RF.Return();
                rig.WaitRF(eRFState._WAITUSER_DCFG_APPLY);
                rig.RF.Skip();
                rig.RF.Skip();
                rig.WaitRF(eRFState._WAITUSER_FINISH);
                rig.RF.Return();
                rig.WaitRF(eRFState._WAITUSER_DCFG_APPLY);
            }
        }

        [Fact]
        public void Finish_WithTheDongleGone_WaitsAndWritesTheHubsJoinedWhenItIsBack()
        {
            using (Rig rig = new Rig())
            {
                rig.ProgramNewDongle();
                rig.Plug(Rig.Hub1);
                rig.JoinHub();
                rig.Unplug(Rig.Hub1);
                rig.Unplug(Rig.Dongle);
                rig.RF.Next();
                // Next still reaches the finish wait with the dongle gone, and the display then
                // says it is not connected.
                Assert.Equal("RF Dongle Not Connected.", rig.WaitRF(eRFState._WAITUSER_FINISH).DisplayString);

                rig.RF.Finish();
                Assert.Equal("Please Plug in Dongle for update.", rig.WaitRF(eRFState._FINISHDCFG_RETRYCNX).InstruxString);
                rig.Plug(Rig.Dongle);
                // No further call is made: plugging the dongle back in lets the waiting update
                // finish by itself.
                rig.WaitRF(eRFState._FINISHDCFG_DONE);
                Assert.Equal("H4200311", rig.Record(Rig.Dongle).hubMap[0]);
            }
        }

        [Fact]
        public void SaveBeforeFinish_EndsWhenTheUpdateIsWritten()
        {
            using (Rig rig = new Rig())
            {
                rig.ProgramNewDongle();
                rig.RF.Next();
                rig.WaitRF(eRFState._WAITUSER_FINISH);
                Assert.True(rig.RF.Save(rig.Files));
                // Saving before Finish reports the save first; _RFSM_DONE comes only after Finish
                // has also written.
                Assert.EndsWith("D4100107.g4d Saved.", rig.WaitRF(eRFState._FILESAVE_DONE).DisplayString);
                rig.RF.Finish();
                rig.WaitRF(eRFState._FINISHDCFG_DONE);
                rig.WaitRF(eRFState._RFSM_DONE);
                Assert.True(File.Exists(Path.Combine(rig.Files, "D4100107.g4d")));
            }
        }

        [Fact]
        public void SaveIntoAMissingFolder_AndOpenOfAFileThatIsNotG4d_RaiseTheErrorEvent()
        {
            using (Rig rig = new Rig())
            {
                rig.ConnectNewDongle();
                string missing = Path.Combine(rig.Files, "missing");
                // Save into a folder that does not exist returns false and raises the error event,
                // which rig.Errors collects; the message names the full file path.
                Assert.False(rig.RF.Save(missing));
                RFSMErrorEventArgs e;
                Assert.True(rig.Errors.TryTake(out e));
                Assert.Equal("Error Writing " + missing + "\\D4100107.g4d", e.DescripMsg);
                Assert.NotEmpty(e.ErrorMsg);

                string notG4d = Path.Combine(rig.Files, "notes.g4d");
                // The file has the .g4d extension but plain text content, so the extension alone
                // does not make it readable.
                File.WriteAllText(notG4d, "not a configuration");
                Assert.False(rig.RF.OpenFile(notG4d));
                Assert.True(rig.Errors.TryTake(out e));
                Assert.StartsWith("Error Reading ", e.DescripMsg);
                // The error event carries the state the machine was in when the read failed.
                Assert.Equal(eRFState._DCONNECTED, e.eState);
            }
        }

        [Fact]
        public void End_GoesBackToNotStarted_AndClosesTheDongle()
        {
            using (Rig rig = new Rig())
            {
                rig.ConnectNewDongle();
                rig.RF.End();
                Assert.Equal("G4 System RF Setup Not Started", rig.WaitRF(eRFState._NOTSTARTED).DisplayString);
                Assert.Equal("RF Dongle Not Connected.", rig.RF.DongleConnectionStateStr());
            }
        }

        [Fact]
        public void ResetHubList_UnjoinsEveryHub()
        {
            using (Rig rig = new Rig())
            {
                rig.PlugConfiguredDongle().WriteCfgFile(Path.Combine(rig.Files, "D1.g4d"));
                rig.RF.Start();
                rig.WaitRF(eRFState._DPRECONFIGURED);
                rig.RF.ResetHubList();
                Assert.Empty(rig.RF.JoinedHubs);
                Assert.Equal(RFConfig.MaxHubCount, rig.RF.UnjoinedHubs.Count);
                // After a reset every ID is free again, so the next unjoined hub is ID 0.
                Assert.Equal("0", ((JoinedHub)rig.RF.NextUnjoined).ID.ToString());
            }
        }

        [Fact]
        public void SetState_OnEvent_UpdateHubMap_AndTheStatusTexts()
        {
            using (Rig rig = new Rig())
            {
                rig.Plug(Rig.Dongle);
                // SetState and OnEvent drive the same steps as the user-action methods; OnEvent
                // returns true when the event is taken.
                rig.RF.SetState(eRFState._INITDCNX);
                rig.WaitRF(eRFState._DCONNECTED);
                Assert.Equal("D4100107", rig.RF.DongleSNUMString());
                Assert.Equal("RF Dongle Connected.", rig.RF.DongleConnectionStateStr());

                Assert.True(rig.RF.OnEvent(eRFSMEvent._USERNEXT));
                rig.WaitRF(eRFState._WAITUSER_DCFG_APPLY);
                Assert.True(rig.RF.OnEvent(eRFSMEvent._USERAPPLY));
                rig.WaitRF(eRFState._DCFG_DONE);
                Assert.Equal("Step 4: When Ready, Continue to Hub Setup.", rig.RF.StateInstruxStr());

                JoinedHub hub = rig.RF.NextUnjoined;
                hub.SNum = "H9";
                rig.RF.JoinedHubs.Add(hub);
                rig.RF.UpdateHubMap();
                // UpdateHubMap copies the joined hub's SNum into rfcfg.hubMap at that hub's ID.
                Assert.Equal("H9", rig.RF.g4h.rfcfg.hubMap[hub.ID]);
            }
        }
    }
}
