namespace Qualero.LineGene.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// 上位机上的用户. 密码保存为 MD5(PasswordSalt + 明文) 的十六进制串 (<see cref="EncryptionHelper.Md5Encrypt"/>);
    /// 登录时 Password 放的是明文.
    /// </summary>
    [Serializable]
    public class UserInfo
    {
        public int UserID { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string PasswordSalt { get; set; }

        public bool Disabled { get; set; }

        public bool Locked { get; set; }

        public DateTime CreateTime { get; set; }

        /// <summary>
        /// 从未登录时为 DateTime.MinValue.
        /// </summary>
        public DateTime LastLoginTime { get; set; }

        public string LastLoginAddress { get; set; }

        /// <summary>
        /// 从未锁定时为 DateTime.MinValue.
        /// </summary>
        public DateTime LastLockedTime { get; set; }

        /// <summary>
        /// 连续输错密码的次数.
        /// </summary>
        public int FailedPasswordAttemptCount { get; set; }
    }

    /// <summary>
    /// 登录结果. 同一结果的别名取同一值.
    /// </summary>
    [Serializable]
    public enum UserLoginResults
    {
        Success = 0,
        Successful = Success,

        /// <summary>没有这个用户.</summary>
        InvalidUserName = 1,
        InvalidUsername = InvalidUserName,

        /// <summary>密码不对.</summary>
        InvalidPassword = 2,
        InvalidPwd = InvalidPassword,

        /// <summary>用户已停用.</summary>
        Disabled = 3,

        /// <summary>用户已锁定 (密码输错次数过多).</summary>
        Locked = 4,

        /// <summary>没有登录的权限.</summary>
        Denied = 5,
        InsufficientPermission = Denied,

        /// <summary>登录没有成功 (其它原因).</summary>
        Failed = 6,
        Exception = Failed,

        /// <summary>上位机出错.</summary>
        Error = 7,
    }

    /// <summary>
    /// 登录结果: 结果、登录的用户与权限、可用的仪器.
    /// </summary>
    [Serializable]
    public class UserLoginResult
    {
        public UserLoginResults Result { get; set; }

        /// <summary>
        /// 登录成功时的用户与权限.
        /// </summary>
        public CurrentUserSet CurrentUserSet { get; set; }

        /// <summary>
        /// 上位机上的仪器: 端口名 → 状态.
        /// </summary>
        public Dictionary<string, InstrumentState> AvailableInstruments { get; set; }
    }

    /// <summary>
    /// 当前登录的用户与其权限 ("user:manage", "exper:run", "exper:view", "exper:manage"). 没有登录时 UserInfo 为 null.
    /// </summary>
    [Serializable]
    public class CurrentUserSet
    {
        public CurrentUserSet()
        {
            UserPermissions = new List<string>();
        }

        public UserInfo UserInfo { get; set; }

        public List<string> UserPermissions { get; set; }
    }

    /// <summary>
    /// 用户的一项权限.
    /// </summary>
    [Serializable]
    public class UserPermission
    {
        public int UserID { get; set; }

        public string Permission { get; set; }
    }

    /// <summary>
    /// 修改密码: 用户 (按 UserID 找) 与新旧密码 (明文).
    /// </summary>
    [Serializable]
    public class ChangePasswordSet
    {
        public UserInfo User { get; set; }

        public string OldPassword { get; set; }

        public string NewPassword { get; set; }
    }

    [Serializable]
    public enum ChangePasswordResults
    {
        /// <summary>没有改成 (如用户不存在).</summary>
        ChangeFailed = 0,

        ChangeSuccess = 1,

        OldPasswordWrong = 2,
    }

    /// <summary>
    /// 上位机协议的结果码 (整数结果).
    /// </summary>
    public static class OperationResult
    {
        public const int Success = 1;
    }

    /// <summary>
    /// 上位机服务的信息.
    /// </summary>
    [Serializable]
    public class UpperServiceInfo
    {
        public string UpperServiceName { get; set; }

        public string UpperServiceIP { get; set; }

        /// <summary>
        /// 上位机服务监听的端口.
        /// </summary>
        public int PortName { get; set; }

        /// <summary>
        /// 上位机上是否有实验在运行.
        /// </summary>
        public bool IsRunning { get; set; }
    }

    /// <summary>
    /// 上位机上的模板记录.
    /// </summary>
    [Serializable]
    public class TemplateInfo
    {
        public int TemplateID { get; set; }

        public string TemplateCategory { get; set; }

        public string TemplateName { get; set; }

        /// <summary>
        /// 模板在客户端的完整路径.
        /// </summary>
        public string TemplateFullPath { get; set; }

        /// <summary>
        /// 板的孔数.
        /// </summary>
        public int PlateType { get; set; }

        public int CreateUserID { get; set; }

        public string CreateUserName { get; set; }

        public DateTime CreateTime { get; set; }
    }

    /// <summary>
    /// 上位机上的实验记录.
    /// </summary>
    [Serializable]
    public class ExperFileInfo
    {
        public int ExperID { get; set; }

        /// <summary>
        /// 实验用途 (ExperimentPurpose), "Normal" 为普通实验.
        /// </summary>
        public string Purpose { get; set; }

        /// <summary>
        /// 实验类型的名字 (消息 "ExperimentType.名字" 的键).
        /// </summary>
        public string ExperType { get; set; }

        public string ExperName { get; set; }

        /// <summary>
        /// 运行实验的用户.
        /// </summary>
        public string ExecutorName { get; set; }

        public string Notes { get; set; }

        public string SerialNo { get; set; }

        public DateTime StartTime { get; set; }

        /// <summary>
        /// 没有结束时为 DateTime.MinValue.
        /// </summary>
        public DateTime EndTime { get; set; }

        /// <summary>
        /// 已删除 (在回收站中).
        /// </summary>
        public bool Deleted { get; set; }

        public string CreateUserName { get; set; }

        public DateTime CreateTime { get; set; }

        public string UpdateUserName { get; set; }

        public DateTime UpdateTime { get; set; }
    }

    /// <summary>
    /// 上位机实验的查询条件: 列 ExperName、Executor (like 或 =) 与 StartTime、EndTime (=, &gt;, &gt;=, &lt;=, &lt;; 按日期比较),
    /// 以及查已删除的还是未删除的.
    /// </summary>
    [Serializable]
    public class UpperExperQueryCond
    {
        public UpperExperQueryCond()
        {
            queryConds = new List<QueryCond>();
        }

        public List<QueryCond> queryConds { get; set; }

        public bool isDeleted { get; set; }
    }

    /// <summary>
    /// 保存登录信息 (config/user.cfg) 用的加密, 以及用户密码的散列.
    /// user.cfg 只由本程序写和读, DES 的密钥是本程序自己的常量.
    /// </summary>
    public class EncryptionHelper
    {
        private static readonly byte[] DesKey = Encoding.ASCII.GetBytes("LGuser#1");
        private static readonly byte[] DesIV = Encoding.ASCII.GetBytes("qPCRcfg2");
        private const string RandomChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private const int RandomStringLength = 8;

        /// <summary>
        /// DES 加密 (UTF-8), 结果为 Base64 (不含逗号, 可放进 user.cfg 的一栏).
        /// </summary>
        public string EncryptDES(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            using (var des = new DESCryptoServiceProvider())
            using (var stream = new MemoryStream())
            {
                using (var crypto = new CryptoStream(stream, des.CreateEncryptor(DesKey, DesIV), CryptoStreamMode.Write))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// 解密 <see cref="EncryptDES"/> 的结果; 不是它的结果时抛出 FormatException 或 CryptographicException.
        /// </summary>
        public string DecryptDES(string encrypted)
        {
            if (encrypted == null) throw new ArgumentNullException("encrypted");
            byte[] data = Convert.FromBase64String(encrypted);
            using (var des = new DESCryptoServiceProvider())
            using (var stream = new MemoryStream())
            {
                using (var crypto = new CryptoStream(stream, des.CreateDecryptor(DesKey, DesIV), CryptoStreamMode.Write))
                    crypto.Write(data, 0, data.Length);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// 密码散列: MD5 (UTF-8) 的小写十六进制串.
        /// </summary>
        public string Md5Encrypt(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// 随机串 (字母与数字), 用作密码的盐.
        /// </summary>
        public string GetRandomString()
        {
            byte[] bytes = new byte[RandomStringLength];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            var sb = new StringBuilder(RandomStringLength);
            foreach (byte b in bytes)
                sb.Append(RandomChars[b % RandomChars.Length]);
            return sb.ToString();
        }
    }
}
