/*
 * Shows a message box titled "提示" with the text registered for a numeric code; for an unknown code
 * it shows the code after a fixed prefix.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace PeldaLin.IEDP.MsgService
{
    /// <summary>
    /// 按消息编码显示提示信息
    /// </summary>
    public static class MessageDialog
    {
        private static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            { 1010200, "配置文件中没有插件配置节(PulgSection)" },
            { 1010201, "插件文件不存在或无法创建插件窗体" },
        };

        public static void Show(int code)
        {
            string text;
            if (!messages.TryGetValue(code, out text))
            {
                text = "未知消息：" + code;
            }
            MessageBox.Show(text, "提示");
        }
    }
}
