/*
 * Runs user account and permission operations on the instrument over one connection. Most methods
 * create a protocol from the stored connection, set its inputs, set WaitReply to true, call
 * Execute and return the protocol's result property. Logout and the disconnect notice instead set
 * WaitReply to false and return true without reading any result. The guard loop in
 * UpperServiceProvider calls DoUserLogin to retry a saved login after repeated failed link checks.
 */
using System.Collections.Generic;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    using Commons;
    using Communications;
    using Communications.Protocols;

    /// <summary>
    /// 用户服务提供者
    /// </summary>
    public class UserServiceProvider
    {
        /// <summary>
        /// Connection from the constructor, used for every user and permission request.
        /// </summary>
        private IConnection _conn;

        public UserServiceProvider(IConnection conn)
        {
            this._conn = conn;
        }

        /// <summary>
        /// 用户登陆
        /// </summary>
        /// <param name="userInfo">用户信息</param>
        /// <param name="plateType">Plate类型</param>
        /// <returns>返回用户登录结果</returns>
        public UserLoginResult DoUserLogin(UserInfo userInfo,int plateType)
        {
            var protocol = _conn.CreateProtocol<UserLoginProtocol>();
            protocol.User = userInfo;
            // The plate type is sent along with the user; the guard loop passes the current
            // instrument's well count here.
            protocol.PlateType = plateType;
            protocol.WaitReply = true;
            protocol.Execute();
            // The result may be null; the guard loop checks for null before reading Result.
            return protocol.UserLoginResult;
        }

        /// <summary>
        /// 用户登出
        /// </summary>
        /// <returns>返回用户登出结果</returns>
        public bool DoUserLogout()
        {
            UserLogoutProtocol protocol = _conn.CreateProtocol<UserLogoutProtocol>();
            // No reply is awaited, so true only means Execute returned without throwing, not that
            // the logout was confirmed.
            protocol.WaitReply = false;
            protocol.Execute();
            return true;
        }

        /// <summary>
        /// 端口通知服务器关闭
        /// </summary>
        /// <returns>返回端口关闭结果</returns>
        public bool DoDisconnect()
        {
            // 关闭通知无需回复
            var p = _conn.CreateProtocol<DisconnectNoticeProtocol>();
            // Returns true once Execute returns, whatever the other side does with the notice.
            p.WaitReply = false;
            p.Execute();
            return true;
        }

        /// <summary>
        /// 修改用户信息
        /// </summary>
        /// <param name="userInfo">用户信息</param>
        /// <returns>返回修改结果</returns>
        public int UpdateUserInfo(UserInfo userInfo)
        {
            var protocol = this._conn.CreateProtocol<UpdateUserProtocol>();
            protocol.User = userInfo;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.UserUpdateResult;
        }

        /// <summary>
        /// 修改密码
        /// </summary>
        /// <param name="changeInfo">修改参数</param>
        /// <returns>返回修改结果</returns>
        public ChangePasswordResults ChangePassword(ChangePasswordSet changeInfo)
        {
            var protocol = this._conn.CreateProtocol<ChangePasswordProtocol>();
            // The outcome comes back as a ChangePasswordResults value rather than an int code.
            protocol.ChangePassowdSet = changeInfo;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.Result;
        }

        /// <summary>
        /// 用户信息查询
        /// </summary>
        /// <returns>返回所有用户信息</returns>
        public List<UserInfo> UserQuery()
        {
            // Sends no filter; every user comes back in one reply.
            var protocol = _conn.CreateProtocol<UserQueryProtocol>();
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.UserQueryResult;
        }

        /// <summary>
        /// 新增用户
        /// </summary>
        /// <param name="userInfo">用户信息</param>
        /// <returns>返回新增结果</returns>
        public int AddUser(UserInfo userInfo)
        {
            var protocol = _conn.CreateProtocol<AddUserProtocol>();
            protocol.User = userInfo;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.UserInfoResult;
        }

        /// <summary>
        /// 删除用户
        /// </summary>
        /// <param name="userID">用户ID</param>
        /// <returns>返回删除结果</returns>
        public int DelUser(int userID)
        {
            var protocol = this._conn.CreateProtocol<DelUserProtocol>();
            protocol.UserID = userID;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.DelUserResult;
        }

        /// <summary>
        /// 根据用户ID查询用户权限
        /// </summary>
        /// <param name="userID">用户ID</param>
        /// <returns></returns>
        public List<string> GetPermissions(int userID)
        {
            // Returns the given user's permissions as a list of strings.
            var protocol = _conn.CreateProtocol<GetPermissionsProtocol>();
            protocol.UserID = userID;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.PermissionResult;
        }

        /// <summary>
        /// 添加用户权限
        /// </summary>
        /// <param name="userPermission">用户权限</param>
        /// <returns></returns>
        public int AddPermissions(UserPermission userPermission)
        {
            var protocol = _conn.CreateProtocol<AddPermissionsProtocol>();
            protocol.UserPermission = userPermission;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.UserPermissionResult;
        }

        /// <summary>
        /// 根据用户ID删除用户权限
        /// </summary>
        /// <param name="userID">用户ID</param>
        /// <returns></returns>
        public int DeletePermissions(int userID)
        {
            DelPermissionsProtocol protocol = _conn.CreateProtocol<DelPermissionsProtocol>();
            // Permissions are removed by user ID alone, while AddPermissions takes a full
            // UserPermission object.
            protocol.UserID = userID;
            protocol.WaitReply = true;
            protocol.Execute();
            return protocol.DelUserPermissionResult;
        }
    }
}
