using System;
using System.ComponentModel;
using Qualero.LineGene.Models;
using Qualero.LineGene.Services;

namespace Qualero.LineGene.View.Controllers
{
    /// <summary>
    /// Runs one experiment on the current instrument through the run service of the services
    /// layer (<see cref="ExpService"/>), and tells when the run starts and ends.
    /// </summary>
    public class RunExperimentController
    {
        private readonly IInstrument _instrument;

        public RunExperimentController(Experiment exper)
        {
            _instrument = PcrInstrument.Current;
            ExpService = _instrument.CreateController(exper);
        }

        /// <summary>
        /// Raised on the running thread when the run begins and when it has ended.
        /// </summary>
        public event EventHandler RunStarted;

        public event EventHandler RunStopped;

        public IExperimentRunController ExpService { get; private set; }

        public IExperimentRunContext RunExperimentContext
        {
            get { return ExpService.Context; }
        }

        public bool IsConnected
        {
            get { return _instrument.IsConnected; }
        }

        public bool IsBusy
        {
            get { return _instrument.IsBusy; }
        }

        public bool IsNeedDry
        {
            get { return _instrument.IsNeedDry(); }
        }

        /// <summary>
        /// Connects the instrument again at the address it was last connected to, or offline when it
        /// never was connected, to the first instrument that the search finds; false when there is
        /// none or it does not answer.
        /// </summary>
        public bool Connect()
        {
            var address = _instrument.ConnectedAddress;
            var cancel = new CancelEventArgs();
            if (address == null && !AppHelper.IsOnlineMode)
                PcrInstrument.EnumInstrument((serialNo, port) => { address = InstrumentAddress.CreateSerialAddress(port); cancel.Cancel = true; }, cancel);
            return address != null && _instrument.Connect(address);
        }

        public void SendDry(Action dryEndCallback)
        {
            _instrument.SendDry(dryEndCallback);
        }

        /// <summary>
        /// Runs the experiment; returns when the run has ended.
        /// </summary>
        public void Run()
        {
            OnRunStarted();
            try
            {
                ExpService.Run();
            }
            finally
            {
                OnRunStopped();
            }
        }

        /// <summary>
        /// Watches the experiment running on the server as a run of its own; returns when the run
        /// has ended.
        /// </summary>
        public void SeeRunningExper()
        {
            OnRunStarted();
            try
            {
                ExpService.SeeRunningExper();
            }
            finally
            {
                OnRunStopped();
            }
        }

        public void Stop()
        {
            ExpService.Stop(ExperimentStopReason.UserStop);
        }

        public void PlusCycle()
        {
            ExpService.PlusCycle();
        }

        public void MinusCycle()
        {
            ExpService.MinusCycle();
        }

        public void SkipCurrentRunStage()
        {
            ExpService.SkipCurrentRunStage();
        }

        private void OnRunStarted()
        {
            var handler = RunStarted;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnRunStopped()
        {
            var handler = RunStopped;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
