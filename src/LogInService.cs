/*
 * Authenticates users against the IEDP_Users table by comparing a salted MD5 hash, writes a fresh
 * salt and hash when a password changes, and records login status and the last logged-in user. It
 * also builds a two-level menu of modules from the user's roles. Each Module splits its menu text
 * into a caption and an "(&X)" shortcut, loads an icon file, and can load a plug-in Form from an
 * assembly named in configuration. Shared services come from Singleton<...>.Instance:
 * DataProviderService runs the SQL, and SystemCfg and ApplicationCfg hold configuration.
 * CurrentUser must be assigned before GetLoginRuleName is called, because that method reads it
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Data;
using System.Configuration;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing; 
using System.Reflection;
using System.IO;
using PeldaLin.IEDP.BaseClasses;
using PeldaLin.IEDP.DataProveder.Service;
using PeldaLin.IEDP.AppConfigService;
using PeldaLin.IEDP.MsgService;

namespace PeldaLin.IEDP.LoginService
{
    public class User
    {
        private string username;
        private string password;

        public User(string username, string password)
        {
            // Only the name is checked; the password may be null or empty. Trace.Assert stays
            // active in builds that define TRACE.
            Trace.Assert(!string.IsNullOrEmpty(username));
            this.username = username;
            this.password = password;
        }

        public string UserName
        {
            get
            {
                return this.username;
            }
        }
        public string PassWord
        {
            get
            {
                return this.password;
            }
        }
        /// <summary>
        /// Returning only the name means a User shown through ToString never displays its password.
        /// </summary>
        public override string ToString()
        {
            return this.username;
        }
    }

    public class Module
    {
        private string moduleid;
        private string modulename;
        private string cataguid;
        private bool isdisplayinnavbar;
        private string shortcut;
        private string menucaption;
        private Image icon;
        /// <summary>
        /// Starts empty and is filled by GetTOPModules through the SubModule getter, which hands
        /// out this same list rather than a copy.
        /// </summary>
        private List<Module> submodule = new List<Module>();

        public Module(string moduleid, string modulename,string iconpath,
            string cataguid,bool isdisplayinnavbar,string shortcutformenuitem)
        {
            Trace.Assert(!string.IsNullOrEmpty(moduleid));
            Trace.Assert(!string.IsNullOrEmpty(modulename));
            this.moduleid = moduleid;
            this.modulename = modulename;
            this.cataguid = cataguid;
            this.isdisplayinnavbar = isdisplayinnavbar;
            // For example, "Reports(&R)" gives shortcut "(&R)" and caption "Reports". Without a
            // match on one uppercase letter, both fields stay null.
            if (!string.IsNullOrEmpty(shortcutformenuitem))
            {
                Regex r = new Regex(@"\(\&[A-Z]\)");
                Match match = r.Match(shortcutformenuitem);
                
                if (!string.IsNullOrEmpty(match.Value))
                {
                    this.shortcut = match.Value;
                    try
                    {
                        // The last shortcut.Length characters are cut off, so the caption is
                        // correct only when the match ends the string. For example, "(&R)Reports"
                        // would give "(&R)Rep".
                        this.menucaption = shortcutformenuitem.Substring(0, shortcutformenuitem.Length - this.shortcut.Length);
                    }
                    catch (Exception)
                    {
                        
                    }
                }
            }
            // Image.FromFile throws on a missing file or null path, so the icon stays null and
            // ModuleIcon returns null in that case.
            try
            {
                this.icon = Image.FromFile(iconpath);
            }
            catch (Exception)
            {
                
            }
        }

        public string ModuleID
        {
            get
            {
                return this.moduleid;
            }
        }
        public string ModuleName
        {
            get
            {
                return this.modulename;
            }
        }
        public string CataGuid
        {
            get 
            {
                return this.cataguid;
            }
        }
        public bool IsDispInVavBar
        {
             get
            {
                return this.isdisplayinnavbar;
            }
        }
        public string MenuItemCaption
        {
             get
            {
                return this.menucaption;
            }
        }
        public string MenuItemShortCut
        {
             get
            {
                return this.shortcut;
            }
        }
        public List<Module> SubModule
        {
            get
            {
                return this.submodule;
            }
        }
        public Form LoadPlug()
        {
            Form frmwithplug = null;
            // The plug-in's path, class name and constructor arguments all come from this section,
            // keyed by the trimmed module id.
            PulgSection pulginfo = Singleton<SystemCfg>.Instance.GetCustomSection<PulgSection>
                ("PulgSection");
            if (pulginfo == null)
            {
                MessageDialog.Show(1010200);
                return null;
            }
                string pulgpath = pulginfo.GetPulgPath(this.moduleid.Trim());
            string classname = pulginfo.GetPlugClassName(this.moduleid.Trim());
            string args = pulginfo.GetPlugClassArgs(this.moduleid.Trim());

            // The configured path is relative to the executable's folder, so "Plugs\A.dll" becomes
            // StartupPath plus "\Plugs\A.dll".
            pulgpath = Application.StartupPath + Path.DirectorySeparatorChar + pulgpath;

            if (!File.Exists(pulgpath))
            {
                 MessageDialog.Show(1010201);
                 return null;
            }
            try
            {
                Assembly asb = Assembly.LoadFrom(pulgpath);
                // An empty args string uses the parameterless constructor. Assembly.CreateInstance
                // returns null when the class name is not found, so the method can return null
                // without a message. A null args string goes to the else branch, where Split
                // throws and the catch shows 1010201.
                if (args == "")
                {
                    frmwithplug = (Form)asb.CreateInstance(classname);
                }
                else
                {
                    Type t = asb.GetType(classname);
                    // Every argument is passed as a string, so "a,b" needs a public constructor
                    // taking two strings; an arguments string with no comma becomes one argument.
                    string[] parms = args.Split(',');
                    frmwithplug = (Form)Activator.CreateInstance(t, parms);

                }
            }
            catch (Exception)
            {
                 MessageDialog.Show(1010201);
                 return null;
            }
            
            return frmwithplug;
        }
        public Image ModuleIcon
        {
            get
            {
                return this.icon;
            }
        }
    }

    public class LogInService
    {
        public User CurrentUser;
        private LogInService()
        {
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a '...' literal; for example, a'b
        /// becomes a''b. A null value stays null, and string concatenation turns it into an empty
        /// string.
        /// </summary>
        private static string QuoteSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        #region 

        /// <summary>
        /// Returns 1 when GetUserID finds the user and the hash matches; otherwise, including
        /// errors that GetUserID swallows, it returns 0.
        /// </summary>
        public int Authentication(User user)
        {

            if (GetUserID(user.UserName, user.PassWord) != -1)
            {
                return 1;
            }
            return 0;

        }


        public bool ChangePass(User user,ref string returnmsg)
        {
            // A new salt is made on every change, and the hash and salt are written in the same
            // statement so they always stay paired. Here user.PassWord is the new clear-text
            // password.
            string salt = CreateSalt();
            string pass = Encrypt(user.PassWord, salt);

            // The salt is Base64 and the hash is hex with dashes, and neither contains a quote, so
            // only the user name goes through QuoteSql.
            string cmd = "update IEDP_Users set [password] = '" + pass + "',salt = '" + salt
                        + "' where UserName = '" + QuoteSql(user.UserName) + "'";

            bool blnResult = Singleton<DataProviderService>.Instance.ExcuteCommandWithNonData(cmd);
            if (!blnResult)
            {
                // returnmsg is only assigned on failure; on success the caller's value is left as
                // it was.
                returnmsg = "更改口令失败";
            }
            return blnResult;
        }

        /// <summary>
        /// 设置登录状态
        /// </summary>
        public bool SetLoginStatus(User user, bool isLogin)
        {
            // Builds, for example, "update IEDP_Users set login = 'Y' where UserName = '...'";
            // false writes 'N'.
            string sql = "update IEDP_Users set login = '";
            if (isLogin)
            {
                sql = sql + "Y" + "'";
            }
            else
            {
                sql = sql + "N" + "'";
            }
            sql = sql + " where UserName = '" + QuoteSql(user.UserName) + "'";

            return Singleton<DataProviderService>.Instance.ExcuteCommandWithNonData(sql);
        }


        /// <summary>
        /// 获取上一次登录用户
        /// </summary>
        public string GetLastLoginUser()
        {
            ApplicationCfg syscfg = Singleton<ApplicationCfg>.Instance;
            LoginSection lastloginuser = syscfg.GetCustomSection<LoginSection>("LoginSection");
            if (lastloginuser != null)
            {
                return lastloginuser.LastLoginUser;
            }
            // An empty string, not null, is returned when the configuration has no LoginSection.
            return "";
        }

        /// <summary>
        /// 保存本次登录用户信息
        /// </summary>
        public void SaveLoginUser(string userName)
        {
            ApplicationCfg syscfg = Singleton<ApplicationCfg>.Instance;
            LoginSection lastloginuser = syscfg.GetCustomSection<LoginSection>("LoginSection");
            // An existing section is updated in place with SetSection; otherwise a new one is
            // created and registered with AddSection.
            if (lastloginuser != null)
            {
                lastloginuser.LastLoginUser = userName;
                syscfg.SetSection<LoginSection>("LoginSection", lastloginuser);
                return;
            }
            lastloginuser = new LoginSection();
            lastloginuser.LastLoginUser = userName;
            syscfg.AddSection<LoginSection>("LoginSection", lastloginuser);
        }

        #endregion
          #region 获取模块信息，包括所有和权限相关的模块信息
        public List<Module> GetTOPModules(User user)
        {
            List<Module> modulelist = new List<Module>();
            Module m;
            // Fixed at "0", so only modules with TaxType '0' are ever returned.
            string taxtype = "0";

            // Top-level rows are the non-leaf parents (islastlevel=0) of modules granted to any
            // role of the user, found through IEDP_UserRole and iedp_rolemodule, and sorted by
            // redenorder.
            string sql1 = "select modulecode,modulename,CataGuid,isdispinnavbar,shortcutformenuitem " +
                "from iedp_modules where modulecode in( " +
                "select distinct parentcode from iedp_modules "+
                " where modulecode in (select distinct modulecode from iedp_rolemodule"+
                 " where roleID in "+
                 " (select roleid from IEDP_UserRole where userid =(select id from iedp_users where userName='" + QuoteSql(user.UserName) + "'))))"+
"and islastlevel=0 and TaxType='" + taxtype + "'";

            sql1 += "order by redenorder";

            DataTable dt = Singleton<DataProviderService>.Instance.GetTable(sql1);
            // Falls back to an Icons folder beside the executable's folder when the configured
            // directory does not exist.
            string imagePath = Singleton<ApplicationCfg>.Instance.GetValue("ModuleIconFilePath");
            if (!Directory.Exists(imagePath))
            {
                imagePath = Application.StartupPath + "\\..\\Icons";
            }

            foreach (DataRow row in dt.Rows)
            {

                // The cast needs the column to come back as an int; only the value 1 counts as
                // shown in the nav bar.
                bool isdispinavbar = ((int)row["isdispinnavbar"] == 1);

                // The icon file is named after the module name, for example Reports.ico in the
                // chosen folder.
                string iconpath = imagePath + Path.DirectorySeparatorChar + row["ModuleName"].ToString() + ".ico";


                m = new Module(row["ModuleCode"].ToString().Trim(), 
                    row["ModuleName"].ToString(), iconpath, 
                    row["CataGuid"].ToString(),isdispinavbar,
                    row["shortcutformenuitem"].ToString());

                // Runs one query per top-level row, fetching the granted leaf modules
                // (islastlevel=1) whose parentcode is this module's trimmed code, in redenorder.
                string sql2 = "select modulecode,modulename,CataGuid,isdispinnavbar,shortcutformenuitem " +
                 "from iedp_modules where modulecode in( ";
                sql2 += "select distinct modulecode from iedp_rolemodule ";
                sql2 += "where RoleID in (select roleid from IEDP_UserRole where userid =(select id from iedp_users where userName='" + QuoteSql(user.UserName) + "'))) ";
                sql2 += "and islastlevel=1 and parentcode = '" + m.ModuleID + "' and TaxType='" + taxtype + "' order by redenorder";

                DataTable dtsm = Singleton<DataProviderService>.Instance.GetTable(sql2);

                foreach (DataRow rowsm in dtsm.Rows)
                {
                    isdispinavbar = ((int)rowsm["isdispinnavbar"] == 1);

                    iconpath = imagePath + Path.DirectorySeparatorChar + rowsm["ModuleName"].ToString() + ".ico";
                    Module subm = new Module(rowsm["ModuleCode"].ToString().Trim(),
                   rowsm["ModuleName"].ToString(), iconpath,
                   rowsm["CataGuid"].ToString(), isdispinavbar,
                   rowsm["shortcutformenuitem"].ToString());


                    m.SubModule.Add(subm);
                }

                modulelist.Add(m);
            }
            return modulelist;
        }
        #endregion


        #region 获取所有用户信息
        public User[] GetAllusers()
        {
            // The Password column holds the stored hash, so each User built here carries that
            // hash, not a clear-text password.
            string sqlusers = "select UserName,Password from  IEDP_Users";
            DataTable dtusers = Singleton<DataProviderService>.Instance.GetTable(sqlusers);
            List<User> userlist = new List<User>();
            foreach (DataRow row in dtusers.Rows)
            {
                userlist.Add(new User(row[0].ToString(), row[1].ToString()));
            }
            return userlist.ToArray();
        }
        #endregion

        #region 获取当前登录用户的角色

        /// <summary>
        /// 获取当前登录用户的角色
        /// </summary>
        public string GetLoginRuleName()
        {
            // Verifies CurrentUser again to get its id. On a failed check the id is -1, no rows
            // match, and the method returns an empty string.
            int id = this.GetUserID(CurrentUser.UserName, CurrentUser.PassWord);
            string sql = "select IEDP_Roles.RoleName from IEDP_Roles,IEDP_UserRole " +
                "where IEDP_UserRole.UserID=" + id.ToString() + " and IEDP_Roles.ID=IEDP_UserRole.RoleID";
            DataTable table = Singleton<DataProviderService>.Instance.GetTable(sql);

            // Only the first row is used; with several roles and no ORDER BY, which role name is
            // returned is up to the database.
            if ((table.Rows.Count > 0) && (table.Rows[0]["RoleName"] != DBNull.Value))
            {
                return table.Rows[0]["RoleName"].ToString();
            }
            return string.Empty;
        }

        #endregion
        #region 直接验证用户使用
        public int GetUserID(string username, string password)
        {
            int userid = -1;
            try
            {
                // Only the first row for the name is read. Its ID, salt and stored hash are taken,
                // and the id is reset to -1 when the hash of the given password differs.
                string cmd = "select * from IEDP_Users where UserName = '" + QuoteSql(username) + "'";

                string salt = "";
                string pass = "";

                DataSet ds = Singleton<DataProviderService>.Instance.QueryData(cmd);
                if (ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        DataRow row = ds.Tables[0].Rows[0];
                        userid = Convert.ToInt32(row["ID"].ToString());
                        salt = row["salt"].ToString();
                        pass = row["password"].ToString();
                        if (pass != Encrypt(password, salt))
                            userid = -1;
                    }
                }
            }
            catch
            {
                userid = -1;
            }
            return userid;
        }
        #endregion
        #region 加密方法
        public string Encrypt(string cleanString, string salt)
        {
            // The salt is lowercased on both store and check, so the mixed-case Base64 salt still
            // hashes the same way. The text is encoded as UTF-16LE before hashing.
            byte[] buffer = Encoding.Unicode.GetBytes(salt.ToLower().Trim() + cleanString);
            byte[] hash = ((HashAlgorithm)CryptoConfig.CreateFromName("MD5")).ComputeHash(buffer);
            // Produces uppercase hex pairs joined by dashes, 47 characters for the 16-byte MD5
            // hash, and this is the form stored in the password column.
            return BitConverter.ToString(hash);
        }
        #endregion
        #region 生成随机盐串

        public static string CreateSalt()
        {
            // Eight random bytes encode to 12 Base64 characters, the last being "=".
            byte[] bytes = new byte[8];

            using (RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider())
            {
                provider.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }

        #endregion
    }

    #region 上一次登录用户
    /// <summary>
    /// Each property reads and writes the section's attribute of the same name through the base
    /// indexer, so the names in the attributes must match the keys used there.
    /// </summary>
    public class LoginSection : ConfigurationSection
    {
        [ConfigurationPropertyAttribute("LastLoginUser")]
        public string LastLoginUser
        {
            set { base["LastLoginUser"] = value; }
            get { return (string)base["LastLoginUser"]; }
        }

        /// <summary>
        /// 上一次登录的纳税人识别号-资产折旧折耗系统
        /// </summary>
        [ConfigurationPropertyAttribute("LastLogin_NSRSBH")]
        public string LastLogin_NSRSBH
        {
            set { base["LastLogin_NSRSBH"] = value; }
            get { return (string)base["LastLogin_NSRSBH"]; }
        }
        /// <summary>
        /// fp客户端id
        /// </summary>
        [ConfigurationPropertyAttribute("FPClientID")]
        public string FPClientID
        {
            set { base["FPClientID"] = value; }
            get { return (string)base["FPClientID"]; }
        }
        /// <summary>
        /// 是否缺省打印
        /// </summary>
        [ConfigurationPropertyAttribute("SYGZSFQZDY")]
        public bool SYGZSFQZDY
        {
            set { base["SYGZSFQZDY"] = value; }
            get { return (bool)base["SYGZSFQZDY"]; }
        }
    }
    #endregion 上一次登录用户
}
