// Stand-in for the upper server: its database of users, permissions, templates and experiments,
// kept in memory.
namespace Qualero.LineGene.Stubs.UpperServer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Qualero.LineGene.Models;
    using Qualero.LineGene;

    /// <summary>
    /// Users, permissions, templates and experiments. Every member locks the store, so sessions and
    /// runs can use it from their own threads. Results follow the protocol: 1 success, 0 failure.
    /// </summary>
    public class UpperStore
    {
        /// <summary>
        /// Wrong passwords in a row that lock a user.
        /// </summary>
        public const int MaxFailedPasswordAttempts = 5;

        public static readonly string[] AllPermissions = { "user:manage", "exper:run", "exper:view", "exper:manage" };

        private readonly object _sync = new object();
        private readonly List<UserInfo> _users = new List<UserInfo>();
        private readonly Dictionary<int, List<string>> _permissions = new Dictionary<int, List<string>>();
        private readonly List<TemplateInfo> _templates = new List<TemplateInfo>();
        private readonly Dictionary<string, byte[]> _templateFiles = new Dictionary<string, byte[]>();
        private readonly List<ExperRecord> _experiments = new List<ExperRecord>();
        private readonly EncryptionHelper _encryption = new EncryptionHelper();
        private int _nextUserId = 1;
        private int _nextTemplateId = 1;
        private int _nextExperId = 1;

        private class ExperRecord
        {
            public ExperFileInfo Info;
            public byte[] File;
        }

        /// <summary>
        /// A store holding the user "admin" with every permission.
        /// </summary>
        public UpperStore(string adminPassword)
        {
            string salt = _encryption.GetRandomString();
            UserInfo admin = new UserInfo
            {
                UserName = "admin",
                PasswordSalt = salt,
                Password = _encryption.Md5Encrypt(salt + adminPassword),
                CreateTime = DateTime.Now,
            };
            AddUser(admin);
            int adminId = _users.Single(x => x.UserName == "admin").UserID;
            foreach (string permission in AllPermissions)
                AddPermission(new UserPermission { UserID = adminId, Permission = permission });
        }

        #region Users and permissions

        /// <summary>
        /// Checks the plain password against the salted hash; wrong passwords count towards a lock.
        /// </summary>
        public UserLoginResult Login(UserInfo request, string address)
        {
            lock (_sync)
            {
                UserLoginResult result = new UserLoginResult();
                UserInfo user = request == null ? null : _users.FirstOrDefault(x => x.UserName == request.UserName);
                if (user == null)
                    result.Result = UserLoginResults.InvalidUserName;
                else if (user.Disabled)
                    result.Result = UserLoginResults.Disabled;
                else if (user.Locked)
                    result.Result = UserLoginResults.Locked;
                else if (!IsPassword(user, request.Password))
                {
                    user.FailedPasswordAttemptCount++;
                    if (user.FailedPasswordAttemptCount >= MaxFailedPasswordAttempts)
                    {
                        user.Locked = true;
                        user.LastLockedTime = DateTime.Now;
                    }
                    result.Result = UserLoginResults.InvalidPassword;
                }
                else
                {
                    user.FailedPasswordAttemptCount = 0;
                    user.LastLoginTime = DateTime.Now;
                    user.LastLoginAddress = address;
                    result.Result = UserLoginResults.Success;
                    result.CurrentUserSet = new CurrentUserSet { UserInfo = Copy(user), UserPermissions = GetPermissions(user.UserID) };
                }
                return result;
            }
        }

        public List<string> GetPermissions(int userId)
        {
            lock (_sync)
            {
                List<string> permissions;
                return _permissions.TryGetValue(userId, out permissions) ? new List<string>(permissions) : new List<string>();
            }
        }

        public bool HasPermission(int userId, string permission)
        {
            return GetPermissions(userId).Contains(permission);
        }

        public List<UserInfo> QueryUsers()
        {
            lock (_sync)
                return _users.Select(Copy).ToList();
        }

        /// <summary>
        /// The password arrives already hashed with its salt. Fails for an empty or taken name.
        /// </summary>
        public int AddUser(UserInfo user)
        {
            lock (_sync)
            {
                if (user == null || string.IsNullOrEmpty(user.UserName) || _users.Any(x => x.UserName == user.UserName))
                    return 0;
                user = Copy(user);
                user.UserID = _nextUserId++;
                _users.Add(user);
                return 1;
            }
        }

        public int UpdateUser(UserInfo user)
        {
            lock (_sync)
            {
                int index = user == null ? -1 : _users.FindIndex(x => x.UserID == user.UserID);
                if (index < 0 || string.IsNullOrEmpty(user.UserName) || _users.Any(x => x.UserName == user.UserName && x.UserID != user.UserID))
                    return 0;
                _users[index] = Copy(user);
                return 1;
            }
        }

        public ChangePasswordResults ChangePassword(ChangePasswordSet set)
        {
            lock (_sync)
            {
                UserInfo user = set == null || set.User == null ? null : _users.FirstOrDefault(x => x.UserID == set.User.UserID);
                if (user == null || string.IsNullOrEmpty(set.NewPassword))
                    return ChangePasswordResults.ChangeFailed;
                if (!IsPassword(user, set.OldPassword))
                    return ChangePasswordResults.OldPasswordWrong;
                user.PasswordSalt = _encryption.GetRandomString();
                user.Password = _encryption.Md5Encrypt(user.PasswordSalt + set.NewPassword);
                return ChangePasswordResults.ChangeSuccess;
            }
        }

        public int DeleteUser(int userId)
        {
            lock (_sync)
            {
                _permissions.Remove(userId);
                return _users.RemoveAll(x => x.UserID == userId) > 0 ? 1 : 0;
            }
        }

        public int AddPermission(UserPermission permission)
        {
            lock (_sync)
            {
                if (permission == null || string.IsNullOrEmpty(permission.Permission) || !_users.Any(x => x.UserID == permission.UserID))
                    return 0;
                List<string> permissions;
                if (!_permissions.TryGetValue(permission.UserID, out permissions))
                    _permissions[permission.UserID] = permissions = new List<string>();
                if (!permissions.Contains(permission.Permission))
                    permissions.Add(permission.Permission);
                return 1;
            }
        }

        public int DeletePermissions(int userId)
        {
            lock (_sync)
            {
                if (!_users.Any(x => x.UserID == userId))
                    return 0;
                _permissions.Remove(userId);
                return 1;
            }
        }

        private bool IsPassword(UserInfo user, string password)
        {
            return password != null && _encryption.Md5Encrypt((user.PasswordSalt ?? string.Empty) + password) == user.Password;
        }

        private static UserInfo Copy(UserInfo user)
        {
            return (UserInfo)Clone(user);
        }

        #endregion

        #region Templates

        public List<TemplateInfo> QueryTemplates()
        {
            lock (_sync)
                return _templates.Select(x => (TemplateInfo)Clone(x)).ToList();
        }

        /// <summary>
        /// Updates the record with the same ID, or else with the same category and name, or adds one
        /// created by <paramref name="user"/>.
        /// </summary>
        public int SaveTemplate(TemplateInfo info, UserInfo user)
        {
            lock (_sync)
            {
                if (info == null || string.IsNullOrEmpty(info.TemplateName))
                    return 0;
                TemplateInfo record = _templates.FirstOrDefault(x => x.TemplateID == info.TemplateID)
                    ?? _templates.FirstOrDefault(x => x.TemplateCategory == info.TemplateCategory && x.TemplateName == info.TemplateName);
                if (record == null)
                {
                    record = new TemplateInfo { TemplateID = _nextTemplateId++, CreateUserID = user.UserID, CreateUserName = user.UserName, CreateTime = DateTime.Now };
                    _templates.Add(record);
                }
                else if (record.TemplateCategory != info.TemplateCategory || record.TemplateName != info.TemplateName)
                {
                    byte[] file;
                    if (_templateFiles.TryGetValue(TemplateKey(record), out file))
                    {
                        _templateFiles.Remove(TemplateKey(record));
                        _templateFiles[TemplateKey(info)] = file;
                    }
                }
                record.TemplateCategory = info.TemplateCategory;
                record.TemplateName = info.TemplateName;
                record.TemplateFullPath = info.TemplateFullPath;
                record.PlateType = info.PlateType;
                return 1;
            }
        }

        /// <summary>
        /// Keeps the file under the template's category and name.
        /// </summary>
        public int UploadTemplate(byte[] file, TemplateInfo info)
        {
            lock (_sync)
            {
                if (file == null || info == null || string.IsNullOrEmpty(info.TemplateName))
                    return 0;
                _templateFiles[TemplateKey(info)] = file;
                return 1;
            }
        }

        public byte[] DownloadTemplate(int templateId)
        {
            lock (_sync)
            {
                TemplateInfo record = _templates.FirstOrDefault(x => x.TemplateID == templateId);
                byte[] file;
                return record != null && _templateFiles.TryGetValue(TemplateKey(record), out file) ? file : null;
            }
        }

        public int DeleteTemplate(int templateId)
        {
            lock (_sync)
            {
                TemplateInfo record = _templates.FirstOrDefault(x => x.TemplateID == templateId);
                if (record == null)
                    return 0;
                _templates.Remove(record);
                if (!_templates.Any(x => TemplateKey(x) == TemplateKey(record)))
                    _templateFiles.Remove(TemplateKey(record));
                return 1;
            }
        }

        private static string TemplateKey(TemplateInfo info)
        {
            return (info.TemplateCategory ?? string.Empty) + "\n" + info.TemplateName;
        }

        #endregion

        #region Experiments

        /// <summary>
        /// Records whose Deleted flag equals the condition's, filtered by each condition: ExperName
        /// and Executor with "like" (contains) or "="; StartTime and EndTime compared by date.
        /// </summary>
        public List<ExperFileInfo> QueryExperiments(UpperExperQueryCond cond)
        {
            lock (_sync)
            {
                bool isDeleted = cond != null && cond.isDeleted;
                IEnumerable<ExperFileInfo> infos = _experiments.Select(x => x.Info).Where(x => x.Deleted == isDeleted);
                if (cond != null && cond.queryConds != null)
                {
                    foreach (QueryCond q in cond.queryConds)
                    {
                        QueryCond c = q;
                        Matches(new ExperFileInfo(), c); // refuses an unknown column or operator even when nothing is left to filter
                        infos = infos.Where(x => Matches(x, c));
                    }
                }
                return infos.Select(x => (ExperFileInfo)Clone(x)).ToList();
            }
        }

        private static bool Matches(ExperFileInfo info, QueryCond cond)
        {
            switch (cond.Name)
            {
                case "ExperName":
                    return MatchesText(info.ExperName, cond);
                case "Executor":
                    return MatchesText(info.ExecutorName, cond);
                case "StartTime":
                    return MatchesDate(info.StartTime, cond);
                case "EndTime":
                    return MatchesDate(info.EndTime, cond);
                default:
                    throw new ArgumentException("Unknown query column " + cond.Name);
            }
        }

        private static bool MatchesText(string text, QueryCond cond)
        {
            string value = Convert.ToString(cond.Value, CultureInfo.InvariantCulture) ?? string.Empty;
            text = text ?? string.Empty;
            if (cond.Operator == "like")
                return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            if (cond.Operator == "=")
                return text == value;
            throw new ArgumentException("Unknown text operator " + cond.Operator);
        }

        private static bool MatchesDate(DateTime time, QueryCond cond)
        {
            DateTime value = cond.Value is DateTime ? (DateTime)cond.Value : DateTime.Parse(Convert.ToString(cond.Value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            int compare = time.Date.CompareTo(value.Date);
            switch (cond.Operator)
            {
                case "=": return compare == 0;
                case ">": return compare > 0;
                case ">=": return compare >= 0;
                case "<=": return compare <= 0;
                case "<": return compare < 0;
                default: throw new ArgumentException("Unknown date operator " + cond.Operator);
            }
        }

        /// <summary>
        /// Stores the experiment; when Properties.ExperID names a record, that record is updated.
        /// </summary>
        public int UploadExperiment(Experiment exper, UserInfo user)
        {
            if (exper == null)
                return 0;
            lock (_sync)
            {
                int id;
                ExperRecord record = int.TryParse(exper.Properties.ExperID, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                    ? _experiments.FirstOrDefault(x => x.Info.ExperID == id) : null;
                if (record == null)
                {
                    record = NewRecord(exper, user);
                }
                else
                {
                    record.Info.UpdateUserName = user.UserName;
                    record.Info.UpdateTime = DateTime.Now;
                }
                Describe(record.Info, exper);
                record.File = ToFile(exper);
                return 1;
            }
        }

        /// <summary>
        /// Records an experiment that starts running; returns its ID (also set as Properties.ExperID).
        /// </summary>
        public int AddRunningExperiment(Experiment exper, UserInfo user)
        {
            lock (_sync)
            {
                ExperRecord record = NewRecord(exper, user);
                record.Info.ExecutorName = user.UserName;
                Describe(record.Info, exper);
                record.File = ToFile(exper);
                return record.Info.ExperID;
            }
        }

        /// <summary>
        /// Stores the experiment of a run (at its end).
        /// </summary>
        public void UpdateRunningExperiment(int experId, Experiment exper)
        {
            lock (_sync)
            {
                ExperRecord record = _experiments.FirstOrDefault(x => x.Info.ExperID == experId);
                if (record == null)
                    return;
                Describe(record.Info, exper);
                record.File = ToFile(exper);
            }
        }

        public byte[] DownloadExperiment(int experId)
        {
            lock (_sync)
            {
                ExperRecord record = _experiments.FirstOrDefault(x => x.Info.ExperID == experId);
                return record == null ? null : record.File;
            }
        }

        /// <summary>
        /// Moves the experiment to the recycle bin, or removes it for good.
        /// </summary>
        public int DeleteExperiment(int experId, bool realDelete)
        {
            lock (_sync)
            {
                ExperRecord record = _experiments.FirstOrDefault(x => x.Info.ExperID == experId);
                if (record == null)
                    return 0;
                if (realDelete)
                    _experiments.Remove(record);
                else
                    record.Info.Deleted = true;
                return 1;
            }
        }

        public int RecoverExperiment(int experId)
        {
            lock (_sync)
            {
                ExperRecord record = _experiments.FirstOrDefault(x => x.Info.ExperID == experId && x.Info.Deleted);
                if (record == null)
                    return 0;
                record.Info.Deleted = false;
                return 1;
            }
        }

        /// <summary>
        /// Removes for good those of the experiments that are in the recycle bin; returns how many.
        /// </summary>
        public int ClearExperiments(IList<int> experIds)
        {
            lock (_sync)
            {
                if (experIds == null)
                    return 0;
                return _experiments.RemoveAll(x => x.Info.Deleted && experIds.Contains(x.Info.ExperID));
            }
        }

        private ExperRecord NewRecord(Experiment exper, UserInfo user)
        {
            ExperRecord record = new ExperRecord();
            record.Info = new ExperFileInfo { ExperID = _nextExperId++, CreateUserName = user.UserName, CreateTime = DateTime.Now };
            record.Info.UpdateUserName = user.UserName;
            record.Info.UpdateTime = record.Info.CreateTime;
            exper.Properties.ExperID = record.Info.ExperID.ToString(CultureInfo.InvariantCulture);
            _experiments.Add(record);
            return record;
        }

        private static void Describe(ExperFileInfo info, Experiment exper)
        {
            info.Purpose = string.IsNullOrEmpty(exper.Properties.Purpose) ? ExperimentPurpose.Normal : exper.Properties.Purpose;
            info.ExperType = I18nHelper.GetEnumName(exper.Properties.ExperimentType);
            info.ExperName = exper.Properties.Name;
            if (!string.IsNullOrEmpty(exper.Properties.UserName))
                info.ExecutorName = exper.Properties.UserName;
            info.Notes = exper.Properties.Comment;
            info.SerialNo = exper.RunInfo.SerialNo;
            info.StartTime = exper.RunInfo.StartTime;
            info.EndTime = exper.RunInfo.EndTime;
        }

        /// <summary>
        /// The experiment file (the program's own format).
        /// </summary>
        public static byte[] ToFile(Experiment exper)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new ModelSerializer<Experiment>(ModelFileHelper.GetModelFlag(typeof(Experiment))).Save(stream, exper, null);
                return stream.ToArray();
            }
        }

        #endregion

        private static object Clone(object value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }
    }
}
