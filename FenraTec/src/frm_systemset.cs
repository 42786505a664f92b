using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace FenraTec
{
    public partial class frm_systemset : Form
    {
        private const string KeyTitle = "蓝鲸图片浏览器"; //自定义字符串，在注册表中有一项默认为该字符串

        public frm_systemset()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Points the extension at a class key named by the title string and gives that class an
        /// open command. Keys are created if absent and written over if present.
        /// </summary>
        public void addRegOpen(string strExtension)
        {
            // The extension's default value names the class key that Windows looks up for the open
            // command. When called after SaveReg, this replaces the "Exec" value written there.
            using (RegistryKey reg = Registry.ClassesRoot.CreateSubKey(strExtension))
            {
                reg.SetValue("", KeyTitle, RegistryValueKind.String);
            }

            using (RegistryKey systemType = Registry.ClassesRoot.CreateSubKey(KeyTitle))
            {
                string currentDir = Process.GetCurrentProcess().MainModule.FileName; //获取应用程序启动路径，包含文件名
                currentDir = System.IO.Path.GetDirectoryName(currentDir); //获取路径
                // The command uses FenraTec.exe in the same folder as the running module, not the
                // running file's own name.
                currentDir = currentDir + "\\FenraTec.exe"; //拼接应用程序可执行路径

                // Both the program path and %1 are quoted, so paths with spaces survive.
                using (RegistryKey command = systemType.CreateSubKey("Shell\\Open\\Command"))
                {
                    command.SetValue("", "\"" + currentDir + "\" \"%1\"", RegistryValueKind.ExpandString);
                }

            }

        }

        /// <summary>
        /// 添加文件打开方式注册表
        /// </summary>
        /// <param name="_FilePathString">  程序执行文件</param>
        /// <param name="p_FileTypeName">  文件扩张名</param>
        public static void SaveReg(string _FilePathString, string p_FileTypeName)
        {
            // Any failure, such as having no right to write under HKEY_CLASSES_ROOT, ends the
            // method silently. Keys written before the failure stay.
            try
            {

                RegistryKey r = Registry.ClassesRoot.OpenSubKey("", true);    //获取节点下信息
                RegistryKey rName = r.OpenSubKey(p_FileTypeName, true);
                if (rName != null)
                {
                    // Removing the whole extension subtree first means the key starts empty, with
                    // no leftover values from another program.
                    r.DeleteSubKeyTree(p_FileTypeName);  //这是第一层
                }

                r.CreateSubKey(p_FileTypeName);
                rName = r.OpenSubKey(p_FileTypeName, true);
                // The extension's default value names the shared "Exec" class, which every
                // extension passed in here uses.
                rName.SetValue("", "Exec");

                ///第二层目录
                rName = r.OpenSubKey("Exec", true);
                if (rName != null)
                {
                    // "Exec" is rebuilt on every call, so the command always points to the latest
                    // executable path.
                    r.DeleteSubKeyTree("Exec");
                }

                r.CreateSubKey("Exec");
                rName = r.OpenSubKey("Exec", true);
                rName.CreateSubKey("shell");

                ///第三层目录
                rName = rName.OpenSubKey("shell", true);
                rName.CreateSubKey("open");

                ///第四层目录
                rName = rName.OpenSubKey("open", true);
                rName.CreateSubKey("command");

                ///第五层目录
                rName = rName.OpenSubKey("command", true);
                // Both the program path and %1 are quoted, so paths with spaces survive.
                string commandString = "\"" + _FilePathString + "\" \"%1\"";
                rName.SetValue("", commandString);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 删除指定文件的打开方式信息
        /// </summary>
        /// <param name="p_FileTypeName">文件的扩展名</param>
        public static void DelReg(string p_FileTypeName)
        {
            // Removes the shared "Exec" class, but only when the extension key exists. The
            // extension key stays; its default value goes when it names this program's class
            // ("Exec" or the title class), and stays when it names another program's.
            using (RegistryKey r = Registry.ClassesRoot.OpenSubKey("", true))    //此处为根节点的名称
            using (RegistryKey rName = r.OpenSubKey(p_FileTypeName, true))
            {
                if (rName != null)
                {
                    // Passing false makes this a no-op if "Exec" is already gone.
                    r.DeleteSubKeyTree("Exec", false);  //这是第一层
                    object className = rName.GetValue("");
                    if ("Exec".Equals(className) || KeyTitle.Equals(className))
                        rName.DeleteValue("");
                }
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Each box is handled on its own. A checked box writes both class keys, and an unchecked
        /// box removes "Exec" and the extension's link to this program. Because "Exec" is shared,
        /// unchecking any box removes it for every extension, while the title class keys stay.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            if (jpg.Checked)
            {
                // The order matters: addRegOpen runs last, so the extension ends up pointing at
                // the title class rather than "Exec".
                SaveReg(Application.ExecutablePath, ".jpg");
                addRegOpen(".jpg");
            }else
            {
                DelReg(".jpg");
            }
            if (png.Checked)
            {
                SaveReg(Application.ExecutablePath, ".png");
                addRegOpen(".png");
            }else
            {
                DelReg(".png");
            }
            if (gif.Checked)
            {
                SaveReg(Application.ExecutablePath, ".gif");
                addRegOpen(".gif");
            }else
            {
                DelReg(".gif");
            }
            if (psd.Checked)
            {
                SaveReg(Application.ExecutablePath, ".psd");
                addRegOpen(".psd");
            }else
            {
                DelReg(".psd");
            }
            if (bmp.Checked)
            {
                SaveReg(Application.ExecutablePath, ".bmp");
                addRegOpen(".bmp");
            }else
            {
                DelReg(".bmp");
            }
            if (tif.Checked)
            {
                SaveReg(Application.ExecutablePath, ".tif");
                addRegOpen(".tif");
            }else
            {
                DelReg(".tif");
            }
            Close();
        }

        private void groupBox1_Enter(object sender, EventArgs e)
        {

        }

        private void frm_systemset_Load(object sender, EventArgs e)
        {

        }
    }
}
