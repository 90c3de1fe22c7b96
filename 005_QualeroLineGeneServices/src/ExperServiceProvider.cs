/*
 * Runs experiment operations (query, delete, recover, clear, download, upload) on the instrument
 * as request/reply calls over one connection. Each method creates a protocol object from the
 * stored connection and copies its arguments onto it. It then sets WaitReply to true, calls
 * Execute and returns that protocol's result property without changing it. Besides the connection
 * the class keeps no state, so its methods can be called in any order.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;

using Qualero.LineGene.Commons;
using Qualero.LineGene.Communications;
using Qualero.LineGene.Commons.Log;

namespace Qualero.LineGene.Services
{
    /// <summary>
    /// 实验服务提供者
    /// </summary>
    public class ExperServiceProvider
    {
        /// <summary>
        /// Connection handed in by the caller and used for every request; this class never replaces
        /// it.
        /// </summary>
        private IConnection _conn;
        public ExperServiceProvider(IConnection conn)
        {
            this._conn = conn;
        }
        /// <summary>
        /// 实验文件查询
        /// </summary>
        /// <param name="upperExperQueryCond">查询条件</param>
        /// <returns>返回查询结果</returns>
        public List<ExperFileInfo> ExperQuery(UpperExperQueryCond upperExperQueryCond)
        {
            var protocol = this._conn.CreateProtocol<ExperQueryProtocol>();
            protocol.UpperExperQueryCond = upperExperQueryCond;
            protocol.WaitReply = true;
            protocol.Execute();
            // The query result list is returned exactly as the protocol holds it, with no
            // filtering here.
            return protocol.ExperQueryResult;
        }

        /// <summary>
        /// 删除实验
        /// </summary>
        /// <param name="experID">实验ID</param>
        /// <param name="realDelete">是否真实删除</param>
        /// <returns>删除成功返回1</returns>
        public int DelExper(int experID, bool realDelete)
        {
            var protocol = this._conn.CreateProtocol<DelExperProtocol>();
            protocol.ExperID = experID;
            // realDelete is forwarded unchanged; this class attaches no meaning to either value.
            protocol.realDelete = realDelete;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.DelExperResult;
        }
      
        /// <summary>
        /// 恢复实验
        /// </summary>
        /// <param name="experID">实验ID</param>
        /// <returns>成功返回1</returns>
        public int RecoverExper(int experID)
        {
            // Recovery sends only the ID; the int result is passed back as received.
            var protocol = this._conn.CreateProtocol<RecoverExperProtocol>();
            protocol.ExperID = experID;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.RecoverExperResult;
        }

        /// <summary>
        /// 清空实验
        /// </summary>
        /// <returns>成功返回1</returns>
        public int ClearExper(List<int> experIDs)
        {
            var protocol = _conn.CreateProtocol<ClearExperProtocol>();
            // All IDs go in a single request; an empty or null list is forwarded as is, with no
            // check here.
            protocol.ExperIDs = experIDs;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.ClearExperResult;
        }

        /// <summary>
        /// 下载实验
        /// </summary>
        /// <param name="experID">实验ID</param>
        /// <returns>用户选择文件保存路径实验文件保存数据</returns>
        public byte[] DownloadExper(int experID)
        {
            var protocol = _conn.CreateProtocol<DownloadExperProtocol>();
            protocol.ExperID = experID;
            protocol.WaitReply = true;
            protocol.Execute();
            // The experiment comes back as raw bytes; writing them anywhere is left to the caller.
            return protocol.DownloadExperResult;
        }

        /// <summary>
        /// 上传实验
        /// </summary>
        /// <param name="experiment">实验</param>
        /// <returns>返回上传结果</returns>
        public int UploadExper(Experiment experiment)
        {
            // The whole Experiment object is sent in one request, and the int result is returned
            // without interpretation.
            var protocol = _conn.CreateProtocol<Communications.UploadProtocol>();
            protocol.Experiment = experiment;
            protocol.WaitReply = true;
            protocol.Execute();

            return protocol.UploadExperResult;
        }
    }
}
