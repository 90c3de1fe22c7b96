/*
 * Holds the numeric and on/off settings used by the calculation code as process-wide static
 * properties, each backed by a private static field. SetThreshold first resets every setting to
 * built-in defaults, then overrides them from "add" elements of an XML file whose key attribute
 * equals a property name; if the file cannot be read, it writes a new file holding the defaults.
 * The loaded or created document stays in a static field so WriteThreshold can later push the
 * current property values back into it and save it. Both methods enumerate the public static
 * properties by reflection, and both rely on XMLConfigHelper, whose static root name is set by its
 * read and create calls.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using System.Reflection;
using System.Globalization;

namespace Qualero.LineGene.Algorithms
{
    public static class CalculateConfig
    {

        /// <summary>
        /// Shared logger: loading and writing report any exception here by message only and never
        /// rethrow, so a caller cannot tell from the call whether it succeeded.
        /// </summary>
        private static Qualero.LineGene.Commons.Log.ILogger logger = Qualero.LineGene.Commons.Log.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These fields hold no logic of their own; each is read and written through the public
        /// property declared below, and the XML key a setting is stored under is that property's
        /// name, not the field's name.
        /// </summary>
        static int _CtDefaultAlgorithm;//0-ANSIS算法 1-三次样条算法
        static int _QuanCurveAlgorithm;//定量曲线默认算法0-5参数逻辑曲线算法 1-4参数逻辑曲线算法
        static bool _IsRelative;//是否使用相对荧光值计算阈值
        static bool _IsProcLeftLower;//判断Ct时是否存在曲线左端低于起始Cycle的荧光值
        static bool _IsLowClustering;//低浓度筛选开关
        static bool _IsSD10;//样品C值是否显示10SD噪点水平

        static bool _IsShowBelowThreshold;//是否显示低于Ct阈值的数据
        static bool _IsPCJudge;//阳性判读开关

        //12.20     
        static bool _IsShowNoiseMargin;//是否显示噪点边界

        //11.30 QC反应管--Ct阈值范围
        static double _SDMThreshold;
        /// <summary>
        /// _SDMThreshold starts at 0 and _SDTimes at 10 in SetDefaultThreshold; the file keys are
        /// SDMThreshold and SDTimes, and the latter is parsed as a whole number.
        /// </summary>
        static int _SDTimes;

        //12.19
        static double _flrstartenddiff;
        static bool _IsUseSfittingCurve;//Ct默认算法开关

        /// <summary>
        /// _minThreshold and _maxThreshold default to 100 and 200, but SetThreshold reads each key
        /// independently, so nothing in this class keeps the minimum below the maximum if the file
        /// says otherwise.
        /// </summary>
        static double _minThreshold;
        static double _HighConDeltaQProb;
        static double _DAProb;
        static bool _IsDATakeFirst;
        static double _maxThreshold;
        static bool _IsPreFiltering;
        static bool _IsZhishan;
        static double _FittingParam;

        /// <summary>
        /// _MaxTmCount defaults to 2 and is parsed with Convert.ToInt32, so a file value such as
        /// "2.0" raises a format error that ends the whole load.
        /// </summary>
        static int _MaxTmCount;
        static double _MinAbsTmHeight;

        //11.14
        static double _peakjudgeprob;
        /// <summary>
        /// _FittingScore defaults to 0 and, like every double setting here, is read with '.' as the
        /// decimal separator whatever the machine's culture.
        /// </summary>
        static double _FittingScore;
        static bool _IsConvexPeak;//凹凸峰判断参数
        static double _SelfHeightProb;
        static bool _IsMeltFitting;

        /// <summary>
        ///新熔解分析参数
        /// </summary>
        static bool _IsMeltNewFiltering;
        static double _NewMeltHeightProb;
        static double _NewMeltPeakThreshold;
        /// <summary>
        /// Parsed as Int32 from the key NewMeltSupsmoParam, with a default of 0.
        /// </summary>
        static int _NewMeltSupsmoParam;//熔点峰平滑次数
        static double _MainPeakRmThresholdProb;
        static double _NewMeltFittingParam;

        static bool _IsNewMeltTempFitting;//是否拟合温度
        /// <summary>
        /// Parsed with Convert.ToInt32; SetThreshold accepts any integer here, not only the two
        /// values listed beside the field.
        /// </summary>
        static int _NewMeltCrosstalkMethod;//串扰补偿方法：0线性 1非线性

        //1207
        static bool _Is96A;//A板时Y方向取四
        static bool _IsBumpsPadding;//过万是否使用10万补齐底孔
        static double _AbsMaxRmThreshold;//新熔解RFU峰值阈值  

        /// <summary>
        /// Document from the most recent SetThreshold call, whether loaded or newly created;
        /// WriteThreshold edits and saves this same instance, so it has effect only after
        /// SetThreshold has assigned it.
        /// </summary>
        static XmlDocument xml;

        /// <summary>
        /// Every public static property is picked up by the reflection in the properties getter, so
        /// a property added here is written by WriteThreshold and by the file-creation branch under
        /// its own name, but SetThreshold reads it back only if a branch for that name is added
        /// there too.
        /// </summary>
        public static int CtDefaultAlgorithm { get { return _CtDefaultAlgorithm; } set { _CtDefaultAlgorithm = value; } }
        public static int QuanCurveAlgorithm { get { return _QuanCurveAlgorithm; } set { _QuanCurveAlgorithm = value; } }
        public static bool IsRelative { get { return _IsRelative; } set { _IsRelative = value; } }
        public static bool IsProcLeftLower { get { return _IsProcLeftLower; } set { _IsProcLeftLower = value; } }
        public static bool IsLowClustering { get { return _IsLowClustering; } set { _IsLowClustering = value; } }
        public static bool IsSD10 { get { return _IsSD10; } set { _IsSD10 = value; } }
        public static bool IsShowBelowThreshold { get { return _IsShowBelowThreshold; } set { _IsShowBelowThreshold = value; } }
        public static bool IsPCJudge { get { return _IsPCJudge; } set { _IsPCJudge = value; } }
        public static bool IsShowNoiseMargin { get { return _IsShowNoiseMargin; } set { _IsShowNoiseMargin = value; } }


        public static double SDMThreshold { get { return _SDMThreshold; } set { _SDMThreshold = value; } }
        public static int SDTimes { get { return _SDTimes; } set { _SDTimes = value; } }
        /// <summary>
        /// Wraps the lower-case field _flrstartenddiff; renaming this property would change the XML
        /// key it is saved and read under, while renaming the field would not.
        /// </summary>
        public static double FlrStartEndDiff { get { return _flrstartenddiff; } set { _flrstartenddiff = value; } }
        public static bool IsUseSfittingCurve { get { return _IsUseSfittingCurve; } set { _IsUseSfittingCurve = value; } }


        public static double MinThreshold { get { return _minThreshold; } set { _minThreshold = value; } }
        public static double HighConDeltaQProb { get { return _HighConDeltaQProb; } set { _HighConDeltaQProb = value; } }
        public static double DAProb { get { return _DAProb; } set { _DAProb = value; } }
        public static bool IsDATakeFirst { get { return _IsDATakeFirst; } set { _IsDATakeFirst = value; } }
        public static double MaxThreshold { get { return _maxThreshold; } set { _maxThreshold = value; } }
        public static bool IsPreFiltering { get { return _IsPreFiltering; } set { _IsPreFiltering = value; } }
        public static bool IsZhishan { get { return _IsZhishan; } set { _IsZhishan = value; } }
        public static double FittingParam { get { return _FittingParam; } set { _FittingParam = value; } }

        public static int MaxTmCount { get { return _MaxTmCount; } set { _MaxTmCount = value; } }
        public static double MinAbsTmHeight { get { return _MinAbsTmHeight; } set { _MinAbsTmHeight = value; } }
        public static double PeakJudgeProb { get { return _peakjudgeprob; } set { _peakjudgeprob = value; } }
        public static double FittingScore { get { return _FittingScore; } set { _FittingScore = value; } }
        public static bool IsConvexPeak { get { return _IsConvexPeak; } set { _IsConvexPeak = value; } }
        public static double SelfHeightProb { get { return _SelfHeightProb; } set { _SelfHeightProb = value; } }
        public static bool IsMeltFitting { get { return _IsMeltFitting; } set { _IsMeltFitting = value; } }
        public static bool IsMeltNewFiltering { get { return _IsMeltNewFiltering; } set { _IsMeltNewFiltering = value; } }
        public static double NewMeltHeightProb { get { return _NewMeltHeightProb; } set { _NewMeltHeightProb = value; } }
        public static double NewMeltPeakThreshold { get { return _NewMeltPeakThreshold; } set { _NewMeltPeakThreshold = value; } }
        public static int NewMeltSupsmoParam { get { return _NewMeltSupsmoParam; } set { _NewMeltSupsmoParam = value; } }
        public static double MainPeakRmThresholdProb { get { return _MainPeakRmThresholdProb; } set { _MainPeakRmThresholdProb = value; } }
        public static double NewMeltFittingParam { get { return _NewMeltFittingParam; } set { _NewMeltFittingParam = value; } }

        public static bool IsNewMeltTempFitting { get { return _IsNewMeltTempFitting; } set { _IsNewMeltTempFitting = value; } }
        public static int NewMeltCrosstalkMethod { get { return _NewMeltCrosstalkMethod; } set { _NewMeltCrosstalkMethod = value; } }

        public static bool Is96A { get { return _Is96A; } set { _Is96A = value; } }
        public static bool IsBumpsPadding { get { return _IsBumpsPadding; } set { _IsBumpsPadding = value; } }
        public static double AbsMaxRmThreshold { get { return _AbsMaxRmThreshold; } set { _AbsMaxRmThreshold = value; } }


 

        /// <summary>
        /// 设置 默认
        /// </summary>
        private static void SetDefaultThreshold()
        {
            // Every setting is reset here before the file is read, so keys absent from the file,
            // and keys after a failed parse, get these values rather than whatever an earlier
            // SetThreshold call left.
            CtDefaultAlgorithm = 1;
            QuanCurveAlgorithm = 1;
            IsProcLeftLower = true;
            IsSD10 = true;
            //是否拟合
            IsUseSfittingCurve = false;
            IsRelative = true;
            IsShowBelowThreshold = false;
            IsPCJudge = true;//阳性判读开关
            IsShowNoiseMargin = true;//是否显示噪点边界
            //11.30
            SDMThreshold = 0;
            SDTimes = 10;
      
            //12.19
            FlrStartEndDiff = 300;
            MinThreshold = 100;
            MaxThreshold = 200;
            HighConDeltaQProb = 0.55;
            IsPreFiltering = true;
            IsLowClustering = true;
            IsZhishan = false;//线性衍生上限
            FittingParam = 0.6;// 非线性
            MaxTmCount = 2;
            MinAbsTmHeight = 0;
            PeakJudgeProb = 0.06;//14.绝对荧光值相对于DQ1达到特定百分比时判定为峰
            FittingScore = 0;
            IsConvexPeak = true;//凹凸峰判断参数
            SelfHeightProb = 0.23;
            IsMeltFitting = true;

            //新熔解分析
            IsMeltNewFiltering = true;
            NewMeltHeightProb = 0.25;
            NewMeltPeakThreshold = 50;
            MainPeakRmThresholdProb = 0.6;
            NewMeltSupsmoParam = 0;//熔点峰平滑次数
            NewMeltFittingParam = 0.35;
            IsNewMeltTempFitting = false;

            NewMeltCrosstalkMethod = 1;//0线性 1非线性

            Is96A = false;//A板（X方向取四）
            IsBumpsPadding = true;//8万补齐10万


            AbsMaxRmThreshold = 50;

            DAProb = 0.3;
            // These are also the values a newly created file contains, because the create branch
            // of SetThreshold serializes the properties right after this method has run.
            IsDATakeFirst = true;
        }



        /// <summary>
        /// Returns the public properties of CalculateConfig, static ones included and this one too,
        /// which is why callers skip the name "properties"; reflection does not guarantee an order,
        /// so the order of appended nodes can vary.
        /// </summary>
        public static PropertyInfo[] properties
        {
            get
            {
                return typeof(CalculateConfig).GetProperties();
            }
        }



        /// <summary>
        /// Must run before WriteThreshold: it applies defaults, loads path into the shared xml
        /// field and applies recognised keys. Example: a file holding only add key="SDTimes"
        /// value="5" leaves every setting at its default except SDTimes, which becomes 5.
        /// </summary>
        public static void SetThreshold(string path)
        {

            try
            {
                // A new NumberFormatInfo is culture-independent; with '.' as the separator, a
                // double such as "0.35" parses the same on machines whose culture uses a comma.
                // The Int32 and Boolean parses below do not use it.
                NumberFormatInfo nfi = new NumberFormatInfo();
                nfi.NumberDecimalSeparator = ".";//手动设置小数点

                SetDefaultThreshold();

                // readXml returns null on any failure, for a missing file and a malformed one
                // alike, so both reach the else branch, which replaces the file at path with a
                // defaults-only file.
                xml = XMLConfigHelper.readXml(path);
                if (xml != null)//xml不为空
                {
                    // Children of the root element, found by the root name readXml has just stored
                    // in XMLConfigHelper.
                    XmlNodeList xnList = XMLConfigHelper.getNodeList(xml);

                    if (xnList != null)
                    {
                        foreach (XmlNode xn in xnList)
                        {
                            // readXml keeps comments, so comment children must be skipped before
                            // the cast to XmlElement below.
                            if (xn.NodeType == XmlNodeType.Comment) continue;

                            XmlElement xe = (XmlElement)xn;//可遍历

                            // Elements lacking either the key or the value attribute are skipped
                            // silently.
                            if (xe.HasAttribute("key"))//是否含有属性为”key“的属性
                            {
                                if (xe.HasAttribute("value"))
                                {
                                    string name = xe.GetAttribute("key");
                                    string value = xe.GetAttribute("value");

                                    // Names compare exactly and case-sensitively. Keys that match
                                    // no branch are ignored, and for a repeated key the later
                                    // element wins, because each match simply overwrites the
                                    // property.
                                    if (name == "FlrStartEndDiff")
                                    {
                                        if (value != null)
                                        {
                                            // Example: "300.5" gives 300.5; an empty value throws
                                            // FormatException, which ends the loop at this
                                            // element.
                                            FlrStartEndDiff = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "IsProcLeftLower")
                                    {
                                        if (value != null)
                                        {
                                            // Convert.ToBoolean accepts "true" or "False" in any
                                            // letter case, with surrounding whitespace; "1" or
                                            // "yes" throws FormatException.
                                            IsProcLeftLower = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "IsLowClustering")
                                    {
                                        if (value != null)
                                        {
                                            IsLowClustering = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "DAProb")
                                    {
                                        if (value != null)
                                        {
                                            DAProb = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "IsDATakeFirst")
                                    {
                                        if (value != null)
                                        {
                                            IsDATakeFirst = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "IsSD10")
                                    {
                                        if (value != null)
                                        {
                                            IsSD10 = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "PeakJudgeProb")
                                    {
                                        if (value != null)
                                        {
                                            PeakJudgeProb = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "CtDefaultAlgorithm")
                                    {
                                        if (value != null)
                                        {
                                            // Convert.ToInt32 uses the current culture and accepts
                                            // only whole numbers, so "1" works and "1.0" throws.
                                            CtDefaultAlgorithm = Convert.ToInt32(value);
                                        }
                                    }
                                    else if (name == "IsShowBelowThreshold")
                                    {
                                        if (value != null)
                                        {
                                            IsShowBelowThreshold = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "IsPCJudge")
                                    {
                                        if (value != null)
                                        {
                                            IsPCJudge = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "IsRelative")
                                    {
                                        if (value != null)
                                        {
                                            IsRelative = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "QuanCurveAlgorithm")
                                    {
                                        if (value != null)
                                        {
                                            QuanCurveAlgorithm = Convert.ToInt32(value);
                                        }
                                    }
                                    else if (name == "FittingParam")
                                    {
                                        if (value != null)
                                        {
                                            FittingParam = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "FittingScore")
                                    {
                                        if (value != null)
                                        {
                                            FittingScore = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "IsZhishan")
                                    {
                                        if (value != null)
                                        {
                                            IsZhishan = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "SDMThreshold")
                                    {
                                        if (value != null)
                                        {
                                            SDMThreshold = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "SDTimes")
                                    {
                                        if (value != null)
                                        {
                                            SDTimes = Convert.ToInt32(value);
                                        }
                                    }
                                    else if (name == "IsShowNoiseMargin")
                                    {
                                        if (value != null)
                                        {
                                            IsShowNoiseMargin = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "MaxTmCount")
                                    {
                                        if (value != null)
                                        {
                                            MaxTmCount = Convert.ToInt32(value);
                                        }
                                    }
                                    else if (name == "MinAbsTmHeight")
                                    {
                                        if (value != null)
                                        {
                                            MinAbsTmHeight = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "IsUseSfittingCurve")
                                    {
                                        if (value != null)
                                        {
                                            IsUseSfittingCurve = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "MinThreshold")
                                    {
                                        if (value != null)
                                        {
                                            MinThreshold = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "HighConDeltaQProb")
                                    {
                                        if (value != null)
                                        {
                                            HighConDeltaQProb = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "MaxThreshold")
                                    {
                                        if (value != null)
                                        {
                                            MaxThreshold = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "IsPreFiltering")
                                    {
                                        if (value != null)
                                        {
                                            IsPreFiltering = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "IsConvexPeak")
                                    {
                                        if (value != null)
                                        {
                                            IsConvexPeak = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "SelfHeightProb")
                                    {
                                        if (value != null)
                                        {
                                            SelfHeightProb = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "IsMeltFitting")
                                    {
                                        if (value != null)
                                        {
                                            IsMeltFitting = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "IsMeltNewFiltering")
                                    {
                                        if (value != null)
                                        {
                                            IsMeltNewFiltering = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "NewMeltHeightProb")
                                    {
                                        if (value != null)
                                        {
                                            NewMeltHeightProb = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "NewMeltSupsmoParam")
                                    {
                                        if (value != null)
                                        {
                                            NewMeltSupsmoParam = Convert.ToInt32(value);
                                        }
                                    }
                                    else if (name == "NewMeltPeakThreshold")
                                    {
                                        if (value != null)
                                        {
                                            NewMeltPeakThreshold = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "MainPeakRmThresholdProb")
                                    {
                                        if (value != null)
                                        {
                                            MainPeakRmThresholdProb = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "NewMeltFittingParam")
                                    {
                                        if (value != null)
                                        {
                                            NewMeltFittingParam = Convert.ToDouble(value, nfi);
                                        }
                                    }
                                    else if (name == "IsNewMeltTempFitting")
                                    {
                                        if (value != null)
                                        {
                                            IsNewMeltTempFitting = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "NewMeltCrosstalkMethod")
                                    {
                                        if (value != null)
                                        {
                                            NewMeltCrosstalkMethod = Convert.ToInt32(value);
                                        }
                                    }
                                    else if (name == "Is96A")
                                    {
                                        if (value != null)
                                        {
                                            Is96A = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "IsBumpsPadding")
                                    {
                                        if (value != null)
                                        {
                                            IsBumpsPadding = Convert.ToBoolean(value);
                                        }
                                    }
                                    else if (name == "AbsMaxRmThreshold")
                                    {
                                        if (value != null)
                                        {
                                            AbsMaxRmThreshold = Convert.ToDouble(value, nfi);
                                        }
                                    }

                                }
                            }
                        }//遍历完成
                    }
                }
                else    //文件不存在, 则创建.
                {
                    // New document with root "calculate". readXml accepts any root name, since it
                    // stores whatever root it loads.
                    xml = XMLConfigHelper.createXml("calculate");

                    // Each value is written in invariant culture; for example, IsRelative true
                    // becomes "True" and FittingParam 0.6 becomes "0.6", which the Boolean and nfi
                    // parses above read back unchanged.
                    foreach (PropertyInfo property in properties)
                    {
                        // Skips the reflection getter itself, whose value is a PropertyInfo array
                        // and not a setting.
                        if (property.Name != "properties")
                            XMLConfigHelper.addNode(xml, property.Name, Convert.ToString(property.GetValue(null, null), CultureInfo.InvariantCulture));
                    }

                    // The result of SaveXml is not checked; a save failure is only logged inside
                    // the helper.
                    XMLConfigHelper.SaveXml(xml, path);
                }
            }
            catch (Exception ex)
            {
                // Any parse or XML error lands here and stops the loop at that element. Settings
                // applied before it keep their file values, the rest keep the defaults, and the
                // file is not rewritten.
                logger.Error(ex.Message);
            }

        }

        /// <summary>
        /// 将参数写入配置
        /// </summary>
        /// <param name="path">路径</param>
        public static void WriteThreshold(string path)
        {
            // Pushes the current property values into the document from the last SetThreshold call
            // and saves it to path only when something changed. Nothing happens when xml was never
            // assigned. path need not be the path the document was loaded from.
            try
            {
                if (xml != null)
                {
                    // getNodeList finds the root through XMLConfigHelper's static root name; if
                    // another document was read or created through that helper since SetThreshold,
                    // the lookup uses that other name, and a failed lookup throws into the catch
                    // below.
                    XmlNodeList xnList = XMLConfigHelper.getNodeList(xml);
                    bool isWrite = false;
                    // Records every key already in the file, so the second loop appends only the
                    // properties the file lacks.
                    List<string> foundKeys = new List<string>();

                    if (xnList != null)
                    {
                        foreach (XmlNode xn in xnList)
                        {
                            if (xn.NodeType == XmlNodeType.Comment) continue;

                            XmlElement xe = (XmlElement)xn;//可遍历

                            if (xe.HasAttribute("key"))//是否含有属性为”key“的属性
                            {
                                if (xe.HasAttribute("value"))
                                {
                                    string name = xe.GetAttribute("key");//目前的赋值
                                    // The key is recorded before any comparison, so a key whose
                                    // stored value already matches still counts as present and is
                                    // not added a second time.
                                    foundKeys.Add(name);
                                    string value = xe.GetAttribute("value");

                                    // Each element is compared with every property; elements whose
                                    // key matches no property are left as they are.
                                    foreach (PropertyInfo property in properties)
                                    {
                                        string key = property.Name;//将将要赋值
                                        // Invariant-culture text, so the comparison and the stored
                                        // value use the same form SetThreshold reads back.
                                        string newValue = Convert.ToString(property.GetValue(null, null), CultureInfo.InvariantCulture);//将要赋的新值
                                        // The comparison is textual. A file value "0.60" for
                                        // FittingParam 0.6 differs from "0.6" and is rewritten,
                                        // and "true" is rewritten as "True", though both parse to
                                        // the same value.
                                        if (name == key && value != newValue)
                                        {
                                            if (value != null)
                                            {
                                                xe.SetAttribute("value", newValue);
                                            }
                                            // Marks the document dirty so it is saved after the
                                            // loops.
                                            isWrite = true;
                                        }
                                    }
                                }
                            }
                        }

                        // Properties added in code since the file was written are appended with
                        // their current values; for example, a file without AbsMaxRmThreshold
                        // gains key "AbsMaxRmThreshold" with value "50" while the default is in
                        // effect.
                        foreach (PropertyInfo property in properties)
                        {
                            if (property.Name != "properties" && !foundKeys.Contains(property.Name))
                            {
                                XMLConfigHelper.addNode(xml, property.Name, Convert.ToString(property.GetValue(null, null), CultureInfo.InvariantCulture));
                                isWrite = true;
                            }
                        }

                        // When every value already matches, the file is left untouched, its
                        // timestamp included.
                        if (isWrite)
                        {
                            XMLConfigHelper.SaveXml(xml, path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in SetThreshold, only the message is logged, and changes made to the
                // in-memory document before the error stay in it unsaved.
                logger.Error(ex.Message);
            }

        }

    }
}
