/*
 * Command-line login shell that builds a sample SQLite database from schema.sql and sample.sql
 * when example.db is missing. It then authenticates the user named by the first two arguments and
 * records that login. It prints the role, all users and the module tree the user may see. If a
 * third argument matches a sub-module code, it runs that module's plugin form. The exit code is 2
 * for wrong usage, 1 for a database or sign-in failure and 0 otherwise, and the login status is
 * reset to false before the normal return.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PeldaLin.IEDP.BaseClasses;
using PeldaLin.IEDP.DataProveder.Service;
using PeldaLin.IEDP.LoginService;

namespace Example
{
    /// <summary>
    /// 示例插件窗体：无参数，或两个参数（标题和内容）
    /// </summary>
    public class PlugForm : Form
    {
        /// <summary>
        /// Chains to the two-argument constructor with a fixed title and text, so both constructor
        /// forms build the same layout.
        /// </summary>
        public PlugForm() : this("用户管理", "无参数的插件窗体")
        {
        }

        public PlugForm(string title, string text)
        {
            this.Text = title;
            Label label = new Label();
            label.Text = text;
            label.Dock = DockStyle.Fill;
            this.Controls.Add(label);
            // Shown fires when Application.Run first displays the form, so the message is printed
            // then, not at construction.
            this.Shown += delegate { Console.WriteLine("已打开插件窗体：" + title + " - " + text); };
        }
    }

    /// <summary>
    /// 外壳程序的登录部分：mono Example.exe 用户名 口令 [模块编码]
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("用法：mono Example.exe 用户名 口令 [模块编码]");
                return 2;
            }
            DataProviderService data = Singleton<DataProviderService>.Instance;
            // Short-circuit order: seeding runs only when example.db is absent, and sample.sql
            // runs only after schema.sql succeeded.
            if (!File.Exists("example.db") && !(data.ExcuteCommandWithNonData(File.ReadAllText("schema.sql"))
                && data.ExcuteCommandWithNonData(File.ReadAllText("sample.sql"))))
            {
                Console.WriteLine("建立示例数据库失败");
                return 1;
            }

            LogInService service = Singleton<LogInService>.Instance;
            Console.WriteLine("上次登录用户：" + service.GetLastLoginUser());
            User user = new User(args[0], args[1]);
            // A result of 0 means the name or password did not match, and any other value is
            // accepted.
            if (service.Authentication(user) == 0)
            {
                Console.WriteLine("用户名或口令错误");
                return 1;
            }
            service.CurrentUser = user;
            service.SetLoginStatus(user, true);
            service.SaveLoginUser(user.UserName);
            Console.WriteLine("角色：" + service.GetLoginRuleName());
            // The cast selects the object[] overload, which joins each User's ToString result.
            Console.WriteLine("所有用户：" + string.Join(", ", (object[])service.GetAllusers()));

            Module plug = null;
            // Only second-level modules are compared with args[2], so a top-level code never
            // selects a plugin; if several match, the last one wins.
            foreach (Module m in service.GetTOPModules(user))
            {
                Console.WriteLine(m.ModuleID + " " + m.ModuleName + " 菜单：" + m.MenuItemCaption + " " + m.MenuItemShortCut);
                foreach (Module sub in m.SubModule)
                {
                    Console.WriteLine("  " + sub.ModuleID + " " + sub.ModuleName + " 菜单：" + sub.MenuItemCaption + " " + sub.MenuItemShortCut);
                    if (args.Length > 2 && sub.ModuleID == args[2])
                    {
                        plug = sub;
                    }
                }
            }
            if (plug != null)
            {
                // LoadPlug may return null, so the message loop runs only when a form was made.
                Form form = plug.LoadPlug();
                if (form != null)
                {
                    Application.Run(form);
                }
            }
            // Reached after the plugin form closes, or at once when no plugin was chosen.
            service.SetLoginStatus(user, false);
            return 0;
        }
    }
}
