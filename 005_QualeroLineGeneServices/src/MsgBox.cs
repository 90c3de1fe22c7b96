/*
 * Routes message boxes from non-UI code through the static MsgBox class to whatever IMsgBox has
 * been set on Current. When Current is null nothing is shown. Questions are logged at Info level
 * and given a fixed negative answer, and errors, warnings and information go to the log at the
 * matching level. Current is a single static property, so the last assignment applies to every
 * caller.
 */
namespace Qualero.LineGene.MsgBoxHelper
{
    using Qualero.LineGene.Commons.Log;

    /// <summary>
    /// 消息框: 界面在启动时注册它的实现 (<see cref="MsgBox.Current"/>).
    /// </summary>
    public interface IMsgBox
    {
        MsgBoxResult ShowYesNo(string message);

        MsgBoxResult ShowYesNoCancel(string message);

        MsgBoxResult ShowOkCancel(string message);

        void ShowError(string message);

        void ShowWarning(string message);

        void ShowInformation(string message);
    }

    /// <summary>
    /// 服务层与界面使用的消息框入口. 没有注册界面时, 消息写入日志, 是/否回答 No, 带取消的询问回答 Cancel.
    /// </summary>
    public static class MsgBox
    {
        /// <summary>
        /// One logger named "MsgBox" serves every fallback path.
        /// </summary>
        private static readonly ILogger logger = LogManager.Default.GetLogger("MsgBox");

        public static IMsgBox Current { get; set; }

        public static MsgBoxResult ShowYesNo(string message)
        {
            if (Current != null)
                return Current.ShowYesNo(message);
            logger.Info("Question answered No without a user interface: " + message);
            // No is returned so that, without an interface, a yes/no question is never confirmed.
            return MsgBoxResult.No;
        }

        public static MsgBoxResult ShowYesNoCancel(string message)
        {
            if (Current != null)
                return Current.ShowYesNoCancel(message);
            logger.Info("Question answered Cancel without a user interface: " + message);
            // Questions that offer Cancel get Cancel rather than No when there is no interface;
            // ShowOkCancel does the same.
            return MsgBoxResult.Cancel;
        }

        public static MsgBoxResult ShowOkCancel(string message)
        {
            if (Current != null)
                return Current.ShowOkCancel(message);
            logger.Info("Question answered Cancel without a user interface: " + message);
            return MsgBoxResult.Cancel;
        }

        public static void ShowError(string message)
        {
            if (Current != null)
                Current.ShowError(message);
            else
                logger.Error(message);
        }

        public static void ShowWarning(string message)
        {
            if (Current != null)
                Current.ShowWarning(message);
            else
                logger.Warn(message);
        }

        public static void ShowInformation(string message)
        {
            if (Current != null)
                Current.ShowInformation(message);
            else
                logger.Info(message);
        }
    }
}
