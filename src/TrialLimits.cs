/*
 * Caps saves in the trial build at MaxSaves by keeping a running count in a text file beside the
 * program's assembly. CanSave lets a save go ahead while any remain, and otherwise shows a notice
 * and returns false. CountSave rewrites the file with the count plus one. The count is reread from
 * the file on every access, and a missing or unparsable file counts as zero.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RallaDor
{
    /// <summary>
    /// 体験版の保存制限。保存できる枚数は決まっていて、使った枚数はアプリのフォルダに残す。
    /// </summary>
    public static class TrialLimits
    {
        public const int MaxSaves = 30;

        static string CountPath => Path.Combine(Path.GetDirectoryName(typeof(TrialLimits).Assembly.Location), "trial_count.txt");

        /// <summary>これまでに保存した枚数（毎回ファイルから読む）。</summary>
        static int SavedCount
        {
            get
            {
                try
                {
                    int n;
                    if (File.Exists(CountPath) && int.TryParse(File.ReadAllText(CountPath).Trim(), out n)) return Math.Max(0, n);
                }
                catch (Exception) { }
                return 0;
            }
        }

        /// <summary>
        /// Clamped at zero, so a stored count above MaxSaves still gives zero. For example, 28
        /// saved gives 2 remaining.
        /// </summary>
        static int Remaining => Math.Max(0, MaxSaves - SavedCount);

        public static string StatusText => Remaining > 0
            ? string.Format("体験版: あと {0} 枚保存できます（全 {1} 枚）", Remaining, MaxSaves)
            : string.Format("体験版: 保存できる {0} 枚を使い切りました", MaxSaves);

        public static bool CanSave(IWin32Window owner)
        {
            if (Remaining > 0) return true;
            MessageBox.Show(owner,
                string.Format("体験版で保存できるのは {0} 枚までです。これ以上は保存できません。", MaxSaves),
                "RallaDor [体験版]", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        public static void CountSave()
        {
            // Write failures are swallowed, so the stored count then stays as it was.
            try { File.WriteAllText(CountPath, (SavedCount + 1).ToString()); }
            catch (Exception) { }
        }
    }
}
