using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// One line of a command file in the form "Command,Parameter[,PlateType]". Renaming a constant
    /// changes what the parser matches. PlateType stays null when the line has only two fields, and
    /// PLATE_TYPE_* lists its values.
    /// </summary>
    public class MetroCommand
    {
        ///<summary>
        /// 打开命令
        /// </summary>
        public const string OPEN_COMMAND = "OPEN";
        ///<summary>
        /// 新建命令
        /// </summary>
        public const string NEW_COMMAND = "NEW";
        ///<summary>
        /// 查看命令
        /// </summary>
        public const string SEE_COMMAND = "SEE";
        ///<summary>
        /// 执行固件升级命令
        /// 传过来的参数为PlateType
        /// </summary>
        public const string UPGRADE_COMMAND = "UPGRADE";


        /// <summary>
        /// 实验类型：绝对定量
        /// </summary>
        public const string EXPERIMENT_ABSOLUTE = "ABSOLUTE";
        /// <summary>
        /// 实验类型：相对定量
        /// </summary>
        public const string EXPERIMENT_RELATIVE = "RELATIVE";
        /// <summary>
        /// 实验类型：SNP分析
        /// </summary>
        public const string EXPERIMENT_SNP = "SNP";
        /// <summary>
        /// 实验类型：High Resolution Melt（HRM）分析
        /// </summary>
        public const string EXPERIMENT_HRM = "HRM";
        /// <summary>
        /// 实验类型：Cross Talk测试
        /// </summary>
        public const string EXPERIMENT_CROSSTALKTEST = "CROSSTALK_TEST";
        /// <summary>
        /// 实验类型：基因表达
        /// </summary>
        public const string EXPERIMENT_GENE_STUDY = "GENE_STUDY";
        ///<summary>
        /// 继续运行实验命令
        /// </summary>
        public const string RUNNING_EXPERIMENT = "RUNNING_EXPERIMENT";
        ///<summary>
        /// 固件升级命令
        /// </summary>
        public const string FIRMWARE_UPGRADE = "FIRMWARE";

        /// <summary>
        /// 4800孔板类型
        /// </summary>
        public const string PLATE_TYPE_4800 = "4800";
        /// <summary>
        /// 9600孔板类型
        /// </summary>
        public const string PLATE_TYPE_9600 = "9600";
        /// <summary>
        /// 1600孔板类型
        /// </summary>
        public const string PLATE_TYPE_1600 = "1600";

        /// <summary>
        /// 指令
        /// </summary>
        public string Command;
        /// <summary>
        /// 参数
        /// </summary>
        public string Parameter;

        /// <summary>
        /// 孔板类型
        /// </summary>
        public string PlateType;
        
    }
}
