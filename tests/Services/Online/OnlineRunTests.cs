/*
 * Runs experiments and instrument commands through the server instead of a direct link. Most tests
 * switch into online mode with UpperServerFixture.InOnlineMode, log in as admin, and connect an
 * UpperInstrument picked from the server's list of available instruments. They disconnect it in a
 * finally block, keeping the login and the instrument list for the next test. A run is started by
 * calling controller.Run on a background thread, while the test thread waits on the experiment's
 * RawData and RunState, which fill in as the run is polled. Drying and X-axis results arrive as
 * notifications that reach callbacks, so the tests wait on events with timeouts. The last test
 * uses raw protocols without an UpperInstrument, checking that a pending X-axis result is still
 * delivered.
 */
namespace Qualero.LineGene.Tests.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Qualero.LineGene.Communications;
    using Qualero.LineGene.Communications.Protocols;
    using Qualero.LineGene.Models;
    using Qualero.LineGene.Services;
    using Qualero.LineGene.Services.ExperimentEditHelpers;
    using Qualero.LineGene.Services.Impl;
    using Xunit;

    /// <summary>
    /// Job 6: run through the server — available instruments, connect one, start a run and poll the
    /// running experiment until it stops, instrument state, control permission (exper:run and the
    /// same user); plus drying and the X-axis adjustment, whose results come back as notifications.
    /// </summary>
    [Collection(OnlineCollection.Name)]
    public class OnlineRunTests
    {
        /// <summary>
        /// The cycle count of every run experiment here: a completed run must end with exactly this
        /// many RawData entries, one per cycle, and an interrupted run with fewer.
        /// </summary>
        private const int Cycles = 30;

        private readonly UpperServerFixture _fixture;

        public OnlineRunTests(UpperServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// An absolute experiment made through the editor with a standard and an unknown well, cut down
        /// to <see cref="Cycles"/> cycles.
        /// </summary>
        private static Experiment CreateRunExperiment(string name)
        {
            Experiment exper = ExperimentEditor.CreateExperiment(ExperimentType.Absolute, PlateType.Pt96);
            exper.Properties.Name = name;
            // Detectors[0].Assays[0] and First require the editor's default experiment to have an
            // assay and a thermal cycling stage; only that stage's cycle count is changed.
            Assay assay = exper.Detectors[0].Assays[0];
            exper.Plate.Wells[0].SampleId = "S1";
            // Well index 0 holds a 1e6-copy standard, whose first intensity value must rise in the
            // completed run; well index 1 is the unknown.
            exper.Plate.Wells[0].AddAssayTask(assay, AssayTaskType.Standard, 1e6);
            exper.Plate.Wells[1].SampleId = "U1";
            exper.Plate.Wells[1].AddAssayTask(assay, AssayTaskType.Unknown, 0);
            exper.Program.Stages.First(x => x.StageType == RunStageType.ThermalCycling).CycleCount = Cycles;
            return exper;
        }

        /// <summary>
        /// Connects the instrument as the connect window does (PcrInstrument.Current in online mode).
        /// </summary>
        private static UpperInstrument ConnectInstrument()
        {
            UpperInstrumentsInfo instruments = UpperService.UpperInstrumentsInfo;
            // Refresh(true) fetches the server's instrument list before the lookup by the
            // fixture's port.
            instruments.Refresh(true);
            InstrumentState state = instruments.AvailableInstruments[UpperServerFixture.InstrumentPort];
            Assert.Equal(UpperServerFixture.InstrumentSerialNo, state.SerialNo);
            Assert.False(state.IsBusy);
            // the connect window and auto-connect pick the instrument by its plate type and channels
            Assert.True(state.InstFeature.PlateType.AreEqual(PlateType.Pt96));
            Assert.Equal(4, state.InstFeature.ChannelCount);

            // Clearing Current and reading it back must yield an UpperInstrument, so in online
            // mode the getter supplies one; IsType fails otherwise.
            PcrInstrument.Current = null;
            var instrument = Assert.IsType<UpperInstrument>(PcrInstrument.Current);
            // Connect reports failure by returning false, as the COM9 check at the end of the
            // drying test shows.
            Assert.True(instrument.Connect(InstrumentAddress.CreateSerialAddress(UpperServerFixture.InstrumentPort)));
            return instrument;
        }

        private static void Disconnect(UpperInstrument instrument)
        {
            instrument.Close();
            // The guard task may not stop at once after Close, so the test polls up to 5 seconds
            // for IsGuardTaskStarted to clear.
            Assert.True(UpperServerFixture.WaitUntil(() => !instrument.IsGuardTaskStarted, 5000));
            // closing the instrument keeps the login and the instrument list that the next run needs
            Assert.NotNull(UpperService.CurrentUserSet.UserInfo);
            Assert.Contains(UpperServerFixture.InstrumentPort, UpperService.UpperInstrumentsInfo.AvailableInstruments.Keys);
            // Clearing Current lets the next ConnectInstrument obtain a fresh UpperInstrument.
            PcrInstrument.Current = null;
        }

        /// <summary>
        /// Any exception from the action is added to the list under a lock, so a failure inside Run
        /// becomes an entry the test asserts empty instead of an unhandled exception on a worker
        /// thread, which would end the test process.
        /// </summary>
        private static Thread StartInBackground(Action action, List<Exception> errors)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    lock (errors)
                        errors.Add(ex);
                }
            });
            // A background thread does not keep the process alive if a Join times out.
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        [Fact]
        public void ARunStartedThroughTheServerIsPolledUntilItEnds()
        {
            UpperServerFixture.InOnlineMode(() =>
            {
                UpperServerFixture.LoginAsAdmin();
                UpperInstrument instrument = ConnectInstrument();
                try
                {
                    // The guard task started by connecting may take up to 3 seconds to report
                    // itself started.
                    Assert.True(UpperServerFixture.WaitUntil(() => instrument.IsGuardTaskStarted, 3000));
                    Assert.Same(instrument, UpperService.UpperInstrumentsInfo.CurrentInstrument);
                    Assert.Equal(UpperServerFixture.InstrumentSerialNo, instrument.SerialNo);
                    Assert.Equal(96, instrument.PlateType.WellCount);
                    Assert.Equal(UpperServerFixture.InstrumentPort, instrument.ConnectedAddress.Address);

                    string name = UpperServerFixture.UniqueName("run");
                    Experiment exper = CreateRunExperiment(name);
                    IExperimentRunController controller = instrument.CreateController(exper);
                    var errors = new List<Exception>();
                    // Run blocks until the run ends, so it goes on a worker while this thread
                    // watches the experiment fill in.
                    Thread runner = StartInBackground(controller.Run, errors);

                    // polling brings the run's progress into the experiment
                    Assert.True(UpperServerFixture.WaitUntil(() => exper.RawData.Count > 0, 20000), "no fluorescence arrived");
                    Assert.Equal(RunStatus.Running, exper.RunState);
                    // The first cycle has arrived but not the last, so the run is checked while
                    // still in progress.
                    Assert.True(exper.RawData.Count < Cycles);
                    Assert.True(controller.Context.IsRunning);
                    // IsBusy is read after SetMustUpdateState both here and after the run, so the
                    // two reads show the server's busy state going from true to false.
                    instrument.SetMustUpdateState();
                    Assert.True(instrument.IsBusy);
                    Assert.True(UpperService.Current.GetUpperServiceInfo().IsRunning);

                    // the one who started it may control it
                    Assert.True(controller.CheckControlPermission());

                    // Join allows up to 60 seconds for the remaining cycles.
                    Assert.True(runner.Join(60000), "the run did not end");
                    Assert.Empty(errors);
                    Assert.Equal(RunStatus.Stopped, exper.RunState);
                    Assert.Equal(ExperimentStopReason.Completed, controller.Context.StopReason);
                    Assert.Equal(Cycles, exper.RawData.Count);
                    // Cycle indexes must run 1 to 30 in order, with no gap or repeat.
                    Assert.Equal(Enumerable.Range(1, Cycles), exper.RawData.Select(x => x.CycleIndex));
                    // The first intensity value of the last cycle must exceed that of the first
                    // cycle by more than 1000.
                    Assert.True(exper.RawData.Last().Intensities[0][0] > exper.RawData.First().Intensities[0][0] + 1000, "well A1 did not amplify");
                    Assert.Equal(UpperServerFixture.InstrumentSerialNo, exper.RunInfo.SerialNo);
                    Assert.NotEmpty(exper.RunInfo.Temps);
                    Assert.False(string.IsNullOrEmpty(exper.Properties.ExperID));

                    // the server keeps the run among its experiments
                    var cond = new UpperExperQueryCond { queryConds = { new QueryCond { Name = "ExperName", Operator = "=", Value = name } } };
                    // An exact-name query finds the finished run, whose server ID must equal the
                    // ExperID the run wrote into the experiment's properties.
                    ExperFileInfo record = UpperService.Current.ExperServProvider.ExperQuery(cond).Single();
                    Assert.Equal(exper.Properties.ExperID, record.ExperID.ToString());
                    Assert.Equal("admin", record.ExecutorName);
                    Assert.True(record.EndTime >= record.StartTime);

                    // Once a run has completed, the instrument reports no fault.
                    Assert.Equal(InstrumentFaltType.None, UpperService.Current.RunExperServProvider.GetInstrumentState());
                    instrument.SetMustUpdateState();
                    Assert.False(instrument.IsBusy);
                }
                finally
                {
                    Disconnect(instrument);
                }
            });
        }

        [Fact]
        public void ARunStoppedByTheUserEndsEarly()
        {
            UpperServerFixture.InOnlineMode(() =>
            {
                UpperServerFixture.LoginAsAdmin();
                UpperInstrument instrument = ConnectInstrument();
                try
                {
                    Experiment exper = CreateRunExperiment(UpperServerFixture.UniqueName("stopped"));
                    IExperimentRunController controller = instrument.CreateController(exper);
                    var errors = new List<Exception>();
                    Thread runner = StartInBackground(controller.Run, errors);
                    Assert.True(UpperServerFixture.WaitUntil(() => exper.RawData.Count > 0, 20000));

                    // a second run on the busy instrument is refused
                    Experiment other = CreateRunExperiment(UpperServerFixture.UniqueName("second"));
                    IExperimentRunContext otherContext = instrument.CreateController(other).Context;
                    // The second controller is used only for its context; starting a run with it
                    // directly through RunExperServProvider on the busy instrument throws
                    // CommunicationException.
                    Assert.Throws<CommunicationException>(() => UpperService.Current.RunExperServProvider.StartRunUpper(otherContext, BuzzerAlarmSettingHelper.ReadAlarmSetting()));

                    // A user stop makes Run return early, so the worker can be joined within 30
                    // seconds.
                    controller.Stop(ExperimentStopReason.UserStop, false);
                    Assert.True(runner.Join(30000), "the run did not stop");
                    Assert.Empty(errors);
                    Assert.Equal(RunStatus.Stopped, exper.RunState);
                    Assert.Equal(ExperimentStopReason.UserStop, controller.Context.StopReason);
                    // the run window skips analysis and saving only for a canceled run
                    Assert.NotEqual(ExperimentStopReason.Canceled, controller.Context.StopReason);
                    // Fewer entries than Cycles show the run ended before completing.
                    Assert.True(exper.RawData.Count < Cycles);
                }
                finally
                {
                    Disconnect(instrument);
                }
            });
        }

        [Fact]
        public void ARunEndedByClosingItsDocumentIsNotCompleted()
        {
            UpperServerFixture.InOnlineMode(() =>
            {
                UpperServerFixture.LoginAsAdmin();
                UpperInstrument instrument = ConnectInstrument();
                try
                {
                    Experiment exper = CreateRunExperiment(UpperServerFixture.UniqueName("closed"));
                    IExperimentRunController controller = instrument.CreateController(exper);
                    var errors = new List<Exception>();
                    Thread runner = StartInBackground(controller.Run, errors);
                    Assert.True(UpperServerFixture.WaitUntil(() => exper.RawData.Count > 0, 20000));

                    // what closing the running document does in online mode
                    controller.SetExperimentStopReason(ExperimentStopReason.ExpEnded);
                    // Setting only the stop reason is enough for Run to end; the reason must then
                    // be anything but Completed, and RunInfo carries the closing message.
                    Assert.True(runner.Join(60000), "the run did not end");
                    Assert.Empty(errors);
                    Assert.NotEqual(ExperimentStopReason.Completed, controller.Context.StopReason);
                    Assert.Equal("The run was ended when its document was closed.", exper.RunInfo.Message);
                }
                finally
                {
                    Disconnect(instrument);
                }
            });
        }

        [Fact]
        public void ControlNeedsExperRunAndTheSameUser()
        {
            UpperServerFixture.InOnlineMode(() =>
            {
                UpperServerFixture.LoginAsAdmin();
                string name = UpperServerFixture.UniqueName("viewer");
                // A user holding only exper:view, who later starts a run that the server must
                // refuse.
                int viewerId = UpperServerFixture.AddUser(name, "pw", "exper:view");
                UpperInstrument instrument = ConnectInstrument();
                try
                {
                    Experiment exper = CreateRunExperiment(UpperServerFixture.UniqueName("notallowed"));
                    // Making the logged-in admin the experiment's UserID makes the admin its owner
                    // for CheckControlPermission.
                    exper.Properties.UserID = UpperService.CurrentUserSet.UserInfo.UserID.ToString();
                    IExperimentRunController controller = instrument.CreateController(exper);
                    Assert.True(controller.CheckControlPermission());

                    // another user, even with exper:run, may not control it
                    UserInfo admin = UpperService.CurrentUserSet.UserInfo;
                    // CurrentUserSet is replaced locally without a new login, so only the local
                    // check is tested: another user ID fails even with exper:run.
                    UpperService.CurrentUserSet = new CurrentUserSet { UserInfo = new UserInfo { UserID = viewerId, UserName = name }, UserPermissions = new List<string> { "exper:run" } };
                    Assert.False(controller.CheckControlPermission());
                    // the same user without exper:run may not either
                    UpperService.CurrentUserSet = new CurrentUserSet { UserInfo = admin, UserPermissions = new List<string> { "exper:view" } };
                    Assert.False(controller.CheckControlPermission());

                    // a user without exper:run cannot start a run: the server refuses it
                    Assert.Equal(UserLoginResults.Success, UpperServerFixture.ConnectAndLogin(name, "pw").Result);
                    // The server session now belongs to the viewer, so Run, called on this thread,
                    // returns after the refused start with StopReason Communication, no RawData
                    // and the server's instrument idle.
                    controller.Run();
                    Assert.Equal(ExperimentStopReason.Communication, controller.Context.StopReason);
                    Assert.Equal(RunStatus.Stopped, exper.RunState);
                    Assert.Empty(exper.RawData);
                    Assert.False(_fixture.Server.Instruments[0].IsRunning);
                }
                finally
                {
                    Disconnect(instrument);
                    // Logging back in as admin restores the session later tests expect, even when
                    // an assertion above failed.
                    UpperServerFixture.LoginAsAdmin();
                }
            });
        }

        [Fact]
        public void DryingAndTheXAxisAdjustmentReportBackThroughTheInstrumentGuard()
        {
            UpperServerFixture.InOnlineMode(DryAndAdjustXAxis);
        }

        private void DryAndAdjustXAxis()
        {
            UpperServerFixture.LoginAsAdmin();
            UpperInstrument instrument = ConnectInstrument();
            try
            {
                Assert.True(UpperServerFixture.WaitUntil(() => instrument.IsGuardTaskStarted, 3000));
                var dried = new ManualResetEventSlim();
                instrument.SendDry(() => dried.Set());
                // The end of drying arrives as a notification that reaches the callback; the
                // 10-second cap keeps a lost notification from hanging the test.
                Assert.True(dried.Wait(10000), "the end of drying was not reported");

                int[,] result = null;
                var adjusted = new ManualResetEventSlim();
                // Channels 0 and 2 are selected, so rows 0 and 2 carry values and the unselected
                // row 1 stays 0.
                instrument.AdjustXAxis(new byte[] { 0, 2 }, x =>
                {
                    result = x;
                    adjusted.Set();
                });
                Assert.True(adjusted.Wait(10000), "the X-axis result was not reported");
                Assert.Equal(100, result[0, 0]);
                Assert.Equal(0, result[1, 0]);
                Assert.Equal(120, result[2, 0]);
                Assert.Equal(1110, result[2, 1]);
                // After the result is delivered, the static callback in InstrumentControlHelper is
                // null again.
                Assert.Null(InstrumentControlHelper.AdjustXAxisResultCallback);

                // The run minutes read through the server must equal those of the fixture server's
                // first instrument.
                Assert.Equal(_fixture.Server.Instruments[0].RunMinutes, instrument.ReadRunMinutes());
                try
                {
                    instrument.SetSerialNo("400002");
                    Assert.Equal("400002", instrument.ReadSerialNo());
                }
                finally
                {
                    // The serial number is restored in finally because ConnectInstrument in later
                    // tests asserts the fixture's serial number.
                    instrument.SetSerialNo(UpperServerFixture.InstrumentSerialNo);
                }
                Assert.Equal(100, instrument.ReadPMTInfo()[0].Sensitivity);

                // the main window's open and close rack commands
                foreach (bool isOpen in new[] { true, false })
                {
                    // Open then close, each checked on the fixture server's instrument, so the
                    // rack ends closed.
                    var rack = UpperService.Current.Conn.CreateProtocol<OpenOrCloseCoverProtocol>();
                    rack.IsOpen = isOpen;
                    rack.Execute();
                    Assert.Equal(isOpen, _fixture.Server.Instruments[0].IsRackOpen);
                }
            }
            finally
            {
                Disconnect(instrument);
            }
            // without a connected instrument the instrument calls are refused
            Assert.False(instrument.IsConnected);
            Assert.ThrowsAny<Exception>(() => instrument.ReadPMTInfo());
            Assert.False(new UpperInstrument().Connect(InstrumentAddress.CreateSerialAddress("COM9")));
        }

        [Fact]
        public void TheUpperGuardPollsTheXAxisResultWhileAnAdjustmentIsPending()
        {
            UpperServerFixture.LoginAsAdmin();
            // the instrument is connected on the server without an UpperInstrument (so without its guard)
            IConnection conn = UpperService.Current.Conn;
            // Connecting through the protocol leaves the instrument connected on the server with
            // no UpperInstrument guard task running.
            var connect = conn.CreateProtocol<ConnectUpperInstrumentProtocol>();
            connect.PortName = UpperServerFixture.InstrumentPort;
            connect.Execute();
            Assert.True(connect.InsInfo.IsConnected);
            try
            {
                int[,] result = null;
                var adjusted = new ManualResetEventSlim();
                InstrumentControlHelper.AdjustXAxisResultCallback = x =>
                {
                    result = x;
                    adjusted.Set();
                };
                // Setting AdjustingXAxis marks an adjustment as pending; by the time the result
                // arrives it has been cleared again.
                InstrumentControlHelper.AdjustingXAxis = true;
                var adjust = conn.CreateProtocol<AdjustXAxisProtocol>();
                // One flag per channel slot, eight in all; only index 1 is selected, so
                // result[1,0] is the value checked.
                adjust.ChannelSelected = new[] { false, true, false, false, false, false, false, false };
                adjust.Execute();

                Assert.True(adjusted.Wait(15000), "the guard did not deliver the X-axis result");
                Assert.Equal(110, result[1, 0]);
                Assert.False(InstrumentControlHelper.AdjustingXAxis);
            }
            finally
            {
                // The static flag and callback are reset whatever happened, so later tests start
                // with no pending adjustment.
                InstrumentControlHelper.AdjustingXAxis = false;
                InstrumentControlHelper.AdjustXAxisResultCallback = null;
                conn.CreateProtocol<DisconnectUpperInstrumentProtocol>().Execute();
                // The match-all predicate reads off every packet received during this test, so
                // none is left on the shared connection for the next test.
                conn.ReadReceivedPackets(x => true, false);
            }
        }
    }
}
