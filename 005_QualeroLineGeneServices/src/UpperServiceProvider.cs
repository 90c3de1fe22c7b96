/*
 * Owns one instrument connection and watches it. Connect first closes any running guard, then
 * opens the connection, resets the shared UpperService state, runs ConnectedHandlers and starts a
 * background guard task. Every five seconds the guard runs queued guard actions, polls for an
 * axis-adjust result while one is pending, and checks the link. After 20 failed checks in a row it
 * retries a saved login, and after 40 it closes the connection. When the loop ends, the current
 * guard clears itself, runs the guard actions once more and then the DisconnectedHandlers.
 */
using Qualero.LineGene.Commons.Log;
using Qualero.LineGene.Models;

namespace Qualero.LineGene.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Commons;
    using Communications;
    using System.IO;

    /// <summary>
    /// 上位机服务器提供者类
    /// </summary>
    public class UpperServiceProvider
    {
        /// <summary>
        /// 记录日志
        /// </summary>
        protected ILogger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 坚挺通道任务
        /// </summary>
        private Task _guardTask;

        /// <summary>
        /// 守护行为列表
        /// </summary>
        private IList<Func<bool>> _guardActions = new List<Func<bool>>();

        /// <summary>
        /// 指示是否已联接
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// 连接
        /// </summary>
        private IConnection _conn;

        /// <summary>
        /// 获取或设置已联接实例地址
        /// </summary>
        public InstrumentAddress ConnectedAddress { get; set; }

        /// <summary>
        /// 获取联接对象
        /// </summary>
        public IConnection Conn
        {
            get { return _conn; }
        }

        /// <summary>
        /// 获取一个值，该值指示当前联接是否联接状态
        /// </summary>
        public bool IsConnected
        {
            // True only when Connect has run with no Close since and the underlying connection
            // also reports open.
            get { return _isConnected && Conn.IsOpen; }
        }

        /// <summary>
        /// 获取或设置一个值，该值指示发生错误时是否持续处理通道请求
        /// </summary>
        public bool IsKeepAlive { get; set; }

        /// <summary>
        /// 获取断联处理者列表
        /// </summary>
        public IList<Action> DisconnectedHandlers { get; private set; }

        /// <summary>
        /// Run in list order by Connect, after the connection opens and shared state is reset.
        /// </summary>
        public IList<Action> ConnectedHandlers { get; private set; }

        /// <summary>
        /// 初始化 <see cref="UpperServiceProvider"/> 类的新实例
        /// </summary>
        public UpperServiceProvider() : this(new TcpClientConnection())
        {
        }

        private UserServiceProvider _userServProvider;
        /// <summary>
        /// Returns the cached field when it is set; otherwise each read builds a new provider on
        /// this instance's connection.
        /// </summary>
        public UserServiceProvider UserServProvider
        {
            get
            {
                if (_userServProvider != null)
                    return _userServProvider;
                else
                    return new UserServiceProvider(_conn);
            }

        }

        private ExperServiceProvider _experServProvider;
        public ExperServiceProvider ExperServProvider
        {
            get
            {
                if (_experServProvider != null)
                    return _experServProvider;
                else
                    return new ExperServiceProvider(_conn);
            }
        }

        private TemplateServiceProvider _templateServProvider;
        public TemplateServiceProvider TemplateServProvider
        {
            get
            {
                if (_experServProvider != null)
                    return _templateServProvider;
                else
                    return new TemplateServiceProvider(_conn);
            }
        }

        private RunExperServiceProvider _runExperServProvider;
        public RunExperServiceProvider RunExperServProvider
        {
            get
            {
                if (_runExperServProvider != null)
                    return _runExperServProvider;
                else
                    return new RunExperServiceProvider(_conn);
            }
        }

        public UpperServiceInfo GetUpperServiceInfo()
        {
            // Uses the connection of UpperService.Current, not this instance's own _conn.
            var p = UpperService.Current.Conn.CreateProtocol<GetUpperServiceInfoProtocol>();
            p.WaitReply = true;
            p.Execute();
            return p.UpperServiceInfo;
        }

        /// <summary>
        /// 初始化 <see cref="UpperServiceProvider"/> 类的新实例
        /// </summary>
        /// <param name="conn">连接对象</param>
        public UpperServiceProvider(IConnection conn)
        {
            // Both handler lists exist from construction, so callers can register before Connect.
            this.DisconnectedHandlers = new List<Action>();
            this.ConnectedHandlers = new List<Action>();
            _conn = conn;
            this.IsKeepAlive = true;
        }

        /// <summary>
        /// 启用精挺
        /// </summary>
        private void StartGuardTask()
        {
            // Only one guard may run at a time. Connect calls Close first, which clears
            // _guardTask, so this throws only when called without that step.
            if (_guardTask != null)
                throw new Exception("Guard task is running. Cannot start anthoer guard task.");

            // Guard actions left over from an earlier connection are dropped before the new loop
            // starts.
            _guardActions.Clear();
            // Runs GuardTask on the default scheduler. The task's Id is later compared with
            // Task.CurrentId to spot a loop that has been replaced.
            _guardTask = new Task(GuardTask);
            _guardTask.Start();
        }

        /// <summary>
        /// 坚挺行为
        /// </summary>
        private void GuardTask()
        {
            // Counts consecutive failed link checks; any confirmed check resets it to zero.
            var detectCount = 0;
            try
            {
                while (IsConnected)
                {
                    this.ProcessGuardAction();
                    // Five-second period: 20 failures mean at least about 100 seconds without
                    // confirmation, and 40 mean about 200 seconds, plus the time spent in the
                    // calls.
                    Thread.Sleep(5000);
                    // A newer Connect has started its own guard, so this loop returns without
                    // touching shared state or handlers.
                    if (IsSupersededGuardTask())
                    {
                        // 已有新的守护任务接管新的连接
                        return;
                    }
                    // Close sets _guardTask to null, so null here means the connection was closed
                    // elsewhere during the sleep.
                    if (_guardTask == null || !IsConnected)
                    {
                        // 如果守护任务已经被置为空，代表上位机已经主动关闭连接
                        UpperService.ResetUpperService();
                        break;
                    }

                    // While an adjustment is pending, each pass asks for its result. A non-null
                    // result clears the flag and runs the callback once.
                    if (InstrumentControlHelper.AdjustingXAxis)
                    {
                        var adjustYAxisProtocol = UpperService.Current.Conn.CreateProtocol<ReadAdjustXAxisResultProtocol>();
                        adjustYAxisProtocol.WaitReply = true;
                        adjustYAxisProtocol.Execute();
                        if (adjustYAxisProtocol.AdjustYAxisResult != null)
                        {
                            // 返回AdjustYAxisResult有值，代表已校准完成

                            // 调节结果标识置为false
                            InstrumentControlHelper.AdjustingXAxis = false;
                            if (InstrumentControlHelper.AdjustXAxisResultCallback != null)
                            {
                                // 执行调节完成回调函数
                                InstrumentControlHelper.AdjustXAxisResultCallback(adjustYAxisProtocol.AdjustYAxisResult);
                                // The callback is cleared so that a later adjustment must register
                                // its own.
                                InstrumentControlHelper.AdjustXAxisResultCallback = null;
                            }
                        }
                    }

                    // A check that throws counts as a failure, because ConfirmUpperIsConnected
                    // returns false on exceptions.
                    if (!ConfirmUpperIsConnected())
                    {
                        // 未确认连接则累计次数
                        detectCount++;
                    }
                    else
                    {
                        // 有正确返回值则验证次数归零
                        detectCount = 0;
                    }
                    // A current instrument is required because its well count is sent with the
                    // login. The retry repeats on every pass while the count is 20 or more and no
                    // login succeeds.
                    if (detectCount >= 20 && UpperService.UpperInstrumentsInfo.CurrentInstrument != null)
                    {
                        // 连续20次未确认连接时刷新一下登录状态
                        string autoLoginFilePath = AppHelper.Config.GetAutoLoginFilePath();
                        if (File.Exists(autoLoginFilePath))
                        {
                            // Only the first line is used. Fields 2 and 3 are decrypted into user
                            // name and password, so a line with fewer than four comma-separated
                            // fields throws and ends the loop through the catch.
                            string[] autoLoginUserInfo = File.ReadAllLines(autoLoginFilePath);
                            if (autoLoginUserInfo != null && autoLoginUserInfo.Length > 0)
                            {
                                // 自动登录
                                string[] txtContent = autoLoginUserInfo[0].Split(',');
                                var loginView = new UserInfo()
                                {
                                    UserName = new EncryptionHelper().DecryptDES(txtContent[2]),
                                    Password = new EncryptionHelper().DecryptDES(txtContent[3])
                                };
                                // A successful login resets the failure count, giving the link a
                                // fresh 20 checks before the next retry.
                                var result = UpperService.Current.UserServProvider.DoUserLogin(loginView, UpperService.UpperInstrumentsInfo.CurrentInstrument.PlateType.WellCount);
                                if (result != null && result.Result == UserLoginResults.Success)
                                {
                                    detectCount = 0;
                                }
                            }
                        }
                    }
                    // Reaching 40 without recovery closes the connection and leaves the loop.
                    if (detectCount >= 40)
                    {
                        // 如果被连续断开40次。则判定为关闭
                        this.Close();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the guard. A replaced loop returns quietly; otherwise the
                // connection is closed if it is still marked connected.
                logger.Error(ex);
                if (IsSupersededGuardTask())
                    return;
                if (_isConnected)
                    this.Close();
            }

            // Only the current guard does the final cleanup; a newer one keeps running.
            if (IsSupersededGuardTask())
                return;
            _guardTask = null;
            // Queued guard actions get one last run before the disconnect handlers fire.
            ProcessGuardAction();
            this.logger.Info("执行 和守护进程相关的需要定时运行方法");
            // Disconnect handlers run on the guard's thread, not on the thread that called Connect
            // or Close.
            this.UpperServerDisconnect();
        }

        /// <summary>
        /// 判断当前执行的守护任务是否已被新的守护任务取代
        /// </summary>
        private bool IsSupersededGuardTask()
        {
            // Read once into a local so the null check and the Id comparison see the same task.
            var task = _guardTask;
            // A null task does not count as replaced, so after Close the loop still reaches its
            // own shutdown path.
            return task != null && task.Id != Task.CurrentId;
        }

        /// <summary>
        /// 提示已断开连接，执行断联处理者列表
        /// </summary>
        private void UpperServerDisconnect()
        {
            foreach (var action in this.DisconnectedHandlers)
            {
                action();
            }
        }

        /// <summary>
        /// 执行连接处理者列表
        /// </summary>
        private void UpperServerConnect()
        {
            foreach (var action in this.ConnectedHandlers)
            {
                action();
            }
        }

        /// <summary>
        /// 执行守护行为
        /// </summary>
        private void ProcessGuardAction()
        {
            if (_guardActions.Count > 0)
            {
                // Loops over a snapshot so that actions can be removed from the live list inside
                // the loop.
                var actions = _guardActions.ToArray();
                foreach (Func<bool> action in actions)
                {
                    try
                    {
                        // An action that returns true is finished and removed, one that returns
                        // false stays for the next pass, and one that throws is removed and
                        // logged.
                        if (action())
                            _guardActions.Remove(action);
                    }
                    catch (Exception ex)
                    {
                        _guardActions.Remove(action);
                        logger.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// 连接设备
        /// </summary>
        /// <param name="address">联接地址</param>
        public void Connect(InstrumentAddress address)
        {
            // Reconnecting stops the old guard first. Close clears _guardTask, so the old loop
            // exits on its next pass, either as closed or as replaced.
            if (this._guardTask != null)
                this.Close();

            TcpClientConnection.DefaultPort = TcpPortConfig.TcpPort; // 地址不带端口时用设置 tcp_port (config/user.properties)
            ConnectionFactory.Connect(address, _conn);
            this.ConnectedAddress = address;
            this._isConnected = true;
            // Shared instrument and user state from any earlier session is cleared before the
            // connected handlers run.
            UpperService.ResetUpperService();
            this.UpperServerConnect();

            // A ConnectedHandler may have called Close, which clears the flag; in that case no
            // guard is started.
            if (_isConnected)
                this.StartGuardTask();
        }

        public bool ConfirmUpperIsConnected()
        {
            try
            {
                // Any failure, including a send error, is logged and reported as not connected
                // instead of being thrown.
                var p = _conn.CreateProtocol<ConfirmUpperIsConnectedProtocol>();

                p.WaitReply = true;

                p.Execute();

                return p.IsConnected;
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            this.logger.Debug("close connection");
            // The flag is cleared first, so IsConnected is false even before the connection itself
            // finishes closing.
            _isConnected = false;
            this.Conn.Close();
            UpperService.ResetUpperService();
            // Clearing the task lets a new guard start and tells the running loop to stop at its
            // next check.
            _guardTask = null;
        }
    }
}
