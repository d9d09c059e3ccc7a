/*
 * Looks for a newer release by downloading a page whose address comes from the executable's
 * configuration file. It takes the highest vN.N version mentioned on that page and compares it
 * with the assembly's major and minor version. The outcome is shown in a message box and also
 * returned. A check that is not manual stays silent unless a newer version is found.
 */
using System;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// 配布ページを読み、載っている一番新しいバージョンと比べる。
    /// ページのアドレスは設定ファイル（RallaDor.exe.config の UpdatePageUrl）。空なら確認できない。
    /// </summary>
    public static class UpdateChecker
    {
        public static string CurrentVersion
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                // Minor is padded to two digits, so assembly version 1.5 shows as v1.05.
                return "v" + v.Major + "." + v.Minor.ToString("00");
            }
        }

        /// <summary>
        /// manual が true なら結果を必ず知らせる。false（起動時）は新しい版があるときだけ。
        /// 知らせた文を返す（何も出さなければ null）。例外は投げない。
        /// </summary>
        public static async Task<string> CheckForUpdateAsync(IWin32Window owner, bool manual)
        {
            string msg = null;
            try
            {
                // A missing key yields null through ?. and is handled like an empty address, so
                // latest stays null.
                string url = ConfigurationManager.OpenExeConfiguration(typeof(UpdateChecker).Assembly.Location).AppSettings.Settings["UpdatePageUrl"]?.Value;
                Version latest = null;
                if (!string.IsNullOrWhiteSpace(url))
                {
                    string page;
                    using (var wc = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                        page = await wc.DownloadStringTaskAsync(new Uri(url));
                    // Every match on the page counts, ignoring case. For example, v1.9 and v1.12
                    // give 1.12, because the parts compare as numbers, not as text.
                    foreach (Match m in Regex.Matches(page, @"\bv(\d+)\.(\d+)\b", RegexOptions.IgnoreCase))
                    {
                        var v = new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
                        if (latest == null || v > latest) latest = v;
                    }
                }
                Version cur = Assembly.GetExecutingAssembly().GetName().Version;
                if (latest == null)
                {
                    if (manual) msg = "アップデートを確認できませんでした。\r\n（配布ページを読めないか、バージョンが見つかりません）";
                }
                else if (latest > new Version(cur.Major, cur.Minor))
                    msg = string.Format("新しいバージョン v{0}.{1:00} があります（現在: {2}）。\r\n配布ページ: {3}", latest.Major, latest.Minor, CurrentVersion, url);
                else if (manual)
                    msg = "お使いのバージョン（" + CurrentVersion + "）は最新です。";
            }
            catch (Exception)
            {
                // Download, URI and parse failures all land here, and they are reported only on a
                // manual check.
                if (manual) msg = "アップデートを確認できませんでした。\r\n（配布ページに接続できません）";
            }
            if (msg != null)
                MessageBox.Show(owner, msg, "アップデート確認", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return msg;
        }
    }
}
