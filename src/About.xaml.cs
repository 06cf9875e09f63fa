/*
 * Shows the running assembly's name and version in a dialog window, filling two text fields after
 * the XAML components are initialised.
 */
using System.Reflection;
using System.Windows;

namespace XpsAnalyser
{
    /// <summary>
    /// バージョン情報ダイアログ
    /// 
    /// プログラム名とバージョンはアセンブリから読む
    /// </summary>
    public partial class About : Window
    {
        public About()
        {   // コンストラクタ
            InitializeComponent();

            AssemblyName asmName = Assembly.GetExecutingAssembly().GetName();
            txtName.Text = asmName.Name;
            txtVersion.Text = string.Format("バージョン {0}", asmName.Version);
        }
    }
}
