/*
 * Holds the instrument the user has chosen and the last known list of available instruments, keyed
 * by string.
 */
using System.Collections.Generic;

namespace Qualero.LineGene.Services
{
    public class UpperInstrumentsInfo
    {
        private Dictionary<string, Qualero.LineGene.Models.InstrumentState> _availableInstruments;
        /// <summary>
        /// 当前用户所使用的仪器
        /// 可能不可用
        /// </summary>
        public IInstrument CurrentInstrument;
        /// <summary>
        /// 可用的仪器列表
        /// </summary>
        public Dictionary<string, Qualero.LineGene.Models.InstrumentState> AvailableInstruments
        {
            // Never returns null: a missing or null-assigned dictionary is replaced by an empty
            // one on read.
            get
            {
                if (_availableInstruments == null)
                {
                    _availableInstruments = new Dictionary<string, Qualero.LineGene.Models.InstrumentState>();
                }
                return _availableInstruments;
            }
            set { _availableInstruments = value; }
        }
        public void SetCurrentInstrument(IInstrument instrument)
        {
            CurrentInstrument = instrument;
        }

        public void Refresh(bool isNeedRefresh)
        {
            // Queries the instrument side through the current run service provider; that call also
            // assigns the same dictionary to UpperService.UpperInstrumentsInfo.
            _availableInstruments = UpperService.Current.RunExperServProvider.GetAvailableInstruments(isNeedRefresh);
        }
    }
}
