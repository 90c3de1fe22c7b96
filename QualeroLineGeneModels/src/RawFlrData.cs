/*
 * Stores one fluorescence sampling point (stage, cycle, temperature) as jagged arrays indexed
 * [channel][well], optionally with a separately kept unsmoothed copy. RawFlrDataCollection groups
 * such points and provides a lock object for changes made during a run. RawIntensities falls back
 * to Intensities whenever no separate copy was stored. DeepClone on both types copies the
 * intensity, channel-temperature and calibration arrays, so a clone can be edited without changing
 * the source.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 一次采样的荧光数据: [通道][孔].
    /// </summary>
    [Serializable]
    public class RawFlrData
    {
        public RawFlrData()
        {
        }

        /// <summary>
        /// Every channel row holds wellCount zeros. Because ChannelTemp starts at all zeros,
        /// GetTemp returns Temp until channel temperatures are filled in.
        /// </summary>
        public RawFlrData(int channelCount, int wellCount)
        {
            Intensities = new double[channelCount][];
            RawIntensities = new double[channelCount][];
            ChannelTemp = new double[channelCount];
            IsCalibrated = new bool[channelCount];
            for (int i = 0; i < channelCount; i++)
            {
                Intensities[i] = new double[wellCount];
                RawIntensities[i] = new double[wellCount];
            }
        }

        public byte StageIndex { get; set; }

        public int CycleIndex { get; set; }

        public double Temp { get; set; }

        /// <summary>
        /// 各通道采样时的温度 (熔解阶段).
        /// </summary>
        public double[] ChannelTemp { get; set; }

        /// <summary>
        /// 采样时该通道的温度; 没有通道温度时 (如转换的旧文件) 用 <see cref="Temp"/>.
        /// </summary>
        public double GetTemp(int channelIndex)
        {
            // A null array, an index past its end, or a value of 0 or below all count as not
            // recorded. Example: ChannelTemp {62.5, 0} with Temp 60 gives 62.5 for channel 0 and
            // 60 for channel 1.
            if (ChannelTemp != null && channelIndex < ChannelTemp.Length && ChannelTemp[channelIndex] > 0)
                return ChannelTemp[channelIndex];
            return Temp;
        }

        /// <summary>
        /// 荧光值 [通道][孔].
        /// </summary>
        public double[][] Intensities { get; set; }

        private double[][] rawIntensities;

        /// <summary>
        /// 未经平滑的原始荧光值 [通道][孔]; 没有另存一份时就是 <see cref="Intensities"/>.
        /// </summary>
        public double[][] RawIntensities
        {
            // When the backing field is null, the returned arrays are the Intensities arrays
            // themselves, so writing into them changes Intensities too.
            get { return rawIntensities ?? Intensities; }
            set { rawIntensities = value; }
        }

        /// <summary>
        /// 各通道是否已校准.
        /// </summary>
        public bool[] IsCalibrated { get; set; }

        /// <summary>
        /// 一个循环中各采样步骤的荧光 (多步采样时).
        /// </summary>
        public double[][] AllStepIntensities { get; set; }

        public RawFlrData DeepClone()
        {
            // MemberwiseClone copies the references, and the lines below replace them with copies.
            // Copying the backing field rather than the property keeps a null field null, so the
            // clone falls back to its own Intensities copy and shares nothing with the source.
            var data = (RawFlrData)MemberwiseClone();
            data.Intensities = Intensities == null ? null : Intensities.Select(x => x == null ? null : (double[])x.Clone()).ToArray();
            data.rawIntensities = rawIntensities == null ? null : rawIntensities.Select(x => x == null ? null : (double[])x.Clone()).ToArray();
            data.ChannelTemp = ChannelTemp == null ? null : (double[])ChannelTemp.Clone();
            data.IsCalibrated = IsCalibrated == null ? null : (bool[])IsCalibrated.Clone();
            return data;
        }
    }

    [Serializable]
    public class RawFlrDataCollection : List<RawFlrData>
    {
        public RawFlrDataCollection()
        {
        }

        public RawFlrDataCollection(IEnumerable<RawFlrData> items) : base(items)
        {
        }

        [NonSerialized]
        private object syncObj;

        /// <summary>
        /// 运行中增删数据时加锁用.
        /// </summary>
        public object SyncObj
        {
            get
            {
                // Created on first use. The field is NonSerialized, so a deserialized collection
                // gets a new lock object the first time it is read.
                if (syncObj == null)
                    syncObj = new object();
                return syncObj;
            }
        }

        public RawFlrDataCollection DeepClone()
        {
            // Each point is cloned in order. The new collection starts with no lock object of its
            // own until SyncObj is read.
            return new RawFlrDataCollection(this.Select(x => x.DeepClone()));
        }
    }
}
