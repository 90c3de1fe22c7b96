/*
 * Stores samples in one SQLite table as name/value rows and reads them back as dictionaries. Each
 * sample is a group of rows that share one integer ID, with one row per column name and an
 * optional second value that wins when read. The constructor builds a connection string and
 * creates the file and table when the file is absent. Each public method opens its own connection
 * through NewConnection and disposes it before returning. Filtered reads first resolve matching
 * IDs through QueryIds, which intersects the ID sets of all conditions, and then load each ID's
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services.DataQuery
{
    /// <summary>
    /// 可实现数据的增、删、改、查
    /// 支持SQLite数据库
    /// </summary>
    public class DataAccessor
    {
        #region SQLs

        /// <summary>
        /// On an empty table max() still yields one row, holding NULL, which GetMaxID maps to 0.
        /// </summary>
        private static readonly string SQL_SAMPLE_GET_MAX_ID = "select max(ID) from Samples";
        /// <summary>
        /// Ordering by ID keeps each sample's rows adjacent, which the read-all branch of Query
        /// relies on to split rows into samples.
        /// </summary>
        private static readonly string SQL_SAMPLE_READ_ALL = "select ID, ColumnName, ColumnValue, ColumnValue2 from Samples order by ID";
        private static readonly string SQL_SAMPLE_READ_BY_ID = "select ID, ColumnName, ColumnValue, ColumnValue2 from Samples where ID = @ID";
        /// <summary>
        /// Used with ColumnName set to the sample-id column to find a sample's ID from its sample
        /// id value.
        /// </summary>
        private static readonly string SQL_SAMPLE_READ_BY_COLUMN = "select ID, ColumnName, ColumnValue, ColumnValue2 from Samples where ColumnName=@ColumnName and ColumnValue=@ColumnValue";
        private static readonly string SQL_SAMPLE_INSERT = "insert into Samples(ID, ColumnName, ColumnValue, ColumnValue2) values(@ID, @ColumnName, @ColumnValue, @ColumnValue2)";
        private static readonly string SQL_SAMPLE_DELETE_BY_ID = "delete from Samples where ID = @ID";

        /// <summary>
        /// Only these strings may be spliced into the comparison SQL in QueryIds; any other
        /// operator is rejected before the command text is built.
        /// </summary>
        private static readonly string[] AllowedOperators = { "=", "==", "<>", "!=", "<", "<=", ">", ">=" };

        #endregion

        #region Constructors

        /// <summary>
        /// 以指定的数据库创建数据服务
        /// </summary>
        public DataAccessor(string dbPath, string password = null)
        {
            this.DataPath = dbPath;

            // FailIfMissing=True makes opening fail when the file is absent, which is why the
            // constructor creates the file itself afterwards.
            if (string.IsNullOrEmpty(password))
                ConnectionString = string.Format("Data Source={0};FailIfMissing=True", dbPath);
            else
                ConnectionString = string.Format("Data Source={0};Password={1};FailIfMissing=True", dbPath, password);

            // Must run after ConnectionString is assigned, because table creation opens a
            // connection through NewConnection.
            CreateDbFileIfNotExists(dbPath, password);
        }

        #endregion

        #region Public Member(s)

        public readonly string DataPath;

        #endregion

        #region Private Fields

        private readonly string ConnectionString;

        protected static ILogger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Basic Methods

        /// <summary>
        /// 将所有属性插入数据库中
        /// </summary>
        /// <param name="samples">一个样本算一行</param>
        public void Insert(IEnumerable<IEnumerable<SampleDataColumn>> samples)
        {
            // All rows share one transaction: if any insert throws, the transaction is disposed
            // without Commit and none of the rows are kept.
            using (DbConnection conn = NewConnection())
            using (DbTransaction tran = conn.BeginTransaction())
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tran;
                cmd.CommandText = SQL_SAMPLE_INSERT;

                // Each column becomes one row; a column whose ID and ColumnName already exist
                // violates the composite primary key and aborts the whole batch.
                foreach (var sample in samples)
                {
                    foreach (var column in sample)
                    {
                        // The command is reused for every row, so the previous row's parameters
                        // are cleared before the new ones are added.
                        cmd.Parameters.Clear();
                        AddDbParameter(cmd, "ID", column.ID);
                        AddDbParameter(cmd, "ColumnName", column.ColumnName);
                        AddDbParameter(cmd, "ColumnValue", column.ColumnValue);
                        AddDbParameter(cmd, "ColumnValue2", column.ColumnValue2);

                        cmd.ExecuteNonQuery();
                    }
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// 获取当前最大的ID
        /// </summary>
        public int GetMaxID()
        {
            using (DbConnection conn = NewConnection())
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = SQL_SAMPLE_GET_MAX_ID;
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    // The aggregate returns a single row, so the fallback return below is reached
                    // only if the reader yields nothing.
                    if (reader.Read())
                        return reader.IsDBNull(0) ? 0 : reader.GetInt32(0);      //ID is Int32, key word is sequence
                }

                return 0; //当前数据库没有ID
            }
        }

        /// <summary>
        /// 根据样本ID，缺省返回-1
        /// </summary>
        public int GetIDBySampleId(string sampleId)
        {
            using (DbConnection conn = NewConnection())
            using (DbCommand cmd = conn.CreateCommand())
            {
                // A null or empty sampleId becomes DBNull through AddDbParameter, and an "="
                // comparison with NULL matches no row, so such input returns -1.
                cmd.CommandText = SQL_SAMPLE_READ_BY_COLUMN;
                AddDbParameter(cmd, "ColumnName", KnownColumns.SampleId);
                AddDbParameter(cmd, "ColumnValue", sampleId);

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    // Only the first matching row is read; if several samples share a sample id,
                    // which one is returned depends on SQLite's row order.
                    if (reader.Read())
                        return reader.GetInt32(0);
                }
            }

            return -1;
        }

        /// <summary>
        /// Resolves many sample ids on one connection and returns the distinct IDs in the order
        /// they are first found; ids with no match add nothing, and an empty input gives an empty
        /// array.
        /// </summary>
        public int[] GetIDsBySampleIds(string[] sampleIds)
        {
            List<int> ids = new List<int>();

            using (DbConnection conn = NewConnection())
            using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = SQL_SAMPLE_READ_BY_COLUMN;
                foreach (var sampleId in sampleIds)
                {
                    cmd.Parameters.Clear();
                    AddDbParameter(cmd, "ColumnName", KnownColumns.SampleId);
                    AddDbParameter(cmd, "ColumnValue", sampleId);

                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var id = reader.GetInt32(0);
                            // The Contains check is linear per row, and it keeps the result in
                            // first-seen order.
                            if (!ids.Contains(id)) ids.Add(id);     //注意ised可能重复多次
                        }
                    }
                }

            }

            return ids.ToArray();
        }


        /// <summary>
        /// 根据ID，删除Sample所有属性
        /// </summary>
        /// <param name="id">Sample对应的ID</param>
        public int DeleteByID(int id)
        {
            using (var conn = NewConnection())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = SQL_SAMPLE_DELETE_BY_ID;

                AddDbParameter(cmd, "ID", id);

                // The count is the number of rows removed, one per stored column of the sample,
                // not the number of samples; it is 0 when the ID does not exist.
                int result = cmd.ExecuteNonQuery();

                return result;
            }
        }

        /// <summary>
        /// 比上一个方法更快，可以删除多行
        /// </summary>
        public int DeleteByIDs(int[] ids)
        {
            int result = 0;

            using (var conn = NewConnection())
            using (var tran = conn.BeginTransaction())
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tran;
                cmd.CommandText = SQL_SAMPLE_DELETE_BY_ID;

                // One parameter object is created once and only its Value changes per ID; the
                // initial 0 is overwritten before any execution.
                var param = AddDbParameter(cmd, "ID", 0);

                foreach (int id in ids)
                {
                    param.Value = id;

                    // Totals rows across IDs: two samples with 5 and 3 columns give 8. The
                    // transaction commits only after every delete has run.
                    result += cmd.ExecuteNonQuery();
                }

                tran.Commit();
            }

            return result;
        }

        /// <summary>
        /// 根据所有设定的条件查询满足条件的记录
        /// </summary>
        public IEnumerable<Dictionary<string, string>> Query(IEnumerable<QueryCond> conds)
        {
            List<Dictionary<string, string>> samples = new List<Dictionary<string, string>>();

            using (DbConnection conn = NewConnection())
            using (DbCommand cmd = conn.CreateCommand())
            {
                // A null or empty conds selects the read-all branch; otherwise rows are loaded per
                // matching ID.
                if (conds != null && conds.Count() > 0)
                {
                    var ids = QueryIds(cmd, conds);     //此方法是在分析各个条件
                    // QueryIds returns null when no ID satisfies every condition, and Query passes
                    // that on as null rather than as an empty list.
                    if (ids == null || ids.Count() == 0) 
                        return null;

                    cmd.CommandText = SQL_SAMPLE_READ_BY_ID;
                    // One query runs per ID, so samples follow QueryIds' order until the final
                    // sort.
                    foreach (var id in ids)
                    {
                        cmd.Parameters.Clear();
                        AddDbParameter(cmd, "ID", id);

                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            Dictionary<string, string> sample = new Dictionary<string, string>();
                            while (reader.Read())
                            {
                                var key = reader.IsDBNull(1) ? null : reader.GetString(1);      //ColumnName
                                var value1 = reader.IsDBNull(2) ? null : reader.GetString(2);   //ColumnValue
                                var value2 = reader.IsDBNull(3) ? null : reader.GetString(3);   //ColumnValue2

                                // ColumnValue2 wins whenever it is not NULL; otherwise ColumnValue
                                // is used. Dictionary.Add throws if two rows of one sample carry
                                // the same key.
                                sample.Add(key, value2 ?? value1);       //带上此标志表示是特殊列，扩展区的内容
                            }

                            samples.Add(sample);
                        }
                    }
                }
                else
                {
                    //返回全部样本
                    cmd.CommandText = SQL_SAMPLE_READ_ALL;
                    int current_id = -1;
                    using (DbDataReader reader = cmd.ExecuteReader())
                    {
                        var sample = new Dictionary<string, string>();
                        while (reader.Read())
                        {
                            var id = reader.GetInt32(0);      //ID
                            var key = reader.IsDBNull(1) ? null : reader.GetString(1);      //ColumnName
                            var value1 = reader.IsDBNull(2) ? null : reader.GetString(2);   //ColumnValue
                            var value2 = reader.IsDBNull(3) ? null : reader.GetString(3);   //ColumnValue2

                            // Rows arrive sorted by ID, and a change of ID closes the dictionary
                            // being filled. For IDs 1,1,2 the first two rows form one sample and
                            // the third starts a new one, which is added after the loop.
                            if (current_id > 0 && id != current_id)
                            {
                                samples.Add(sample);
                                sample = new Dictionary<string, string>();
                            }
                            current_id = id;

                            sample.Add(key, value2 ?? value1);       //带上此标志表示是特殊列，扩展区的内容
                        }
                        // Adds the last sample, which the loop never closes; skipped when the
                        // table is empty.
                        if (sample.Count > 0) samples.Add(sample);
                    }
                }
            }

            // Both branches report "nothing found" as null.
            if (samples.Count == 0) return null;

            // Sorts by the sample-id column as a string with the default comparer; samples without
            // that column sort as empty strings, ahead of any non-empty id.
            samples = samples.OrderBy(x => x.ContainsKey(KnownColumns.SampleId) ? x[KnownColumns.SampleId] : string.Empty).ToList();

            return samples;
        }

        /// <summary>
        /// 根据所有设定的条件查询满足条件的记录ID
        /// </summary>
        private IEnumerable<int> QueryIds(DbCommand cmd, IEnumerable<QueryCond> conds)
        {
            // Starts as null so that the first condition's IDs seed the set; later conditions only
            // narrow it, which gives AND semantics.
            IList<int> recordsIds = null;
            foreach (QueryCond cond in conds)
            {
                List<int> ids = new List<int>();

                cmd.Parameters.Clear();

                // The operator is compared exactly, so "LIKE" or " like" takes the other branch
                // and is rejected by the operator check.
                if (cond.Operator == "like")
                {
                    // SQLite's own like() ignores ASCII case; this pragma makes it case-sensitive
                    // on this connection.
                    cmd.CommandText = "PRAGMA case_sensitive_like = ON";
                    // In like(@ColumnValue, ColumnValue) the first argument is the pattern, so
                    // each stored value is tested against the wrapped search text set further
                    // down.
                    cmd.ExecuteNonQuery();
                    //SQLite数据库没有like的关键词，因此使用的是自编的UDF
                    cmd.CommandText = "select distinct ID from Samples where ColumnName=@ColumnName and like(@ColumnValue, ColumnValue)";
                }
                else
                {
                    // The compared expression follows the CLR type of cond.Value, so numbers and
                    // dates compare by value rather than as text. With Value 30 (int) and ">=",
                    // the filter becomes cast(ColumnValue as int) >= @ColumnValue, so "100" ranks
                    // above "30". Other types compare the raw text.
                    string stringName = "ColumnValue";
                    if (cond.Value is int)
                    {
                        stringName = "cast(ColumnValue as int)";
                    }
                    else if (cond.Value is double)
                    {
                        stringName = "cast(ColumnValue as real)";
                    }
                    else if (cond.Value is DateTime)
                    {
                        stringName = "date(ColumnValue)";
                        // Writes the formatted string back into the caller's QueryCond, so the
                        // condition no longer holds a DateTime after this call; date(ColumnValue)
                        // produces the same yyyy-MM-dd form for the comparison.
                        cond.Value = ((DateTime)cond.Value).ToString("yyyy-MM-dd");
                    }

                    // A null or unlisted operator throws ArgumentException before any SQL is
                    // built; the trimmed operator is what gets spliced in.
                    if (cond.Operator == null || Array.IndexOf(AllowedOperators, cond.Operator.Trim()) < 0)
                        throw new ArgumentException("Unsupported query operator.");

                    cmd.CommandText = string.Format("select distinct ID from Samples where ColumnName=@ColumnName and {0} {1} @ColumnValue", stringName, cond.Operator.Trim());
                }

                AddDbParameter(cmd, "ColumnName", cond.Name);
                // Wrapping the value in % makes a substring match: Value "ab" becomes "%ab%". A %
                // or _ inside the value still acts as a wildcard.
                if (cond.Operator == "like") AddDbParameter(cmd, "ColumnValue", "%" + cond.Value + "%");
                else AddDbParameter(cmd, "ColumnValue", cond.Value);

                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) ids.Add(reader.GetInt32(0));      //ID is Int32
                }

                // The intersection keeps the order of the first condition's IDs: {1,2,3} followed
                // by {3,1} gives {1,3}.
                if (recordsIds == null) recordsIds = ids;
                else recordsIds = recordsIds.Where(x => ids.Contains(x)).ToList();

                // Returns as soon as the running intersection is empty and skips the remaining
                // conditions.
                if (recordsIds.Count == 0) return null; //当第一个条件满足的时，后面的条件不满足则整个结果为空。
            }

            // Query calls this only with at least one condition, so a result reaching here is a
            // non-empty list.
            return recordsIds;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each call opens a fresh connection that the caller owns and must dispose; opening throws
        /// if the file is missing, because of FailIfMissing.
        /// </summary>
        private DbConnection NewConnection()
        {
            var cnn = new SQLiteConnection(ConnectionString);     //注意：添加引用的SQLITE版本，必须和启动程序的一致

            cnn.Open();
            return cnn;
        }

        /// <summary>
        /// 这是一个辅助方法，通过给连入数据库的命令的参数赋值，提高运行存储过程的安全性
        /// </summary>
        private DbParameter AddDbParameter(DbCommand command, string parameterName, object value)
        {
            var param = command.CreateParameter();
            param.ParameterName = parameterName;

            // A null value, or any value whose ToString is empty, is stored as SQL NULL, so empty
            // strings are never written and never matched with "=".
            if (value == null || value.ToString() == string.Empty) param.Value = DBNull.Value;
            else param.Value = value;

            command.Parameters.Add(param);

            // Returned so that callers such as DeleteByIDs can reassign Value without adding the
            // parameter again.
            return param;
        }

        /// <summary>
        /// 如果数据文件不存在的话，那么创建它
        /// </summary>
        private void CreateDbFileIfNotExists(string dbPath, string password)
        {
            if (!System.IO.File.Exists(dbPath))
            {
                // Creates the empty file first, since FailIfMissing would otherwise make
                // NewConnection fail.
                SQLiteConnection.CreateFile(dbPath);
                try
                {
                    using (SQLiteConnection conn = (SQLiteConnection)NewConnection())
                    {
                        // ChangePassword sets the given password on the newly created database
                        // file.
                        if (!string.IsNullOrEmpty(password)) conn.ChangePassword(password);

                        using (DbCommand cmd = conn.CreateCommand())
                        {
                            // The composite key (ID, ColumnName) allows many rows per ID, one per
                            // column name; ColumnValue2 is unbounded text.
                            cmd.CommandText = "create table Samples(ID int not null, ColumnName varchar(100), ColumnValue varchar(200), ColumnValue2 text, primary key(ID, ColumnName))";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged and not rethrown; the file at DataPath is removed, so
                    // a later construction attempts creation again instead of finding a file
                    // without the table.
                    logger.Error(ex);
                    FileHelper.Delete(this.DataPath);
                }
            }
        }

        #endregion
    }
}
