/*
 * Keeps one copy of the program per executable path. Main looks for another process with the same
 * name whose main module is this assembly's file. If there is none, it runs the Ymain form,
 * passing the command-line arguments when there are any. Otherwise it writes the arguments to a
 * new file in the startup folder, maximizes the existing window and brings it to the front, and
 * then this process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FenraTec
{
    static class Program
    {
        const int WS_SHOWNORMAL = 1;
        //定义消息内容
        /// <summary>
        /// CUSTOM_MESSAGE is 0x402, which is 1026, the same as WM_USER (0x400) plus 2.
        /// </summary>
        public const int CUSTOM_MESSAGE = 0X402;// 1024 +2

        [DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
        //激活采用SetForegroundWindow api
        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        //传递给前台的参数
        [DllImport("User32.DLL")]
        private static extern IntPtr SendMessage(int hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern int FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr PostMessage(IntPtr hwnd, int wMsg, IntPtr wParam, IntPtr lParam);
        const int WM_CHAR = 0x102;// 即键盘WM_CHAR（258 按键）


        [STAThread]
        static void Main(string[] argv)
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A null result means no other copy from the same file is running, so this process
            // shows the UI itself.
            Process _RunningInstance = RunningInstance();

            if (_RunningInstance == null)
            {
                if (argv.Length == 0)
                    Application.Run(new Ymain());
                else
                    Application.Run(new Ymain(argv));
            }
            else
            {
                HandleRunningInstance(_RunningInstance, argv);
            }
        }
        public static Process RunningInstance()
        {
            Process current = Process.GetCurrentProcess();
            // Matching by name alone could find an unrelated program with the same name, so each
            // candidate's full path is checked below.
            Process[] processes = Process.GetProcessesByName(current.ProcessName);

            foreach (Process process in processes)
            {
                //Ignore the current process   
                if (process.Id != current.Id)
                {
                    // Reading MainModule can throw, for example for processes this one may not
                    // inspect; such processes are skipped.
                    try
                    {
                        //Make sure that the process is running from the exe file.   
                        if (string.Equals(Assembly.GetExecutingAssembly().Location.
                             Replace("/", "\\"), process.MainModule.FileName, StringComparison.OrdinalIgnoreCase))
                        {
                            return process;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return null;
        }
        public static void HandleRunningInstance(Process instance, string[] argv)
        {
            string _str = "";
            foreach (string _arg in argv)
            {
                // Each argument gets a trailing "|", so ["a.jpg","b.png"] becomes "a.jpg|b.png|".
                _str += _arg + "|";
            }


            try
            {
                // Ticks in the name keep each file distinct; a write failure is ignored and the
                // window is still activated.
                StreamWriter _file = new StreamWriter(Application.StartupPath + "\\" + DateTime.Now.Ticks + ".bin");
                _file.WriteLine(_str);
                _file.Close();
                _file.Dispose();

            }
            catch (Exception e) // 文件操作错误
            {

            }

            // 3 is the Win32 SW_SHOWMAXIMIZED command.
            ShowWindowAsync(instance.MainWindowHandle, 3);
            //调用api函数，切换到前台
            SetForegroundWindow(instance.MainWindowHandle);
        }
    }
}
