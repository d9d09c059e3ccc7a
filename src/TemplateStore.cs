/*
 * Keeps an ordered, in-memory list of named bubble templates and mirrors it to an XML file next to
 * the executable. Load must run first. It rebuilds Items from that file, or, when no file exists,
 * parses the embedded sample XML and saves it. AddOrReplace, Rename, Move and Remove look
 * templates up by case-insensitive name and call Save after they change the list; Save rewrites
 * the whole file through a temporary copy. A small modal dialog in the same file asks for one line
 * of text and returns it trimmed, or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;

namespace RallaDor
{
    /// <summary>
    /// 吹き出しのマイテンプレート
    /// （`RallaDor.exe`と同じ場所に`templates.xml`として保存される）
    /// </summary>
    public static class TemplateStore
    {
        /// <summary>
        /// Resolved once, when the type is first used, from the startup folder, so every load and
        /// save uses the same file.
        /// </summary>
        public static readonly string StorePath =
            Path.Combine(Application.StartupPath, "templates.xml");

        /// <summary>
        /// The list order is the order written to the file and the order that Move changes. Load
        /// assigns a new list instead of clearing this one, so a reference kept from before a Load
        /// still points at the old entries.
        /// </summary>
        public static List<BubbleTemplate> Items { get; private set; } = new List<BubbleTemplate>();

        public static BubbleTemplate Find(string name)
        {
            // Null or empty names never match. Otherwise the comparison ignores case, so "abc"
            // finds "ABC". If several entries share a name, the first one in list order is
            // returned.
            if (string.IsNullOrEmpty(name)) return null;
            return Items.FirstOrDefault(t => string.Equals(
                t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static void AddOrReplace(string name, BubbleData values, float sizeW, float sizeH)
        {
            // A blank name or null values returns without changing anything or saving.
            if (string.IsNullOrWhiteSpace(name) || values == null) return;
            var existing = Find(name);
            if (existing == null)
            {
                // Only a new entry gets a name here, stored trimmed; an existing entry keeps the
                // spelling it already had.
                existing = new BubbleTemplate { Name = name.Trim() };
                Items.Add(existing);
            }
            // The template stores the result of values.Clone() rather than the caller's object,
            // and its Text is then blanked, so a template carries style but no bubble text.
            existing.Values = values.Clone();
            existing.Values.Text = ""; // テキストは保存しない
            // SizeW and SizeH are stored as given; the sample data uses 0 for both.
            existing.SizeW = sizeW;
            existing.SizeH = sizeH;
            Save();
        }

        static float Flt(XElement el, string name)
        {
            float v;
            // TryParse sets v to 0 when it fails, and a missing element casts to null, which also
            // fails. So an absent or malformed value reads as 0. Invariant culture means
            // "558.5317" always uses a dot as the decimal point, whatever the system locale is.
            float.TryParse((string)el.Element(name), NumberStyles.Any,
                CultureInfo.InvariantCulture, out v);
            return v;
        }

        public static void Rename(string from, string to)
        {
            var t = Find(from);
            // An unknown source name or a blank target name returns without saving.
            if (t == null || string.IsNullOrWhiteSpace(to)) return;
            to = to.Trim();
            // This check ignores case, so a case-only rename such as "abc" to "ABC" is dropped and
            // nothing is saved.
            if (string.Equals(t.Name, to, StringComparison.OrdinalIgnoreCase)) return;
            var clash = Find(to);
            // Another template that already has the target name is removed, so the renamed
            // template takes its place.
            if (clash != null && !ReferenceEquals(clash, t)) Items.Remove(clash);
            t.Name = to;
            Save();
        }

        /// <param name="delta">-1で上へ、+1で下へ</param>
        public static bool Move(string name, int delta)
        {
            // Example: with [A, B, C], Move("C", -1) gives i = 2 and j = 1. RemoveAt leaves [A,
            // B], and Insert at 1 gives [A, C, B]. Move("A", 2) gives j = 2; removal leaves [B,
            // C], and the insert gives [B, C, A].
            int i = Items.FindIndex(t =>
                string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            int j = i + delta;
            // A move past either end returns false and does not save; for example, the first item
            // with delta -1 gives j = -1.
            if (j < 0 || j >= Items.Count) return false;
            var tmp = Items[i];
            Items.RemoveAt(i);
            Items.Insert(j, tmp);
            Save();
            return true;
        }

        public static void Remove(string name)
        {
            // Only the first entry matching the name is removed.
            var t = Find(name);
            if (t == null) return;
            Items.Remove(t);
            Save();
        }

        public static void Load()
        {
            // Reset before reading so that a second Load does not add entries on top of the
            // earlier ones.
            Items = new List<BubbleTemplate>();
            try
            {
                if (!File.Exists(StorePath))
                {
                    // The missing-file case seeds the samples, which also create the file.
                    SeedSamples();
                    return;
                }
                ReadFrom(XDocument.Load(StorePath).Root);
            }
            catch
            {
                // Any read or parse error leaves an empty list and reports nothing. The file on
                // disk is left as it is until the next Save overwrites it.
                Items = new List<BubbleTemplate>();
            }
        }

        static void ReadFrom(XElement root)
        {
            // ReadFrom appends to Items and does not clear it or check for duplicate names.
            if (root == null) return;
            foreach (var el in root.Elements("Template"))
            {
                var name = (string)el.Attribute("Name");
                // Entries with no Name attribute, or only whitespace in it, are skipped rather
                // than causing an error.
                if (string.IsNullOrWhiteSpace(name)) continue;
                Items.Add(new BubbleTemplate
                {
                    Name = name.Trim(),
                    Values = BubbleXml.Read(el),
                    SizeW = Flt(el, "SizeW"),
                    SizeH = Flt(el, "SizeH"),
                });
            }
        }

        // テンプレートファイルがないときに登録するサンプル
        const string SampleTemplatesXml =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<Templates>
  <Template Name=""普通の吹き出し"">
    <SizeW>0</SizeW>
    <SizeH>0</SizeH>
    <Shape>ellipse</Shape>
    <TailEnabled>true</TailEnabled>
    <TailWidth>15</TailWidth>
    <TailType>normal</TailType>
    <FillColor>#FFFFFF</FillColor>
    <FillOpacity>65</FillOpacity>
    <StrokeColor>#000000</StrokeColor>
    <StrokeWidth>3</StrokeWidth>
    <StrokeOutlineEnabled>true</StrokeOutlineEnabled>
    <StrokeOutlineColor>#FFFFFF</StrokeOutlineColor>
    <StrokeOutlineWidth>4</StrokeOutlineWidth>
    <Rotation>0</Rotation>
    <HandDrawn>true</HandDrawn>
    <HandDrawnAmount>30</HandDrawnAmount>
    <SpikeDepth>30</SpikeDepth>
    <BurstAngular>50</BurstAngular>
    <BurstSpikeLen>35</BurstSpikeLen>
    <BurstSpikeCount>0</BurstSpikeCount>
    <BurstSymmetric>false</BurstSymmetric>
    <BurstCornerCusp>false</BurstCornerCusp>
    <FontFamily>メイリオ</FontFamily>
    <TextDirection>vertical</TextDirection>
    <VerticalAlign>top</VerticalAlign>
    <HorizontalAlign>left</HorizontalAlign>
    <CenterText>true</CenterText>
    <AutoFitText>true</AutoFitText>
    <FontSize>36</FontSize>
    <TextColor>#FF6CFF</TextColor>
    <OutlineColor>#FFFFFF</OutlineColor>
    <OutlineWidth>3</OutlineWidth>
    <OutlineEnabled>true</OutlineEnabled>
    <CharSpacingV>0.97</CharSpacingV>
    <CharSpacingH>0.87</CharSpacingH>
    <LineSpacingV>1.2</LineSpacingV>
    <PadX>0</PadX>
    <PadY>0.1</PadY>
  </Template>
  <Template Name=""赤枠"">
    <SizeW>558.5317</SizeW>
    <SizeH>338.2936</SizeH>
    <Shape>rect</Shape>
    <TailEnabled>false</TailEnabled>
    <TailWidth>15</TailWidth>
    <TailType>normal</TailType>
    <FillColor>#FFFFFF</FillColor>
    <FillOpacity>0</FillOpacity>
    <StrokeColor>#FF0000</StrokeColor>
    <StrokeWidth>7</StrokeWidth>
    <StrokeOutlineEnabled>false</StrokeOutlineEnabled>
    <StrokeOutlineColor>#FFFFFF</StrokeOutlineColor>
    <StrokeOutlineWidth>4</StrokeOutlineWidth>
    <Rotation>0</Rotation>
    <HandDrawn>false</HandDrawn>
    <HandDrawnAmount>30</HandDrawnAmount>
    <SpikeDepth>30</SpikeDepth>
    <BurstAngular>50</BurstAngular>
    <BurstSpikeLen>35</BurstSpikeLen>
    <BurstSpikeCount>0</BurstSpikeCount>
    <BurstSymmetric>false</BurstSymmetric>
    <BurstCornerCusp>false</BurstCornerCusp>
    <FontFamily>メイリオ</FontFamily>
    <TextDirection>vertical</TextDirection>
    <VerticalAlign>top</VerticalAlign>
    <HorizontalAlign>left</HorizontalAlign>
    <CenterText>true</CenterText>
    <AutoFitText>true</AutoFitText>
    <FontSize>36</FontSize>
    <TextColor>#0066CC</TextColor>
    <OutlineColor>#FFFFFF</OutlineColor>
    <OutlineWidth>5</OutlineWidth>
    <OutlineEnabled>true</OutlineEnabled>
    <CharSpacingV>0.97</CharSpacingV>
    <CharSpacingH>0.87</CharSpacingH>
    <LineSpacingV>1.2</LineSpacingV>
    <PadX>0</PadX>
    <PadY>0.1</PadY>
  </Template>
  <Template Name=""赤丸"">
    <SizeW>325.3968</SizeW>
    <SizeH>338.2936</SizeH>
    <Shape>ellipse</Shape>
    <TailEnabled>false</TailEnabled>
    <TailWidth>15</TailWidth>
    <TailType>normal</TailType>
    <FillColor>#FFFFFF</FillColor>
    <FillOpacity>0</FillOpacity>
    <StrokeColor>#FF0000</StrokeColor>
    <StrokeWidth>7</StrokeWidth>
    <StrokeOutlineEnabled>false</StrokeOutlineEnabled>
    <StrokeOutlineColor>#FFFFFF</StrokeOutlineColor>
    <StrokeOutlineWidth>4</StrokeOutlineWidth>
    <Rotation>0</Rotation>
    <HandDrawn>false</HandDrawn>
    <HandDrawnAmount>30</HandDrawnAmount>
    <SpikeDepth>30</SpikeDepth>
    <BurstAngular>50</BurstAngular>
    <BurstSpikeLen>35</BurstSpikeLen>
    <BurstSpikeCount>0</BurstSpikeCount>
    <BurstSymmetric>false</BurstSymmetric>
    <BurstCornerCusp>false</BurstCornerCusp>
    <FontFamily>メイリオ</FontFamily>
    <TextDirection>vertical</TextDirection>
    <VerticalAlign>top</VerticalAlign>
    <HorizontalAlign>left</HorizontalAlign>
    <CenterText>true</CenterText>
    <AutoFitText>true</AutoFitText>
    <FontSize>36</FontSize>
    <TextColor>#0066CC</TextColor>
    <OutlineColor>#FFFFFF</OutlineColor>
    <OutlineWidth>5</OutlineWidth>
    <OutlineEnabled>true</OutlineEnabled>
    <CharSpacingV>0.97</CharSpacingV>
    <CharSpacingH>0.87</CharSpacingH>
    <LineSpacingV>1.2</LineSpacingV>
    <PadX>0</PadX>
    <PadY>0.1</PadY>
  </Template>
</Templates>";

        static void SeedSamples()
        {
            try
            {
                ReadFrom(XDocument.Parse(SampleTemplatesXml).Root);
                // Saving only when at least one sample was read creates the file, so later runs
                // take the file path in Load instead of reseeding.
                if (Items.Count > 0) Save(); // 2回目以降はファイルから読む
            }
            catch
            {
                // If parsing the samples fails, the list ends up empty.
                Items = new List<BubbleTemplate>();
            }
        }

        public static void Save()
        {
            try
            {
                // Each Template element carries its Name as an attribute, then SizeW and SizeH in
                // invariant culture, then whatever BubbleXml.Write produces for Values. This is
                // the same layout that ReadFrom expects.
                var doc = new XDocument(
                    new XElement("Templates",
                        Items.Select(t => new XElement("Template",
                            new XAttribute("Name", t.Name ?? ""),
                            new XElement("SizeW",
                                t.SizeW.ToString(CultureInfo.InvariantCulture)),
                            new XElement("SizeH",
                                t.SizeH.ToString(CultureInfo.InvariantCulture)),
                            BubbleXml.Write(t.Values)))));
                // Writing to a temporary file first means an exception during doc.Save leaves the
                // existing templates.xml as it was.
                var tmp = StorePath + ".tmp";
                doc.Save(tmp);
                // File.Replace needs the target to exist, so the first save moves the temporary
                // file into place instead.
                if (File.Exists(StorePath))
                    File.Replace(tmp, StorePath, null);
                else
                    File.Move(tmp, StorePath);
            }
            catch
            {
                // 保存失敗は静かに無視
            }
        }
    }

    /// <summary>短い1行入力ダイアログ（IMEはひらがなで開く）</summary>
    public class InputDialog : Form
    {
        /// <summary>
        /// The only input control; Value reads from it after the dialog closes.
        /// </summary>
        readonly TextBox _txt;
        /// <summary>
        /// Trimmed on every read, so leading and trailing spaces never reach callers.
        /// </summary>
        public string Value { get { return _txt.Text.Trim(); } }

        public InputDialog(string title, string caption, string initial)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(420, 128);
            Padding = new Padding(12, 12, 12, 0);
            // Colors and font are set on the form first, and the child controls then override some
            // of them.
            BackColor = System.Drawing.Color.FromArgb(42, 30, 0);
            ForeColor = System.Drawing.Color.FromArgb(255, 248, 224);
            Font = new System.Drawing.Font("Meiryo UI", 9f);

            var lbl = new Label
            {
                Text = caption, Dock = DockStyle.Top, AutoSize = false, Height = 24,
                ForeColor = System.Drawing.Color.FromArgb(200, 168, 74),
            };
            _txt = new TextBox
            {
                Text = initial ?? "", Dock = DockStyle.Top,
                BackColor = System.Drawing.Color.FromArgb(26, 18, 0),
                ForeColor = System.Drawing.Color.FromArgb(255, 248, 224),
                BorderStyle = BorderStyle.FixedSingle,
                ImeMode = ImeMode.Hiragana,
            };

            // OK / キャンセル（下端）
            var ok = new Button
            {
                Text = "OK", DialogResult = DialogResult.OK,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new System.Drawing.Size(88, 30),
                Margin = new Padding(4, 0, 4, 0),
                BackColor = System.Drawing.Color.FromArgb(30, 100, 50),
                ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Meiryo UI", 9f, System.Drawing.FontStyle.Bold),
            };
            ok.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(20, 70, 35);
            var cancel = new Button
            {
                Text = "キャンセル", DialogResult = DialogResult.Cancel,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new System.Drawing.Size(88, 30),
                Margin = new Padding(4, 0, 4, 0),
                BackColor = System.Drawing.Color.FromArgb(58, 44, 0),
                ForeColor = System.Drawing.Color.FromArgb(255, 248, 224), FlatStyle = FlatStyle.Flat,
            };
            cancel.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(90, 68, 0);
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 8, 0, 8), WrapContents = false,
            };
            // With right-to-left flow the first control added sits at the right edge, so Cancel is
            // on the right and OK is to its left.
            panel.Controls.Add(cancel);
            panel.Controls.Add(ok);
            var spacer = new Panel { Dock = DockStyle.Top, Height = 8 };
            // Docked controls are laid out from the last added to the first. The button panel
            // takes the bottom edge, the label takes the top, the text box sits under the label
            // and the spacer sits under the text box. Changing the order of these Add calls
            // changes that stacking.
            Controls.Add(spacer);
            Controls.Add(_txt);
            Controls.Add(lbl);
            Controls.Add(panel);
            // Enter presses OK and Esc presses Cancel. Each button's DialogResult closes the modal
            // form with that result.
            AcceptButton = ok;
            CancelButton = cancel;

            UiScaler.ApplyCurrent(this);
            // Focus is set once the form is shown. Selecting the initial text means typing
            // replaces it.
            Shown += (s, e) => { _txt.Focus(); _txt.SelectAll(); };
        }

        /// <summary>OK なら入力値、キャンセルなら null</summary>
        public static string Ask(IWin32Window owner, string title, string caption, string initial)
        {
            // The using block disposes the form after its value has been read.
            using (var d = new InputDialog(title, caption, initial))
            {
                if (d.ShowDialog(owner) != DialogResult.OK) return null;
                // An empty or whitespace-only entry returns null, the same as Cancel, so callers
                // only have to check for null.
                return string.IsNullOrWhiteSpace(d.Value) ? null : d.Value;
            }
        }
    }
}
