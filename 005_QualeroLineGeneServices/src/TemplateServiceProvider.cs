/*
 * Runs template operations on the instrument over one connection: query, save, delete, download
 * and upload. Each method builds a protocol object from the stored connection, fills in its
 * inputs, sets WaitReply to true, calls Execute and returns the protocol's result property. The
 * class keeps no other state, so its calls have no required order.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    using Commons;
    using Communications;

    /// <summary>
    /// 模板服务提供者
    /// </summary>
    public class TemplateServiceProvider
    {
        /// <summary>
        /// Connection given at construction and used for every template request.
        /// </summary>
        private IConnection _conn;

        public TemplateServiceProvider(IConnection conn)
        {
            this._conn = conn;
        }

        /// <summary>
        /// 模板查询
        /// </summary>
        /// <returns>返回模板信息列表</returns>
        public List<TemplateInfo> TemplateQuery()
        {
            // The query sends no input; the whole template list comes back in one reply.
            var protocol = _conn.CreateProtocol<Communications.TemplateQueryProtocol>();
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.TemplateQueryResult;
        }

        /// <summary>
        /// 模板修改
        /// </summary>
        /// <param name="templateInfo">模板信息</param>
        /// <returns>返回模板修改结果</returns>
        public int SaveTemplate(TemplateInfo templateInfo)
        {
            var protocol = _conn.CreateProtocol<TemplateSaveProtocol>();
            protocol.TemplateInfo = templateInfo;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.TemplateSaveResult;
        }

        /// <summary>
        /// 模板删除
        /// </summary>
        /// <param name="templateId">模板ID</param>
        /// <returns>返回模板删除结果</returns>
        public int DelTemplate(int templateId)
        {
            var protocol = _conn.CreateProtocol<Communications.TemplateDeleteProtocol>();
            // Deletion sends only the template ID; the int result is returned without
            // interpretation.
            protocol.TemplateId = templateId;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.TemplateDeleteResult;
        }

        /// <summary>
        /// 模板下载
        /// </summary>
        /// <param name="templateId">下载模板ID</param>
        /// <returns>返回下载成功与否</returns>
        public byte[] DownloadTemplate(int templateId)
        {
            var protocol = _conn.CreateProtocol<TemplateDownloadProtocol>();
            protocol.TemplateId = templateId;
            protocol.WaitReply = true;
            protocol.Execute();
            // The template file comes back from the reply as raw bytes.
            return protocol.TemplateDownloadResult;
        }

        /// <summary>
        /// 模块上传
        /// </summary>
        /// <param name="templateFileBinary">模板文件字节</param>
        /// <param name="templateInfo">模板信息</param>
        /// <returns>返回模板上传成功与否</returns>
        public int UploadTemplate(byte[] templateFileBinary, TemplateInfo templateInfo)
        {
            var protocol = this._conn.CreateProtocol<TemplateUploadProtocol>();
            // File bytes and template info travel together in one request; neither is checked
            // here.
            protocol.TemplateFileBinary = templateFileBinary;
            protocol.templateInfo = templateInfo;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.TemplateUploadResult;
        }
    }
}
