/*
 * Holds calibration measurements. CaliBackground stores the background intensity for every well,
 * channel and gain in one flat array, ordered by well, then channel, then gain.
 * MeasuredReferenceGain is an enumerable list of per-dye reference gains. Both derive from
 * SerializableModel, and their protected (SerializationInfo, StreamingContext) constructors only
 * pass the arguments to the base class.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// 本底荧光 (基线) 标定: 每孔每通道每个增益的本底荧光.
    /// </summary>
    [Serializable]
    public class CaliBackground : SerializableModel
    {
        private int wellCount;
        private int channelCount;
        private byte gainCount;
        private double[] intensities;

        public CaliBackground(int wellCount, int channelCount, byte gainCount)
        {
            this.wellCount = wellCount;
            this.channelCount = channelCount;
            this.gainCount = gainCount;
            // The array size is the product of the three counts. For example, 96 wells × 8
            // channels × 8 gains gives 6144 entries.
            intensities = new double[wellCount * channelCount * gainCount];
        }

        protected CaliBackground(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public int WellCount
        {
            get { return wellCount; }
        }

        public int ChannelCount
        {
            get { return channelCount; }
        }

        public byte GainCount
        {
            get { return gainCount; }
        }

        /// <summary>
        /// 增益档的序号 (增益 - 1) 从 0 开始.
        /// </summary>
        public double GetIntensity(int wellIndex, int channelIndex, int gainIndex)
        {
            return intensities[IndexOf(wellIndex, channelIndex, gainIndex)];
        }

        public void SetIntensity(int wellIndex, int channelIndex, int gainIndex, double intensity)
        {
            intensities[IndexOf(wellIndex, channelIndex, gainIndex)] = intensity;
        }

        /// <summary>
        /// 一孔一通道各增益的本底, 下标为增益 - 1.
        /// </summary>
        public double[] GetIntensities(int wellIndex, int channelIndex)
        {
            // The array has one element per gain; index 0 holds the value for gain 1.
            double[] result = new double[gainCount];
            for (int gainIndex = 0; gainIndex < gainCount; gainIndex++)
                result[gainIndex] = GetIntensity(wellIndex, channelIndex, gainIndex);
            return result;
        }

        private int IndexOf(int wellIndex, int channelIndex, int gainIndex)
        {
            // With 6 channels and 8 gains, well 2, channel 1 and gain index 3 map to (2*6 + 1)*8 +
            // 3 = 107. Indices are not checked per dimension; only a position outside the whole
            // array throws.
            return (wellIndex * channelCount + channelIndex) * gainCount + gainIndex;
        }
    }
}

namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// 测得的参考增益: 每种染料一个增益.
    /// </summary>
    [Serializable]
    public class MeasuredReferenceGain : SerializableModel, IEnumerable<DyeReferenceGain>
    {
        private List<DyeReferenceGain> gains = new List<DyeReferenceGain>();

        public MeasuredReferenceGain()
        {
        }

        protected MeasuredReferenceGain(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public void Add(DyeReferenceGain gain)
        {
            gains.Add(gain);
        }

        public bool Remove(DyeReferenceGain gain)
        {
            // List.Remove removes the first occurrence of an equal item. DyeReferenceGain shows no
            // Equals override, so this means the same object.
            return gains.Remove(gain);
        }

        public IEnumerator<DyeReferenceGain> GetEnumerator()
        {
            return gains.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// 一种染料的参考增益.
    /// </summary>
    [Serializable]
    public class DyeReferenceGain
    {
        public string DyeName { get; set; }

        /// <summary>
        /// 通道, 从 1 开始.
        /// </summary>
        public int Channel { get; set; }

        public byte Gain { get; set; }
    }
}
