/*
 * Before each test, the constructor empties login-test.db and rebuilds it from schema.sql. It then
 * inserts three users with fresh salts, two roles, eight modules and module grants for role 1
 * only. Inserts use the parameterized Execute helper. All tests share the LogInService singleton,
 * so state such as CurrentUser carries over between tests. PlugForm is the type the plugin test
 * loads, and its Text shows which constructor ran.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Mono.Data.Sqlite;
using PeldaLin.IEDP.AppConfigService;
using PeldaLin.IEDP.BaseClasses;
using PeldaLin.IEDP.DataProveder.Service;
using PeldaLin.IEDP.LoginService;
using Xunit;

/// <summary>
/// 插件窗体：无参数或两个参数
/// </summary>
public class PlugForm : Form
{
    /// <summary>
    /// Text "无参数" tells the test that the parameterless constructor was used.
    /// </summary>
    public PlugForm()
    {
        this.Text = "无参数";
    }

    public PlugForm(string title, string text)
    {
        // Joining with "|" lets the test check both arguments in one string, e.g. "标题|内容".
        this.Text = title + "|" + text;
    }
}

/// <summary>
/// 每个测试一个新的 SQLite 库（src/schema.sql），设置来自 App.config
/// </summary>
public class LogInServiceTests
{
    private LogInService service = Singleton<LogInService>.Instance;
    private User admin = new User("admin", "secret");

    public LogInServiceTests()
    {
        // The configured ConnectionString names this file, as the settings test checks, so
        // deleting it gives each test an empty database.
        File.Delete("login-test.db");
        Assert.True(Singleton<DataProviderService>.Instance.ExcuteCommandWithNonData(File.ReadAllText("schema.sql")));
        // Ids 1 to 3; guest gets role 2, which has no module grants, and norole gets no role row
        // at all.
        this.AddUser(1, "admin", "secret");
        this.AddUser(2, "guest", "guest");
        this.AddUser(3, "norole", "norole");
        Execute("insert into IEDP_Roles values (1, '管理员'), (2, '访客')");
        Execute("insert into IEDP_UserRole values (1, 1), (2, 2)");
        // Each row binds @p0 to @p6: code, name, the value the tests see as IsDispInVavBar,
        // caption with an optional "(&x)" shortcut, parent code, level and sibling order. Example:
        // 02 has order 1 and 01 has order 2, so 02 comes first; 03 is dropped because its only
        // child 0301 is not granted.
        object[][] modules =
        {
            new object[] { "01", "系统", 1, "系统(&S)", "", 0, 2 },
            new object[] { "0101", "用户", 1, "用户(&U)", "01", 1, 2 },
            new object[] { "0102", "口令", 0, "口令(&P)", "01", 1, 1 },
            new object[] { "0103", "日志", 1, "", "01", 1, 3 },
            new object[] { "02", "业务", 1, "", "", 0, 1 },
            new object[] { "0201", "凭证", 1, "凭证", "02", 1, 1 },
            new object[] { "03", "报表", 1, "", "", 0, 3 },
            new object[] { "0301", "月报", 1, "", "03", 1, 1 },
        };
        foreach (object[] m in modules)
        {
            Execute("insert into iedp_modules values (@p0, @p1, '', @p2, @p3, @p4, @p5, '0', @p6)", m);
        }
        foreach (string code in new[] { "0101", "0102", "0201" })
        {
            // Role 1 gets only 0101, 0102 and 0201, so 0103 and 0301 stay hidden.
            Execute("insert into iedp_rolemodule values (1, @p0)", code);
        }
    }

    private void AddUser(int id, string name, string password)
    {
        string salt = LogInService.CreateSalt();
        // The stored password is Encrypt(password, salt) with a salt per user, and the login flag
        // starts as 'N'.
        Execute("insert into IEDP_Users values (@p0, @p1, @p2, @p3, 'N')", id, name, this.service.Encrypt(password, salt), salt);
    }

    private static void Execute(string sql, params object[] values)
    {
        using (SqliteConnection conn = new SqliteConnection(Singleton<ApplicationCfg>.Instance.GetValue("ConnectionString")))
        using (SqliteCommand cmd = new SqliteCommand(sql, conn))
        {
            conn.Open();
            for (int i = 0; i < values.Length; i++)
            {
                // Placeholders are named by position, so the values must follow the @p0, @p1 order
                // used in the SQL.
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            }
            cmd.ExecuteNonQuery();
        }
    }

    [Fact]
    public void SignInAndUserIdCheckNameAndSaltedPassword()
    {
        // Authentication gives 1 for a match and 0 for a wrong password or an unknown user;
        // GetUserID gives the id or -1.
        Assert.Equal(1, this.service.Authentication(this.admin));
        Assert.Equal(0, this.service.Authentication(new User("admin", "wrong")));
        Assert.Equal(0, this.service.Authentication(new User("nobody", "secret")));
        Assert.Equal(2, this.service.GetUserID("guest", "guest"));
        Assert.Equal(-1, this.service.GetUserID("guest", "secret"));
        Assert.Equal(-1, this.service.GetUserID("nobody", "guest"));
    }

    [Fact]
    public void ChangePassReplacesSaltAndHashAndReportsFailure()
    {
        string msg = "";
        Assert.True(this.service.ChangePass(new User("admin", "新口令"), ref msg));
        Assert.Equal(0, this.service.Authentication(this.admin));
        Assert.Equal(1, this.service.Authentication(new User("admin", "新口令")));

        // Dropping the table forces ChangePass to fail, which checks that it returns false and the
        // message it sets.
        Singleton<DataProviderService>.Instance.ExcuteCommandWithNonData("drop table IEDP_Users");
        Assert.False(this.service.ChangePass(this.admin, ref msg));
        Assert.Equal("更改口令失败", msg);
    }

    [Fact]
    public void SetLoginStatusWritesYAndN()
    {
        string sql = "select login from IEDP_Users where UserName = 'admin'";
        Assert.True(this.service.SetLoginStatus(this.admin, true));
        Assert.Equal("Y", Singleton<DataProviderService>.Instance.GetTable(sql).Rows[0][0]);
        Assert.True(this.service.SetLoginStatus(this.admin, false));
        Assert.Equal("N", Singleton<DataProviderService>.Instance.GetTable(sql).Rows[0][0]);
    }

    [Fact]
    public void LastLoginUserIsAddedThenChangedInTheSettingsFile()
    {
        Assert.Equal("", this.service.GetLastLoginUser());
        this.service.SaveLoginUser("admin");
        this.service.SaveLoginUser("guest");
        Assert.Equal("guest", this.service.GetLastLoginUser());
        // The settings file is rewritten as a whole, so the connection string and the plugin entry
        // must survive beside LastLoginUser.
        string saved = File.ReadAllText("Tests.dll.config");
        Assert.Contains("LastLoginUser=\"guest\"", saved);
        Assert.Contains("login-test.db", saved);
        Assert.Contains("classname=\"PlugForm\"", saved);
    }

    [Fact]
    public void TopModulesHoldTheGrantedSubModulesInOrder()
    {
        // Icons are looked up by module name, so 系统 and 口令 get one and 用户 does not, as the
        // ModuleIcon asserts expect.
        Directory.CreateDirectory("icons");
        using (Bitmap bitmap = new Bitmap(1, 1))
        {
            bitmap.Save("icons/系统.ico");
            bitmap.Save("icons/口令.ico");
        }
        List<Module> tops = this.service.GetTOPModules(this.admin);
        Assert.Equal(new[] { "02", "01" }, tops.ConvertAll(m => m.ModuleID));
        // 0102 has sibling order 1 and 0101 has 2, so 0102 comes first even though 0102 is not
        // shown in the navigation bar.
        Assert.Equal(new[] { "0102", "0101" }, tops[1].SubModule.ConvertAll(m => m.ModuleID));
        Assert.Equal("0201", Assert.Single(tops[0].SubModule).ModuleID);

        Module system = tops[1];
        Assert.Equal("系统", system.MenuItemCaption);
        Assert.Equal("(&S)", system.MenuItemShortCut);
        // The caption "凭证" has no "(&x)" part, so no shortcut is split off.
        Assert.Null(tops[0].SubModule[0].MenuItemShortCut);
        Assert.True(system.IsDispInVavBar);
        Assert.False(system.SubModule[0].IsDispInVavBar);
        Assert.NotNull(system.ModuleIcon);
        Assert.NotNull(system.SubModule[0].ModuleIcon);
        Assert.Null(system.SubModule[1].ModuleIcon);

        // Guest's role has no grants, so no top module has a visible child.
        Assert.Empty(this.service.GetTOPModules(new User("guest", "guest")));
    }

    [Fact]
    public void GetAllusersReturnsNamesAndStoredPasswords()
    {
        User[] users = this.service.GetAllusers();
        Assert.Equal(new[] { "admin", "guest", "norole" }, System.Array.ConvertAll(users, u => u.UserName));
        // PassWord holds the stored hash, recomputed here from admin's stored salt.
        Assert.Equal(this.service.Encrypt("secret", Singleton<DataProviderService>.Instance
            .GetTable("select salt from IEDP_Users where ID = 1").Rows[0][0].ToString()), users[0].PassWord);
    }

    [Fact]
    public void LoginRuleNameIsTheCurrentUsersRole()
    {
        this.service.CurrentUser = this.admin;
        Assert.Equal("管理员", this.service.GetLoginRuleName());
        this.service.CurrentUser = new User("norole", "norole");
        // norole has no role row, so the role name is empty.
        Assert.Equal("", this.service.GetLoginRuleName());
    }

    [Fact]
    public void LoadPlugMakesTheFormWithAndWithoutArgs()
    {
        Directory.CreateDirectory("/tmp/login-plug");
        // The tests expect the plugin entries to point at this copy: 0101 (subs[1]) builds the
        // form with no arguments and 0102 (subs[0]) with "标题" and "内容".
        File.Copy("Tests.dll", "/tmp/login-plug/Tests.dll", true);
        List<Module> subs = this.service.GetTOPModules(this.admin)[1].SubModule;
        using (Form plain = subs[1].LoadPlug(), withargs = subs[0].LoadPlug())
        {
            Assert.Equal("无参数", plain.Text);
            Assert.Equal("标题|内容", withargs.Text);
        }
    }
}
