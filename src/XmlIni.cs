/*
 * Keeps window bounds as comma-separated text in an XML file of named Section elements holding
 * named Key elements. Each public method reloads the file via LoadDocument and reaches the key via
 * FindKey, which calls FindChild for the section and then the key. Reads pass create as false so
 * nothing is added, while writes pass true and save back to the same path.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Xml;

namespace melnolin.Wpf.Utility
{
    /// <summary>
    /// XML 形式の INI ファイル (セクションの中に名前付きのキーで値を保持する)
    /// </summary>
    public class XmlIni
    {
        private const string ROOT_ELEM = "XmlIni";
        private const string SECTION_ELEM = "Section";
        private const string KEY_ELEM = "Key";
        private const string NAME_ATTR = "Name";

        private string FFileName;

        public XmlIni(string fileName)
        {   // コンストラクタ
            FFileName = fileName;
        }

        /// <summary>
        /// INI ファイルに保存されたウインドウの位置と大きさを設定する
        /// 
        /// ファイル、セクション、キーが無いときは引数の値を使う
        /// </summary>
        public void SetFormPositionAndSize(Window window, string section, string key, int left, int top, int width, int height)
        {
            // The arguments act as defaults, and each stored value replaces one of them in the
            // order left, top, width, height.
            double[] values = { left, top, width, height };

            XmlElement keyElem = FindKey(LoadDocument(), section, key, false);
            if (keyElem != null)
            {
                string[] texts = keyElem.InnerText.Split(',');
                // Checking both lengths lets a short entry apply partially: the text "10,20" sets
                // left 10 and top 20, while width and height keep the arguments, and any extra
                // values are ignored.
                for (int i = 0; i < values.Length && i < texts.Length; i++)
                {
                    // Invariant culture matches the write format, so a locale with a comma decimal
                    // separator cannot break parsing; non-numeric text throws FormatException.
                    values[i] = double.Parse(texts[i], CultureInfo.InvariantCulture);
                }
            }

            window.Left = values[0];
            window.Top = values[1];
            window.Width = values[2];
            window.Height = values[3];
        }

        /// <summary>
        /// ウインドウの位置と大きさを INI ファイルに書き込む
        /// 
        /// 最小化、最大化されているときは通常時の位置と大きさを書き込む
        /// </summary>
        public void WriteFormPositionAndSize(Window window, string section, string key)
        {
            Rect bounds = new Rect(window.Left, window.Top, window.Width, window.Height);
            // A minimised or maximised window's live size is not its normal size, so RestoreBounds
            // supplies the bounds it returns to.
            if (window.WindowState != WindowState.Normal)
                bounds = window.RestoreBounds;

            // Loading the existing document first keeps every other section and key when the file
            // is rewritten.
            XmlDocument doc = LoadDocument();
            XmlElement keyElem = FindKey(doc, section, key, true);
            keyElem.InnerText = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", bounds.Left, bounds.Top, bounds.Width, bounds.Height);
            doc.Save(FFileName);
        }

        /// <summary>
        /// INI ファイルを読み込む (無いときは空のドキュメントを作る)
        /// </summary>
        private XmlDocument LoadDocument()
        {
            XmlDocument doc = new XmlDocument();
            // A missing file yields only a declaration and an empty root, so FindKey has a
            // DocumentElement to search.
            if (File.Exists(FFileName))
            {
                doc.Load(FFileName);
            }
            else
            {
                doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
                doc.AppendChild(doc.CreateElement(ROOT_ELEM));
            }
            return doc;
        }

        /// <summary>
        /// セクション/キーのエレメントを探す (create が true なら無いときに作る)
        /// </summary>
        private XmlElement FindKey(XmlDocument doc, string section, string key, bool create)
        {
            XmlElement secElem = FindChild(doc.DocumentElement, SECTION_ELEM, section, create);
            if (secElem == null)
                return null;
            return FindChild(secElem, KEY_ELEM, key, create);
        }

        /// <summary>
        /// 名前で子エレメントを探す (create が true なら無いときに作る)
        /// </summary>
        private XmlElement FindChild(XmlElement parent, string elemName, string name, bool create)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement elem = node as XmlElement;
                // The as-cast skips non-element nodes such as comments, and the first matching
                // element wins if duplicates exist.
                if (elem != null && elem.Name == elemName && elem.GetAttribute(NAME_ATTR) == name)
                    return elem;
            }
            if (create == false)
                return null;

            XmlElement newElem = parent.OwnerDocument.CreateElement(elemName);
            newElem.SetAttribute(NAME_ATTR, name);
            parent.AppendChild(newElem);
            return newElem;
        }
    }
}
