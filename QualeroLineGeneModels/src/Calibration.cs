/*
 * Holds an experiment's fluorescence calibration: per-channel gains, crosstalk data, per-well
 * proportions and the passive reference dye. Crosstalk and proportion correction are turned on by
 * presence: each Enabled property just checks that its parameter object is non-null.
 * CalibrationInfo keeps no dye name of its own; it reads and writes the one in the
 * ExperimentProperty it was given, so the two stay the same value. The other classes are data
 * holders whose arrays are sized by AppConsts.ChannelCount, a temperature count or a gain count.
 */
namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 实验的荧光校准参数: 增益、串扰、孔间荧光比例与被动参考染料.
    /// </summary>
    [Serializable]
    public class CalibrationInfo
    {
        /// <summary>
        /// Must be non-null before PassiveReferenceDyeName is read or written.
        /// </summary>
        private readonly ExperimentProperty properties;

        public CalibrationInfo(ExperimentProperty properties)
        {
            this.properties = properties;
            // Crosstalk and FlrProportion are left null, so both corrections start off.
            Gain = new CaliGain();
        }

        public CaliGain Gain { get; set; }

        public CaliCrosstalk Crosstalk { get; set; }

        /// <summary>
        /// 串扰校正在有串扰参数时进行; 清除参数 (null) 即关闭.
        /// </summary>
        public bool CrosstalkEnabled
        {
            get { return Crosstalk != null; }
        }

        public CaliFlrProportion FlrProportion { get; set; }

        /// <summary>
        /// 孔间比例校正在有比例参数时进行; 清除参数 (null) 即关闭.
        /// </summary>
        public bool FlrProportionEnabled
        {
            get { return FlrProportion != null; }
        }

        /// <summary>
        /// 被动参考染料; 与 <see cref="ExperimentProperty.PassiveReferenceDyeName"/> 是同一个值.
        /// </summary>
        public string PassiveReferenceDyeName
        {
            get { return properties.PassiveReferenceDyeName; }
            set { properties.PassiveReferenceDyeName = value; }
        }
    }

    /// <summary>
    /// 各通道的增益.
    /// </summary>
    [Serializable]
    public class CaliGain
    {
        public CaliGain()
        {
            // One entry per channel (AppConsts.ChannelCount), each set to AppConsts.DefaultGain.
            Gains = new byte[AppConsts.ChannelCount];
            for (int i = 0; i < Gains.Length; i++)
                Gains[i] = AppConsts.DefaultGain;
        }

        public byte[] Gains { get; set; }

        public GainType GainType { get; set; }

        /// <summary>
        /// 自动增益的目标荧光.
        /// </summary>
        public double[] AutoGainTargetIntensities { get; set; }
    }

    /// <summary>
    /// 串扰校正参数: 各染料的串扰系数与各通道不同增益下的荧光强度.
    /// </summary>
    [Serializable]
    public class CaliCrosstalk : SerializableModel
    {
        public CaliCrosstalk()
        {
            DyeCoes = new DyeCoeCollection();
            Gains = new ChannelGainCollection();
        }

        protected CaliCrosstalk(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public DyeCoeCollection DyeCoes { get; private set; }

        public ChannelGainCollection Gains { get; private set; }
    }

    /// <summary>
    /// 一种染料在各通道上的荧光 (标定时测得), 以及熔解时随温度变化的荧光.
    /// </summary>
    [Serializable]
    public class DyeCoe
    {
        public DyeCoe(byte startTemp, byte tempCount)
        {
            StartTemp = startTemp;
            Gains = new byte[AppConsts.ChannelCount];
            Intensities = new double[AppConsts.ChannelCount];
            // A jagged array with one row per channel, each row tempCount long. For example,
            // StartTemp 40 and tempCount 60 cover temperatures 40 to 99.
            MeltIntensities = new double[AppConsts.ChannelCount][];
            for (int i = 0; i < AppConsts.ChannelCount; i++)
                MeltIntensities[i] = new double[tempCount];
        }

        public string DyeName { get; set; }

        /// <summary>
        /// 标定时各通道的增益.
        /// </summary>
        public byte[] Gains { get; set; }

        /// <summary>
        /// 标定时各通道的荧光强度.
        /// </summary>
        public double[] Intensities { get; set; }

        public byte StartTemp { get; set; }

        /// <summary>
        /// 熔解时各通道的荧光 [通道][温度 - StartTemp].
        /// </summary>
        public double[][] MeltIntensities { get; set; }

        public void SetMeltIntensity(int channelIndex, int temp, double value)
        {
            // A temperature is stored at column temp - StartTemp, so 45 with StartTemp 40 goes to
            // column 5. Temperatures outside the allocated range throw.
            MeltIntensities[channelIndex][temp - StartTemp] = value;
        }
    }

    [Serializable]
    public class DyeCoeCollection : List<DyeCoe>
    {
        public void Add(DyeCoeCollection dyeCoes)
        {
            // Appends all items of the other collection; the DyeCoe objects are shared, not
            // copied.
            AddRange(dyeCoes);
        }
    }

    /// <summary>
    /// 一个通道在各增益档位下测得的荧光强度.
    /// </summary>
    [Serializable]
    public class ChannelGain
    {
        public ChannelGain(byte channel, int maxGainNum)
        {
            Channel = channel;
            // maxGainNum is narrowed to a byte for MaxGain but used unchanged as the length of
            // Intensities.
            MaxGain = (byte)maxGainNum;
            Intensities = new double[maxGainNum];
        }

        /// <summary>
        /// 通道序号, 从 0 开始.
        /// </summary>
        public byte Channel { get; set; }

        public byte MaxGain { get; set; }

        /// <summary>
        /// 各增益档位的荧光 [增益 - 1].
        /// </summary>
        public double[] Intensities { get; set; }
    }

    [Serializable]
    public class ChannelGainCollection : List<ChannelGain>
    {
        public void Add(ChannelGainCollection gains)
        {
            // Appends all items of the other collection; the ChannelGain objects are shared, not
            // copied.
            AddRange(gains);
        }
    }

    /// <summary>
    /// 孔间荧光比例.
    /// </summary>
    [Serializable]
    public class CaliFlrProportion : SerializableModel
    {
        public CaliFlrProportion()
        {
        }

        protected CaliFlrProportion(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public double[] Proportions { get; set; }
    }

    /// <summary>
    /// 增益设置.
    /// </summary>
    [Serializable]
    public class GainSetting
    {
        public GainSetting()
        {
            // Defaults are a zoom factor of 2 per gain step and 8 gain levels.
            GainZoom = 2;
            MaxGainNum = 8;
        }

        /// <summary>
        /// 增益每升一档荧光放大的倍数 (无实测数据时使用).
        /// </summary>
        public double GainZoom { get; set; }

        public CrosstalkCoe CrosstalkFlag { get; set; }

        /// <summary>
        /// 自动增益每 3 个循环增加的增益数.
        /// </summary>
        public int AddGainValuePer3Cycle { get; set; }

        /// <summary>
        /// 串扰标定从该增益开始.
        /// </summary>
        public byte CrosstalkStartCycleGain { get; set; }

        /// <summary>
        /// 本底标定从该增益开始.
        /// </summary>
        public byte BaselineStartCycleGain { get; set; }

        /// <summary>
        /// 增益档数.
        /// </summary>
        public int MaxGainNum { get; set; }
    }
}
