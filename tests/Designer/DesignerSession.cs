/*
 * Hosts a report designer form on its own STA thread so tests can drive it from the test thread.
 * The constructor points the static report settings at a fresh temporary folder, routes file
 * dialogs to FileAnswer and message boxes to a MsgBoxStub, starts the thread and blocks until the
 * form has been shown. Do, Click, ClickModal and Drop marshal work onto the UI thread, then wait
 * for the next Application.Idle and rethrow the first exception that the ThreadException handler
 * caught. Dispose answers Yes to further questions, closes the form, clears a static event field
 * and deletes the folder.
 */
namespace Qualero.LineGene.Tests.Designer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Qualero.LineGene.Reports;
    using Qualero.LineGene.Reports.Designer;

    /// <summary>
    /// 在自己的 STA 线程上运行一个设计器窗体 (Application.Run); 测试的动作在该线程上执行, 之后等到空闲.
    /// 消息框和文件对话框换成不弹窗的替身.
    /// </summary>
    internal sealed class DesignerSession : IDisposable
    {
        /// <summary>
        /// Finds the form's private fields and the protected On... methods of Control, which
        /// reflection treats as non-public instance members.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        private readonly Thread thread;
        private ReportDesignerForm form;
        /// <summary>
        /// Written on the UI thread by the ThreadException handler and read on the test thread by
        /// ThrowUiError; only the first exception is kept because of the ?? in the handler.
        /// </summary>
        private Exception uiError;

        public DesignerSession(string knownControls = "", ReportType reportType = ReportType.Absolute)
        {
            // A GUID-named folder per session keeps each session's settings file, known-controls
            // file and templates apart from other sessions.
            Dir = Path.Combine(Path.GetTempPath(), "dsg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            // The known-controls file is written before its path is published, so the designer
            // reads exactly the given text; the default "" gives an empty file.
            File.WriteAllText(Path.Combine(Dir, "report_known_controls.txt"), knownControls);
            ReportSettingHelper.KnownControlFilePath = Path.Combine(Dir, "report_known_controls.txt");
            ReportSettingHelper.SettingFilePath = Path.Combine(Dir, "design_setting.cfg");
            ReportSettingHelper.ReportTemplateDir = Dir;
            ReportSettingHelper.ReportType = reportType;
            // These are static assignments, so constructing a second session overwrites the first
            // one's paths, report type and template.
            ReportSettingHelper.Template = ReportSettingHelper.DefaultTemplate;
            // Replaces the real file dialog; AnswerFileDialog returns an answer built from
            // FileAnswer without showing any window.
            FileDlgHelper.ShowDialog = dlg => AnswerFileDialog(dlg);

            // Set either by the form's Shown event or by the catch block, so the constructor wakes
            // on success and on a startup failure alike.
            ManualResetEvent shown = new ManualResetEvent(false);
            Exception error = null;
            thread = new Thread(() =>
            {
                try
                {
                    // Registered on the UI thread before Application.Run, so exceptions from event
                    // handlers are recorded and the message loop keeps running instead of ending
                    // the thread.
                    Application.ThreadException += (sender, e) => uiError = uiError ?? e.Exception;
                    form = new ReportDesignerForm();
                    form.Shown += (s, e) => shown.Set();
                    Application.Run(form);
                }
                catch (Exception err)
                {
                    // error is assigned before shown is set, so the test thread reads it only
                    // after the UI thread has written it.
                    error = err;
                    shown.Set();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits at most 60 seconds for the form to appear or for the startup error.
            shown.WaitOne(TimeSpan.FromSeconds(60));
            if (error != null)
            {
                throw new InvalidOperationException("The designer did not start.", error);
            }
            // Services names the namespace Qualero.LineGene.MsgBoxHelper: the designer's class of that name is reached by reflection.
            PropertyInfo msgBox = typeof(ReportDesignerForm).Assembly.GetType("Qualero.LineGene.MsgBoxHelper", true).GetProperty("MsgBox");
            // MsgBox is already set here because field initializers run before the constructor
            // body; the static property gets a null target and is set on the UI thread through Do.
            Do(() => msgBox.SetValue(null, MsgBox, null));
        }

        public string Dir { get; private set; }

        /// <summary>
        /// Replacing this instance after construction has no effect on the designer, which holds
        /// the instance given to it in the constructor.
        /// </summary>
        public MsgBoxStub MsgBox = new MsgBoxStub();

        /// <summary>
        /// 文件对话框的回答 (null = 取消).
        /// </summary>
        public string FileAnswer;

        public ReportDesignerForm Form
        {
            get { return form; }
        }

        public ReportDesignCtrl Surface
        {
            // Read through reflection on the calling thread, without marshalling to the UI thread.
            get { return Field<ReportDesignCtrl>("_rptDesignCtrl"); }
        }

        public ReportDocument Document
        {
            get { return Surface.Document; }
        }

        public List<ReportElement> Elements
        {
            // Flattens the elements of every section in section order into a new list on each
            // call.
            get { return Document.Sections.SelectMany(x => x.Elements).ToList(); }
        }

        /// <summary>
        /// 窗体的私有字段 (设计器生成的控件).
        /// </summary>
        public T Field<T>(string name)
        {
            // GetField finds only fields declared on ReportDesignerForm itself, not a base class's
            // private fields; an unknown name returns null, and GetValue on null then throws
            // NullReferenceException, while a wrong T makes the cast throw.
            return (T)typeof(ReportDesignerForm).GetField(name, Private).GetValue(form);
        }

        public void Do(Action action)
        {
            // Invoke blocks until the action has run on the UI thread, and an exception thrown by
            // the action comes back to the caller here.
            form.Invoke(action);
            // Messages that the action posted, such as layout or BeginInvoke calls, are handled
            // before the test checks the outcome.
            WaitIdle();
            ThrowUiError();
        }

        public T Get<T>(Func<T> func)
        {
            // Runs func on the UI thread and returns its value; unlike Do, it neither waits for
            // idle nor checks uiError, which suits repeated polling.
            return (T)form.Invoke(func);
        }

        /// <summary>
        /// 单击工具栏按钮或菜单项.
        /// </summary>
        public void Click(string itemName)
        {
            Do(() => Field<ToolStripItem>(itemName).PerformClick());
        }

        /// <summary>
        /// 单击会打开模态窗口的按钮, 在该窗口显示后对它执行 action (在界面线程上), 直到它关闭.
        /// </summary>
        public void ClickModal<TForm>(string itemName, Action<TForm> action) where TForm : Form
        {
            // BeginInvoke is required here because PerformClick enters the dialog's ShowDialog,
            // which does not return until the dialog closes; Invoke would block the test thread
            // for that whole time.
            form.BeginInvoke((Action)(() => Field<ToolStripItem>(itemName).PerformClick()));
            // Polls until a visible form of type TForm is open; the modal dialog's own message
            // loop processes these Invoke calls.
            TForm dialog = WaitFor(() => Application.OpenForms.OfType<TForm>().FirstOrDefault(x => x.Visible));
            // An action that arrives before the dialog's own message loop has started is lost: it is repeated.
            WaitFor(() =>
            {
                // Ends the loop only once the dialog is hidden; until then action runs again about
                // every 100 ms. It must therefore tolerate repetition and eventually close the
                // dialog, or WaitFor throws after its 300 tries.
                if (dialog.Visible == false)
                {
                    return dialog;
                }
                action(dialog);
                return null;
            });
            WaitIdle();
            ThrowUiError();
        }

        private T WaitFor<T>(Func<T> probe) where T : class
        {
            // 300 tries with a 100 ms sleep each give about 30 seconds, plus the time the Invoke
            // calls take.
            for (int i = 0; i < 300; i++)
            {
                T result = Get(probe);
                if (result != null)
                {
                    return result;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(typeof(T).Name + " did not come.");
        }

        /// <summary>
        /// 界面线程上未处理的异常使测试失败.
        /// </summary>
        private void ThrowUiError()
        {
            if (uiError != null)
            {
                throw new InvalidOperationException("The designer failed.", uiError);
            }
        }

        /// <summary>
        /// 从工具树 (Nodes[root] 下的路径) 拖一个节点放到设计面上.
        /// </summary>
        public void Drop(int root, params string[] path)
        {
            Do(() =>
            {
                // root indexes the top-level nodes; each path name is looked up with
                // Nodes[string], which matches a node's key (Name), and a missing key gives null,
                // so the next step throws.
                TreeNode node = Field<TreeView>("trvAvailableControls").Nodes[root];
                foreach (string name in path)
                {
                    node = node.Nodes[name];
                }
                // Wraps the TreeNode in a DataObject with the drop point (0, 0) and no key state,
                // then calls the surface's OnDragDrop directly, so no real drag-and-drop takes
                // place.
                DragEventArgs e = new DragEventArgs(new DataObject(node), 0, 0, 0, DragDropEffects.Move, DragDropEffects.Move);
                typeof(Control).GetMethod("OnDragDrop", Private).Invoke(Surface, new object[] { e });
            });
        }

        /// <summary>
        /// 在控件上 (x, y) 处发出鼠标事件 (OnMouseDown, OnMouseMove, OnMouseUp), 左键按下.
        /// </summary>
        public static void Mouse(Control ctrl, string method, int x, int y)
        {
            // Single click with the left button and zero wheel delta; x and y are client
            // coordinates of ctrl.
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
            // Calls the protected handler directly and does not marshal, so callers must run this
            // on the UI thread, for example inside Do.
            typeof(Control).GetMethod(method, Private).Invoke(ctrl, new object[] { e });
        }

        public ReportCtrl ControlOf(ReportElement element)
        {
            // Single throws when no control, or more than one control, returns this element.
            return Surface.GetAllControls().Single(x => x.GetElement() == element);
        }

        /// <summary>
        /// 把元素加入文档并选中它.
        /// </summary>
        public ReportCtrl Add(ReportElement element)
        {
            // The control is created on the calling thread, and only adding it to the surface runs
            // on the UI thread.
            ReportCtrl ctrl = ReportCtrlHelper.CreateCtrl(element);
            Do(() => Surface.AddReportCtrl(ctrl));
            return ctrl;
        }

        private DialogResult AnswerFileDialog(FileDialog dlg)
        {
            // A null FileAnswer leaves an empty file name and makes the dialog report Cancel; any
            // other value becomes the chosen file name with OK.
            dlg.FileName = FileAnswer ?? string.Empty;
            return FileAnswer == null ? DialogResult.Cancel : DialogResult.OK;
        }

        private void WaitIdle()
        {
            // The handler is added from the UI thread because Application.Idle is raised for the
            // thread that subscribed; it removes itself, so it fires only once.
            ManualResetEvent idle = new ManualResetEvent(false);
            form.Invoke((Action)(() =>
            {
                EventHandler handler = null;
                handler = (s, e) =>
                {
                    Application.Idle -= handler;
                    idle.Set();
                };
                Application.Idle += handler;
            }));
            // Waits at most 30 seconds, then returns whether or not the UI thread has gone idle.
            idle.WaitOne(TimeSpan.FromSeconds(30));
        }

        public void Dispose()
        {
            // Any question that the designer asks while closing is answered Yes.
            MsgBox.Answer = MsgBoxResult.Yes;
            if (thread.IsAlive)
            {
                // Closing the form on its own thread ends Application.Run, which lets the thread
                // finish.
                form.BeginInvoke((Action)(() => form.Close()));
                thread.Join(TimeSpan.FromSeconds(30));
            }
            // The form's handler of this static event outlives the form.
            typeof(LocalizedReportElement).GetField("PropertyChanged", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Recursive delete removes the settings, known-controls and template files written
            // during the session.
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// 记下问题和错误, 按 <see cref="Answer"/> 回答.
    /// </summary>
    internal sealed class MsgBoxStub : IMsgBox
    {
        /// <summary>
        /// One answer serves every ShowYesNo call until a test changes it.
        /// </summary>
        public MsgBoxResult Answer = MsgBoxResult.Yes;
        /// <summary>
        /// Holds the questions in the order they were asked, so tests can check what the designer
        /// asked.
        /// </summary>
        public readonly List<string> Questions = new List<string>();
        public readonly List<string> Errors = new List<string>();

        public void ShowError(string message)
        {
            Errors.Add(message);
        }

        public MsgBoxResult ShowYesNo(string message)
        {
            Questions.Add(message);
            return Answer;
        }
    }
}
