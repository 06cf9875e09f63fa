/*
 * Opens an XPS file chosen by the user and builds a TreeView of it with two roots: package facts
 * (reader/writer flags, thumbnail, signatures, print ticket, core properties) and the
 * FixedDocumentSequence, which expands into its documents, their pages, each page's resources and
 * each page's full visual tree. Each node's Tag holds the object it describes, and
 * tvTree_SelectedItemChanged picks a Set…Info method by the Tag's runtime type; that method writes
 * text into txtNote and may draw a preview on canvas. A second path runs IsXps.exe on the same
 * file, with its location found in the registry once at window load, and shows the last line of
 * the log it writes. FXpsFileName links these paths: the open handler sets it, and both the tree
 * builder and the validator read it. Window placement is restored from the XmlIni file at load and
 * written back to it when the window closes.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Shapes;
using System.Globalization;
using System.Windows.Xps.Packaging;
using System.Windows.Documents;
using System.Printing;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using System.IO.Packaging;
using melnolin.Wpf.Utility;  // XmlIni
using System;
using Path = System.Windows.Shapes.Path;

namespace XpsAnalyser
{
    /// <summary>
    /// Window1.xaml の相互作用ロジック
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Empty until a file is accepted in the open dialog; mnuFileCheck_Click treats the empty
        /// string as "no file selected".
        /// </summary>
        private string FXpsFileName = string.Empty;
        /// <summary>
        /// Set once in Window_Loaded; it stays empty when the registry lookup finds nothing or the
        /// file it names does not exist, and this turns off validation.
        /// </summary>
        private string FIsXpsPath = string.Empty;

        private const string GENERAL_SEC = "General";
        private const string FORM_KEY = "FormPosition";
        /// <summary>
        /// IsXps writes this log through /logfile, and CheckStatus reads it back under the same
        /// relative name, so both resolve it against the process working directory.
        /// </summary>
        private const string LOG_FILE = "IsXpsLog.txt";
        /// <summary>
        /// Window_Loaded and Window_Closing both open this same file, so the placement saved on
        /// close is the one read at the next start.
        /// </summary>
        private string INI_FILE = "XpsAnalyser.xmlini";

        public Window1()
        {   // コンストラクタ
            InitializeComponent();
        }

        /// <summary>
        /// [メニュー]ファイル/XPS ファイルを開く イベント処理
        /// </summary>
        private void mnuFileOpen_Click(object sender, RoutedEventArgs e)
        {
            // FileDialogの作成
            OpenFileDialog ofDialog = new OpenFileDialog();

            // ファイルフィルタを設定
            ofDialog.Filter = "XPS ファイル|*.xps|すべてのファイル|*.*";

            // ダイアログを表示
            bool? result = ofDialog.ShowDialog();

            // OKボタンが押された
            if (result == true)
            {
                // The chosen path is kept for later validation and shown in the status bar.
                FXpsFileName = ofDialog.FileName;
                statusBarItem1.Content = FXpsFileName;
                // Clearing first stops nodes from a previously opened file from staying next to
                // the new roots.
                tvTree.Items.Clear();
                ShowXpsTreeStructure();
            }
        }

        /// <summary>
        /// [メニュー]ファイル/ファイル検証 イベント処理
        /// 
        /// xps ファイルを ISXps で検証
        /// </summary>
        private void mnuFileCheck_Click(object sender, RoutedEventArgs e)
        {
            // Validation needs both a selected file and a located validator. Each guard warns and
            // returns before any process is started.
            if (FXpsFileName == string.Empty)
            {
                System.Windows.Forms.MessageBox.Show("XPS ファイルを選択してください。", "警告", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            if (FIsXpsPath == string.Empty)
            {
                System.Windows.Forms.MessageBox.Show("IsXps.exe が見つかりません。Windows SDK をインストールしてください。", "警告", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // For a file named doc 1.xps this builds ` /f="doc 1.xps" /logger=file
            // /logfile=IsXpsLog.txt`. The quotes keep a path that contains spaces as one argument.
            string strArg = " /f=\"" + FXpsFileName + "\" /logger=file /logfile=" + LOG_FILE;
            Process p = Process.Start(FIsXpsPath, strArg);
            // Blocks the UI thread until the validator exits. This matters because CheckStatus
            // reads the log, and the log is complete only after the process has ended.
            p.WaitForExit();

            // IsXps.exe 検証結果表示
            CheckStatus();
        }

        /// <summary>
        /// [メニュー]ファイル/終了 イベント処理
        /// 
        /// プログラムを終了
        /// </summary>
        private void mnuFileExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// [メニュー]ヘルプ/バージョン情報 イベント処理
        /// </summary>
        private void mnuHelpVersion_Click(object sender, RoutedEventArgs e)
        {
            About aboutDialog = new About();
            aboutDialog.ShowDialog();
        }

        /// <summary>
        /// [ウインドウ]ロード イベント処理
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Reads the placement from the same section and key that Window_Closing writes, with
            // the numeric arguments passed through to XmlIni.
            XmlIni iniFile = new XmlIni(INI_FILE);
            iniFile.SetFormPositionAndSize(this, GENERAL_SEC, FORM_KEY, 100, 100, 600, 450);

            // IsXps.exe 実行ファイルパス取得
            FIsXpsPath = GetIsXpsPath();
            // File.Exists returns false for an empty string. A failed registry lookup and a
            // missing executable therefore both end as an empty path.
            if (File.Exists(FIsXpsPath) == false)
                FIsXpsPath = "";
        }

        /// <summary>
        /// [ウインドウ]クロージング イベント処理
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // ウインドウの位置と大きさを INI ファイルに書き込む
            XmlIni iniFile = new XmlIni(INI_FILE);
            // Saves the current placement so that Window_Loaded can restore it on the next run.
            iniFile.WriteFormPositionAndSize(this, GENERAL_SEC, FORM_KEY);
        }

        /// <summary>
        /// FixedDocumentSequence からツリー構造を示す
        /// </summary>
        private void ShowXpsTreeStructure()
        {
            // The wait cursor is set back in the finally block, so it returns to the arrow even
            // when building the tree fails.
            Mouse.SetCursor(Cursors.Wait);

            // Opened read-only. It is created before the try block, so an exception here is not
            // caught by the handler below.
            XpsDocument doc = new XpsDocument(FXpsFileName, FileAccess.Read);

            // An exception in this block shows a message box. The sequence root is added only at
            // the end, so a partly built branch is dropped, but the document info root that
            // ShowDocumentInfo added stays.
            try
            {
                // ドキュメント情報表示
                ShowDocumentInfo(doc);

                // FixedDocumentSequenceを取得
                FixedDocumentSequence seqDocs = doc.GetFixedDocumentSequence();

                // TreeViewItemヘッダの作成
                TreeViewItem ptHeader = new TreeViewItem();
                // Every node created below stores its underlying object in Tag.
                // tvTree_SelectedItemChanged relies on this to choose what to display.
                ptHeader.Header = "FixedDocumentSequence.fdseq";
                ptHeader.Tag = seqDocs;

                // FixedDocument
                foreach (DocumentReference docRef in seqDocs.References)
                {
                    // Passing false asks for the document without forcing a reload.
                    FixedDocument docOne = docRef.GetDocument(false);

                    TreeViewItem chDoc = new TreeViewItem();
                    // The header is the document part's source URI.
                    chDoc.Header = docRef.Source.ToString();
                    chDoc.Tag = docOne;
                    ptHeader.Items.Add(chDoc);

                    // FixedPage
                    foreach (PageContent pageContent in docOne.Pages)
                    {
                        // Loads the page root without forcing a reload. The returned FixedPage is
                        // the object later shown by SetFixedPageInfo.
                        FixedPage fixedPage = pageContent.GetPageRoot(false);

                        TreeViewItem chFixedPage = new TreeViewItem();
                        chFixedPage.Header = pageContent.Source.ToString();
                        chFixedPage.Tag = fixedPage;
                        chDoc.Items.Add(chFixedPage);

                        // リソースエレメント
                        EnumResourceSection(fixedPage, chFixedPage);

                        // VisualTree 構造表示
                        foreach (UIElement chVisual in fixedPage.Children)
                        {
                            TreeViewItem chVisualObj = new TreeViewItem();
                            chVisualObj.Header = chVisual.ToString();
                            chVisualObj.Tag = chVisual;
                            chFixedPage.Items.Add(chVisualObj);

                            // Recurses into the element's visual children beneath the node that
                            // was just added.
                            EnumVisualTree(chVisual, chVisualObj);
                        }
                    }
                }

                // ツリービューにルートを登録
                tvTree.Items.Add(ptHeader);
            }
            catch (Exception excep)
            {
                System.Windows.Forms.MessageBox.Show(excep.Message, "警告", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                Mouse.SetCursor(Cursors.Arrow);
            }
        }

        /// <summary>
        /// fwpage の VisualTree 構造を表示
        /// </summary>
        /// <param name="visual"></param>
        /// <param name="parentItem"></param>
        private void EnumVisualTree(Visual visual, TreeViewItem parentItem)
        {
            // Depth-first recursion, so the tree depth matches the visual tree depth. A visual
            // with no children adds nothing and ends the recursion.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                // GetChild returns a DependencyObject; the cast assumes every child in a fixed
                // page's visual tree is a Visual.
                Visual visualChild = (Visual)VisualTreeHelper.GetChild(visual, i);

                TreeViewItem chVisualObj = new TreeViewItem();
                chVisualObj.Header = visualChild.ToString();
                chVisualObj.Tag = visualChild;
                parentItem.Items.Add(chVisualObj);

                // Each child becomes the parent for its own children, so the node nesting mirrors
                // the visual nesting.
                EnumVisualTree(visualChild, chVisualObj);
            }
        }

        /// <summary>
        /// fwpage のリソース構造を表示
        /// </summary>
        /// <param name="fixedPage"></param>
        /// <param name="pageItem"></param>
        private void EnumResourceSection(FixedPage fixedPage, TreeViewItem pageItem)
        {
            // リソース見出し
            TreeViewItem itemResources = new TreeViewItem();
            // The heading is added even when the page's dictionary is empty. In that case it shows
            // no children.
            itemResources.Header = "Resources";
            pageItem.Items.Add(itemResources);

            // ページ リソースのキー、値 をツリーに登録
            foreach (System.Collections.DictionaryEntry de in fixedPage.Resources)
            {
                TreeViewItem ptResDic = new TreeViewItem();
                // The header shows the ToString of both key and value. The value itself goes into
                // Tag, so an ImageBrush resource can be previewed when its node is selected.
                ptResDic.Header = string.Format("Key:{0} Value:{1}", de.Key, de.Value);
                ptResDic.Tag = de.Value;
                itemResources.Items.Add(ptResDic);
            }
        }

        /// <summary>
        /// サムネイルを描く
        /// </summary>
        private void DrawThumbnail(XpsThumbnail thumb)
        {
            if (thumb != null)
            {
                // The thumbnail part is read as an image stream.
                Stream stream = thumb.GetStream();
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad makes the decoder read the whole stream during EndInit, which is why the
                // stream can be closed at the end of this method.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                Image image = new Image();
                image.Width = bitmap.Width;
                image.Height = bitmap.Height;
                image.Source = bitmap;

                // The canvas takes the bitmap's size so the whole thumbnail is visible.
                canvas.Width = bitmap.Width;
                canvas.Height = bitmap.Height;
                canvas.Children.Add(image);     // 描画キャンバスに追加 

                // Closing is allowed at this point because OnLoad has already copied the pixels.
                stream.Close();
            }
        }

        /// <summary>
        /// 図形の情報を書く
        /// </summary>
        private void SetPathInfo(Path path)
        {
            StringBuilder sb = new StringBuilder();
            // Shows the geometry's string form, which is the path data.
            sb.AppendLine(string.Format("Data: {0}", path.Data));
            this.txtNote.Text = sb.ToString();

            // 図形描画
            Path pathNew = new Path();
            // A new Path is made because the original already has a parent in the page's visual
            // tree and a UIElement can have only one parent. Sharing the Geometry and Brush
            // objects needs no parent.
            pathNew.Data = path.Data;
            pathNew.Fill = path.Fill;
            // The original path's rendered geometry, taken from its layout in the page, decides
            // the canvas size.
            Geometry geoPath = path.RenderedGeometry;

            // The 20-pixel offset keeps the shape from touching the canvas's top-left edge.
            Canvas.SetLeft(pathNew, 20);    // path は原点を持たないので
            Canvas.SetTop(pathNew, 20);     // 左上端に表示されないように 20 pix 離して描画する
            // When the rendered geometry has no bounds, the canvas keeps its previous size.
            if (geoPath.Bounds != System.Windows.Rect.Empty)    // path 図形の大きさで描画キャンバス領域を定める
            {
                canvas.Width = geoPath.Bounds.Width;
                canvas.Height = geoPath.Bounds.Height;
            }
            // Resets any background left from an earlier ImageBrush or white-glyph preview.
            canvas.Background = Brushes.Transparent;
            canvas.Children.Clear();        // 描画キャンバスの内容を消去して
            canvas.Children.Add(pathNew);   // 新たな図形を描画キャンバスに追加 
        }

        /// <summary>
        /// Lists the source URI of each referenced document, one per line, in reference order.
        /// </summary>
        private void SetFixedDocumentSequenceInfo(FixedDocumentSequence docSequence)
        {
            StringBuilder sb = new StringBuilder();

            DocumentReferenceCollection refs = docSequence.References;
            for (int i = 0; i < refs.Count; i++)
            {
                DocumentReference docRef = refs[i];
                sb.AppendLine(string.Format("Source: {0}", docRef.Source));
            }
            this.txtNote.Text = sb.ToString();
        }

        /// <summary>
        /// FixedPage 情報を返す
        /// </summary>
        private void SetFixedPageInfo(FixedPage fixedPage)
        {
            StringBuilder sb = new StringBuilder();

            // Counts only the page's direct children, not the whole visual tree.
            sb.AppendLine(string.Format("Children Count: {0}", fixedPage.Children.Count));

            sb.AppendLine(string.Format("BleedBox: {0}", fixedPage.BleedBox));
            sb.AppendLine(string.Format("ContentBox: {0}", fixedPage.ContentBox));

            this.txtNote.Text = sb.ToString();
        }

        /// <summary>
        /// FixedDocument 情報を返す
        /// </summary>
        private void SetFixedDocumentInfo(FixedDocument fixedDocument)
        {
            // The paginator supplies page count and size. IsPageCountValid is printed first so the
            // PageCount that follows can be judged against it.
            DocumentPaginator dp = fixedDocument.DocumentPaginator;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("IsPageCountValid: {0}", dp.IsPageCountValid));
            sb.AppendLine(string.Format("PageCount: {0}", dp.PageCount));
            sb.AppendLine(string.Format("PageSize: {0}", dp.PageSize));

            this.txtNote.Text = sb.ToString();
        }

        /// <summary>
        /// Signatures 情報を返す
        /// </summary>
        private void SetSignatureInfo(ReadOnlyCollection<XpsDigitalSignature> signatures)
        {
            StringBuilder sb = new StringBuilder();
            // The count is printed once, followed by one block of lines per signature.
            sb.AppendLine(string.Format("Count: {0}", signatures.Count));

            foreach (XpsDigitalSignature sig in signatures)
            {
                sb.AppendLine(string.Format("Id: {0}", sig.Id));
                sb.AppendLine(string.Format("IsCertificateAvailable: {0}", sig.IsCertificateAvailable));
                sb.AppendLine(string.Format("SignatureOriginRestricted: {0}", sig.SignatureOriginRestricted));
                sb.AppendLine(string.Format("SignatureType: {0}", sig.SignatureType));

                byte[] byBuf = sig.SignatureValue;
                string strRes = "";
                // Each byte becomes two upper-case hex digits and a space. For example, bytes 0x0A
                // and 0xFF give "0A FF ".
                for (int i = 0; i < byBuf.Length; i++)
                {
                    strRes += string.Format("{0:X2} ", byBuf[i]);
                }
                sb.AppendLine("SignatureValue Length: " + byBuf.Length);
                sb.AppendLine("SignatureValue: " + strRes);

                // The three certificate lines are written only when a signer certificate is
                // present.
                X509Certificate cert = sig.SignerCertificate;
                if (cert != null)
                {
                    sb.AppendLine(string.Format("X509Certificate.Handle: 0x{0:X8}", cert.Handle));
                    sb.AppendLine(string.Format("X509Certificate.Issuer: {0}", cert.Issuer));
                    sb.AppendLine(string.Format("X509Certificate.Subject: {0}", cert.Subject));
                }
                // Printed for every signature, whether or not a certificate was found.
                sb.AppendLine(string.Format("SigningTime: {0}", sig.SigningTime));
            }

            this.txtNote.Text = sb.ToString();
        }

        /// <summary>
        /// Package Properties 情報を返す
        /// </summary>
        private void SetPackageProperties(PackageProperties prop)
        {
            // Properties that are null print as nothing after the colon, because string.Format
            // writes null arguments as empty strings.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("Category: {0}", prop.Category));
            sb.AppendLine(string.Format("ContentStatus: {0}", prop.ContentStatus));
            sb.AppendLine(string.Format("ContentType: {0}", prop.ContentType));
            sb.AppendLine(string.Format("Created: {0}", prop.Created));
            sb.AppendLine(string.Format("Creator: {0}", prop.Creator));
            sb.AppendLine(string.Format("Description: {0}", prop.Description));
            sb.AppendLine(string.Format("Identifier: {0}", prop.Identifier));
            sb.AppendLine(string.Format("Keywords: {0}", prop.Keywords));
            sb.AppendLine(string.Format("Language: {0}", prop.Language));
            sb.AppendLine(string.Format("LastModifiedBy: {0}", prop.LastModifiedBy));
            sb.AppendLine(string.Format("LastPrinted: {0}", prop.LastPrinted));
            sb.AppendLine(string.Format("Modified: {0}", prop.Modified));
            sb.AppendLine(string.Format("Revision: {0}", prop.Revision));
            sb.AppendLine(string.Format("Subject: {0}", prop.Subject));
            sb.AppendLine(string.Format("Title: {0}", prop.Title));
            sb.AppendLine(string.Format("Version: {0}", prop.Version));

            this.txtNote.Text = sb.ToString();
        }

        /// <summary>
        /// PrintTicket 情報を返す
        /// </summary>
        private void SetPrintTicketInfo(PrintTicket ticket)
        {
            // Print ticket settings that are not set print as empty values, because a null
            // nullable argument formats as an empty string.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("Collation: {0}", ticket.Collation));
            sb.AppendLine(string.Format("CopyCount: {0}", ticket.CopyCount));
            sb.AppendLine(string.Format("Duplexing: {0}", ticket.Duplexing));
            sb.AppendLine(string.Format("InputBin: {0}", ticket.InputBin));
            sb.AppendLine(string.Format("OutputQuality: {0}", ticket.OutputQuality));
            sb.AppendLine(string.Format("PageMediaSize: {0}", ticket.PageMediaSize));
            sb.AppendLine(string.Format("PageMediaTypeCollation: {0}", ticket.PageMediaType));
            sb.AppendLine(string.Format("PageOrder: {0}", ticket.PageOrder));
            sb.AppendLine(string.Format("PageOrientation: {0}", ticket.PageOrientation));
            sb.AppendLine(string.Format("PageResolution: {0}", ticket.PageResolution));
            sb.AppendLine(string.Format("PageScalingFactor: {0}", ticket.PageScalingFactor));
            sb.AppendLine(string.Format("PagesPerSheet: {0}", ticket.PagesPerSheet));
            sb.AppendLine(string.Format("PagesPerSheetDirection: {0}", ticket.PagesPerSheetDirection));
            sb.AppendLine(string.Format("PhotoPrintingIntent: {0}", ticket.PhotoPrintingIntent));
            sb.AppendLine(string.Format("Stapling: {0}", ticket.Stapling));
            sb.AppendLine(string.Format("TrueTypeFontMode: {0}", ticket.TrueTypeFontMode));

            this.txtNote.Text = sb.ToString();
        }

        /// <summary>
        /// ImageBrush 情報を返す
        /// </summary>
        private void SetImageBrushInfo(ImageBrush brush)
        {
            StringBuilder sb = new StringBuilder();
            // Lists the image source and the tiling and mapping settings that decide how the image
            // fills an area.
            sb.AppendLine(string.Format("ImageSource: {0}", brush.ImageSource));
            sb.AppendLine(string.Format("TileMode: {0}", brush.TileMode));
            sb.AppendLine(string.Format("ViewportUnits: {0}", brush.ViewportUnits));
            sb.AppendLine(string.Format("Viewport: {0}", brush.Viewport));
            sb.AppendLine(string.Format("ViewboxUnits: {0}", brush.ViewboxUnits));
            sb.AppendLine(string.Format("Viewbox: {0}", brush.Viewbox));

            this.txtNote.Text = sb.ToString();

            // イメージ描画
            canvas.Width = brush.Viewport.Width;
            canvas.Height = brush.Viewport.Height;
            canvas.Background = brush;      // 描画キャンバス背景にブラシを適用
        }

        /// <summary>
        /// Canvas 情報を返す
        /// </summary>
        private void SetCanvasInfo(Canvas canvas)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("Clip: {0}", canvas.Clip));
            sb.AppendLine(string.Format("RenderTransform: {0}", canvas.RenderTransform));

            this.txtNote.Text = sb.ToString();
        }

        /// <summary>
        /// Glyphs 情報を返す
        /// </summary>
        private void SetFontInfo(Glyphs glyphs)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("Fill: {0}", glyphs.Fill));
            sb.AppendLine(string.Format("FontRenderingEmSize: {0}", glyphs.FontRenderingEmSize));
            sb.AppendLine(string.Format("FontUri: {0}", glyphs.FontUri));

            // Each name helper builds its own GlyphRun from the same Glyphs element.
            sb.AppendLine(string.Format("Font FamilyName: {0}", this.GetFontFamilyName(glyphs)));
            sb.AppendLine(string.Format("Font FaceName: {0}", this.GetFontFaceName(glyphs)));
            sb.AppendLine(string.Format("Indices: {0}", glyphs.Indices));
            sb.AppendLine(string.Format("IsSideways: {0}", glyphs.IsSideways));
            sb.AppendLine(string.Format("OriginX: {0}", glyphs.OriginX));
            sb.AppendLine(string.Format("OriginY: {0}", glyphs.OriginY));
            sb.AppendLine(string.Format("RenderTransform: {0}", glyphs.RenderTransform));
            sb.AppendLine(string.Format("StyleSimulations: {0}", glyphs.StyleSimulations));
            sb.AppendLine(string.Format("BidiLevel: {0}", glyphs.BidiLevel));
            // Trimming only decides whether the text counts as blank. Both branches print the
            // original string, and the blank one adds a marker.
            string strText = glyphs.UnicodeString;
            strText = strText.Trim();
            if (strText.Length > 0)
                sb.AppendLine(string.Format("UnicodeString: {0}", glyphs.UnicodeString));
            else
                sb.AppendLine(string.Format("UnicodeString: {0} (= 空白)", glyphs.UnicodeString));
            this.txtNote.Text = sb.ToString();

            // Called after the text is set, so the preview reflects the same element whose details
            // are shown.
            DrawGlyphs(glyphs);
        }

        private void DrawGlyphs(Glyphs glyphs)
        {
            // BuildGeometry turns the glyph outlines into a geometry placed in the glyph run's
            // coordinates, measured from OriginX and OriginY.
            GlyphRun grun = glyphs.ToGlyphRun();

            Geometry geo = grun.BuildGeometry();
            Path pathItem = new Path();
            pathItem.Data = geo;
            pathItem.Fill = glyphs.Fill;

            // TransformGroup で Glyphs 表示位置の補正ができれば、ここは不要
            try
            {
                // Copies the element's RenderTransform onto the geometry. If the assignment
                // throws, the empty catch lets drawing go on with the geometry's own transform.
                pathItem.Data.Transform = glyphs.RenderTransform;
            }
            catch
            {
            }
            // The 40 pixels added give a 20-pixel margin on each side, which matches the +20
            // offsets used when the path is placed.
            if (geo.Bounds.IsEmpty == false)
            {
                canvas.Width = pathItem.Data.Bounds.Width + 40;    // 図形の大きさで領域を定める
                canvas.Height = pathItem.Data.Bounds.Height + 40;
            }
            // 変換を含めた Origin の位置 座標を求める
            System.Windows.Point pt;
            // Finds where the glyph origin lands after the transform. With an identity transform
            // and origin (100, 200), pt is (100, 200).
            pathItem.Data.Transform.TryTransform(new System.Windows.Point(glyphs.OriginX, glyphs.OriginY), out pt);

            // FontRenderingEmSize の拡大率 を求める
            System.Windows.Media.Matrix matrix = pathItem.Data.Transform.Value;
            // Scales the em size by the transform's vertical scale. With FontRenderingEmSize 12
            // and M22 2, dZoom is 24.
            double dZoom = glyphs.FontRenderingEmSize * matrix.M22;

            // Origin の位置に図形を配置
            Canvas.SetLeft(pathItem, -pt.X + 20);
            Canvas.SetTop(pathItem, -pt.Y + dZoom + 20);

            canvas.Background = Brushes.Transparent;
            // A pure white SolidColorBrush fill would not show on a transparent canvas, so a blue
            // background is used instead. Any other fill, including a white gradient, keeps the
            // transparent background.
            SolidColorBrush brush = glyphs.Fill as SolidColorBrush;
            if (brush != null && brush.Color == Colors.White)
                canvas.Background = Brushes.DodgerBlue;

            // Removes the previous preview so that only this glyph run is shown.
            canvas.Children.Clear();
            canvas.Children.Add(pathItem);
        }

        /// <summary>
        /// FontFamilyName を探す
        /// </summary>
        private string GetFontFamilyName(Glyphs glyphs)
        {
            GlyphRun glyphRun = glyphs.ToGlyphRun();
            GlyphTypeface glyphTypeface = glyphRun.GlyphTypeface;

            string fontFamilyName = string.Empty;
            // The loop keeps the value of the last entry in the dictionary's enumeration order, so
            // only one culture's name is returned. An empty dictionary gives an empty string.
            foreach (KeyValuePair<CultureInfo, string> pair in glyphTypeface.FamilyNames)
                fontFamilyName = pair.Value;
            return fontFamilyName;
        }

        /// <summary>
        /// FontFaceName を探す
        /// </summary>
        private string GetFontFaceName(Glyphs glyphs)
        {
            GlyphRun glyphRun = glyphs.ToGlyphRun();
            GlyphTypeface glyphTypeface = glyphRun.GlyphTypeface;

            string fontFaceName = string.Empty;
            // Same approach as GetFontFamilyName, applied to face names: the last entry wins, and
            // an empty dictionary gives an empty string.
            foreach (KeyValuePair<CultureInfo, string> pair in glyphTypeface.FaceNames)
                fontFaceName = pair.Value;
            return fontFaceName;
        }

        /// <summary>
        /// IsXps.exe の実行ファイルパスをレジストリから入手
        /// </summary>
        private string GetIsXpsPath()
        {
            string isXpsPath = "";
            string swPath = @"Software\Microsoft\Microsoft SDKs\Windows";
            // Looks under the current user's hive. When the key is absent the method returns the
            // empty path at once.
            RegistryKey keySoftware = Registry.CurrentUser.OpenSubKey(swPath);
            if (keySoftware == null)
                return isXpsPath;

            // With no version subkeys there is nothing to search, so the key is closed and an
            // empty path returned.
            string[] verNames = keySoftware.GetSubKeyNames();
            if (verNames.Length == 0)
            {
                keySoftware.Close();
                return isXpsPath;
            }
            // Takes whichever subkey name comes last in the returned array and looks under its
            // VistaClientSDKTools key.
            string verPath = swPath + @"\" + verNames[verNames.Length - 1] + @"\VistaClientSDKTools";
            RegistryKey keyVer = Registry.CurrentUser.OpenSubKey(verPath);
            if (keyVer != null)
            {
                object obj = keyVer.GetValue("InstallationFolder");
                if (obj != null)
                {
                    // Appends bin\IsXps.exe to the stored folder. For a folder value of C:\SDK\
                    // this gives C:\SDK\bin\IsXps.exe.
                    isXpsPath = (string)obj + @"bin\IsXps.exe";
                }
            }
            // Both keys are closed on the normal path. An empty result here means the version key
            // or its value was missing.
            if (keyVer != null)
                keyVer.Close();
            keySoftware.Close();

            return isXpsPath;
        }

        /// <summary>
        /// ログファイルを読み込んで IsXps.exe 検証結果表示
        /// </summary>
        private void CheckStatus()
        {
            List<string> msgs = new List<string>();
            // The log is read as Shift-JIS text.
            StreamReader sr = new StreamReader(LOG_FILE, Encoding.GetEncoding("shift-jis"));
            // Peek returns -1 at end of stream, so every line is collected.
            while (sr.Peek() > -1)
            {
                msgs.Add(sr.ReadLine());
            }
            sr.Close();

            // Only the last line of the log is shown to the user.
            string strResult = msgs[msgs.Count - 1];

            System.Windows.Forms.MessageBox.Show(strResult, "IsXps による検証結果", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        /// <summary>
        /// 選択されたノードの情報を表示
        /// </summary>
        private void tvTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Returns while the tree has no roots, for example right after the Clear done when a
            // new file is opened.
            if (tvTree.Items.Count < 1)
                return;

            // The note is cleared first, so a node whose Tag matches none of the types below
            // leaves it blank; the Resources heading and the IsReader line are examples. The
            // canvas is not cleared here, so it keeps its last preview.
            txtNote.Text = "";
            TreeViewItem pti = e.NewValue as TreeViewItem;
            // Glyphs, Canvas and Path are checked one after another inside the UIElement branch. A
            // FixedPage also passes through this branch and is handled later by its own check.
            UIElement elem = pti.Tag as UIElement;

            if (elem != null)
            {
                Glyphs glyphs = elem as Glyphs;
                if (glyphs != null)
                {
                    this.SetFontInfo(glyphs);
                }

                Canvas canvas = elem as Canvas;
                if (canvas != null)
                {
                    this.SetCanvasInfo(canvas);
                }

                // Path is a UIElement, so this check only runs inside the UIElement branch.
                Path path = pti.Tag as Path;
                if (path != null)
                {
                    SetPathInfo(path);
                }
            }

            // Of all brush types, only an ImageBrush produces output. Other brushes taken from
            // page resources show nothing.
            Brush brush = pti.Tag as Brush;
            if (brush != null)
            {
                ImageBrush imgBrush = pti.Tag as ImageBrush;
                if (imgBrush != null)
                {
                    SetImageBrushInfo(imgBrush);
                }
            }

            // The remaining checks cover the non-visual objects that ShowDocumentInfo and
            // ShowXpsTreeStructure store in Tag.
            XpsThumbnail thumb = pti.Tag as XpsThumbnail;
            if (thumb != null)
            {
                DrawThumbnail(thumb);
            }

            // Matches the collection that ShowDocumentInfo stores only when at least one signature
            // exists.
            ReadOnlyCollection<XpsDigitalSignature> signatures = pti.Tag as ReadOnlyCollection<XpsDigitalSignature>;
            if (signatures != null)
            {
                SetSignatureInfo(signatures);
            }

            PrintTicket printTicket = pti.Tag as PrintTicket;
            if (printTicket != null)
            {
                SetPrintTicketInfo(printTicket);
            }

            PackageProperties prop = pti.Tag as PackageProperties;
            if (prop != null)
            {
                SetPackageProperties(prop);
            }

            // The document, page and sequence checks match the Tags set while walking the
            // FixedDocumentSequence.
            FixedDocument fixedDocument = pti.Tag as FixedDocument;
            if (fixedDocument != null)
            {
                SetFixedDocumentInfo(fixedDocument);
            }

            FixedPage fixedPage = pti.Tag as FixedPage;
            if (fixedPage != null)
            {
                this.SetFixedPageInfo(fixedPage);
            }

            FixedDocumentSequence docSequence = pti.Tag as FixedDocumentSequence;
            if (docSequence != null)
            {
                this.SetFixedDocumentSequenceInfo(docSequence);
            }
        }

        /// <summary>
        /// Adds a root of package-level facts. It is called before the sequence root is built, so
        /// this node appears first in the tree.
        /// </summary>
        private void ShowDocumentInfo(XpsDocument xpsDocument)
        {
            // The last URI segment is the file name. For a URI ending in /docs/report.xps the
            // header is report.xps.
            string[] segments = xpsDocument.Uri.Segments;
            string fileName = segments[segments.Length - 1];

            // 見出し作成
            TreeViewItem rootItem = new TreeViewItem();
            rootItem.Header = fileName;

            // IsReader を求める
            TreeViewItem itemDocInfo = new TreeViewItem();
            itemDocInfo.Header = string.Format("IsReader: {0}", xpsDocument.IsReader);
            rootItem.Items.Add(itemDocInfo);

            // IsSignable を求める
            itemDocInfo = new TreeViewItem();
            itemDocInfo.Header = string.Format("IsSignable: {0}", xpsDocument.IsSignable);
            rootItem.Items.Add(itemDocInfo);

            // IsWriter を求める
            itemDocInfo = new TreeViewItem();
            itemDocInfo.Header = string.Format("IsWriter: {0}", xpsDocument.IsWriter);
            rootItem.Items.Add(itemDocInfo);

            // Thumbnail を求める
            bool existThumbnail = xpsDocument.Thumbnail != null;
            // Tag is set only when a thumbnail exists, so selecting the "no" node draws nothing.
            itemDocInfo = new TreeViewItem();
            if (existThumbnail)
            {
                itemDocInfo.Header = string.Format("Thumbnail: {0}", xpsDocument.Thumbnail.Uri);
                itemDocInfo.Tag = xpsDocument.Thumbnail;
            }
            else
                itemDocInfo.Header = "Thumbnail: no";
            rootItem.Items.Add(itemDocInfo);

            // Signatures を求める
            try
            {
                if (xpsDocument.Signatures != null)
                {
                    bool existSig = xpsDocument.Signatures.Count > 0;
                    TreeViewItem itemSignature = new TreeViewItem();
                    if (existSig)
                    {
                        itemSignature.Header = "Signatures: yes";
                        // Tag holds the signature collection itself, which the selection handler
                        // matches as ReadOnlyCollection<XpsDigitalSignature>.
                        itemSignature.Tag = xpsDocument.Signatures;
                    }
                    else
                    {
                        itemSignature.Header = "Signatures: no";
                    }
                    rootItem.Items.Add(itemSignature);
                }
            }
            catch (Exception excep)
            {
                System.Windows.MessageBox.Show(excep.Message);
            }

            // The sequence reader may be null. In that case the print ticket node below is still
            // added, but with no header and no Tag.
            var seqreader = xpsDocument.FixedDocumentSequenceReader;

            // PrintTicket を求める
            itemDocInfo = new TreeViewItem();
            if (seqreader != null)
            {
                if (seqreader.PrintTicket != null)
                {
                    itemDocInfo.Header = "PrintTicket: yes";
                    // Tag holds the sequence-level PrintTicket, which SetPrintTicketInfo lists.
                    itemDocInfo.Tag = seqreader.PrintTicket;
                }
                else
                {
                    itemDocInfo.Header = "PrintTicket: no";
                }
            }
            rootItem.Items.Add(itemDocInfo);

            // CoreDocumentProperties を求める
            System.IO.Packaging.PackageProperties prop;
            // Core properties become a selectable node only when present. Its Tag is shown by
            // SetPackageProperties.
            prop = xpsDocument.CoreDocumentProperties;
            itemDocInfo = new TreeViewItem();
            if (prop != null)
            {
                itemDocInfo.Header = "CoreDocumentProperties: yes";
                itemDocInfo.Tag = prop;
            }
            else
                itemDocInfo.Header = "CoreDocumentProperties: no";
            rootItem.Items.Add(itemDocInfo);

            // The root is added to the tree immediately, before the caller adds the sequence root.
            tvTree.Items.Add(rootItem);
        }
    }
}
