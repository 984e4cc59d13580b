/*
 * Drives a WebView2 browser that opens one of three carrier shipping pages and fills the recipient
 * form from a local address file. The constructor maps a command-line argument to a carrier index
 * in datF and prepares a per-user WebView2 data folder. WebView_Ini then selects that carrier, and
 * the SelectionChanged handler loads the file into the shared dat array through Add5Sys_Load and
 * navigates. Add5Sys_Load normalises postcode, address, phone and mail using two optional CSV
 * tables and the width conversions in nsStrConv. After a known form page finishes loading, or on
 * double-click or the add button, a per-carrier method writes dat into the page by running
 * JavaScript, with each value passed through JsEscape. With no recognised argument datF stays -1
 * and the window is a plain browser.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.IO.Packaging;
using System.Windows.Interop;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;


namespace pelteVo
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// GDI import used to free the HBITMAP handles made by Bitmap.GetHbitmap, which the managed
        /// Bitmap does not release itself.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(System.IntPtr hObject);

        /// <summary>
        /// Per-user folder under roaming application data, named after the folder that holds the
        /// executable. It holds WebView2 user data and is the first place add5.sys is looked for.
        /// </summary>
        String appdataPath;

        /// <summary>
        /// The 22 lines of add5.sys after normalisation. The fill methods use index 0 for postcode,
        /// 1 for address, 2 for building, 3 for company name, 4 for person name, 6 for phone and 8
        /// for mail. It is null until the first Add5Sys_Load, and the fill methods change it in
        /// place.
        /// </summary>
        string[] dat;

        /// <summary>
        /// Carrier index taken from the command line: 0, 1 or 2, or -1 when nothing matched. Any
        /// value above -1 turns on loading and form filling, and it is also the first combo
        /// selection.
        /// </summary>
        int datF = -1;

        public MainWindow()
        {
            InitializeComponent();

            // Both buttons start hidden. bu_YuuNo is shown only when the postcode table cannot be
            // found, and buttonAdd only when the third carrier is selected.
            bu_YuuNo.Visibility = Visibility.Hidden;
            buttonAdd.Visibility = Visibility.Hidden;

            FileVersionInfo ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location);
            // The minor part is padded to two digits, so file version 1.5 shows as "Ver. 1.05"
            // followed by spaces.
            lbVer.Content = "Ver. " + ver.FileMajorPart.ToString() + "." + ver.FileMinorPart.ToString("00") + "     ";

            // The order of these items is the index that datF, the URL switch in SelectionChanged
            // and the buttonAdd test (index 2) all rely on.
            comboBox1.Items.Add("郵便局【Webゆうプリ】");
            comboBox1.Items.Add("クロネコ【送り状発行システムC2】");
            comboBox1.Items.Add("佐川急便【e飛伝Ⅲ】");

            // Argument 0 is the executable path, and Parent.Name gives the folder it sits in, so
            // C:\Tools\pelteVo\app.exe gives a subfolder named pelteVo.
            appdataPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + new DirectoryInfo(System.Environment.GetCommandLineArgs()[0]).Parent.Name;
            if (Directory.Exists(appdataPath) == false)
            {
                // The folder must exist before WebView2 is told to keep its user data there.
                Directory.CreateDirectory(appdataPath);
            }

            string[] args = System.Environment.GetCommandLineArgs();
            // Only the first argument is checked, and only these three exact strings count. Since
            // they are exclusive equalities, at most one branch sets datF.
            if (args.Length >= 2)
            {
                if (args[1] == "napp5-10")
                {
                    datF = 0;
                }
                if (args[1] == "napp5-20")
                {
                    datF = 1;
                }
                if (args[1] == "napp5-30")
                {
                    datF = 2;
                }
            }

            // This is an async void call that is not awaited, so the constructor returns before
            // WebView2 is ready and before any carrier is selected.
            WebView_Ini();
        }

        private async void WebView_Ini()
        {
            try
            {
                // A null browser folder means the installed WebView2 runtime is used. If no
                // runtime is present, this or the next await throws and control goes to the catch.
                var environment = await CoreWebView2Environment.CreateAsync(null, appdataPath, null);
                await wV.EnsureCoreWebView2Async(environment);

                // Setting the index raises SelectionChanged, which loads the data and opens that
                // carrier's page. With -1 nothing is selected and no page opens. It comes only
                // after the per-user environment is in place: a Source set earlier would start
                // WebView2 with the default one, and the call above would then throw.
                comboBox1.SelectedIndex = datF;
            }
            catch
            {
                // If the user answers yes, the bootstrapper is downloaded into the Templates
                // folder, run with /install and waited on, then deleted. The app shuts down on
                // both answers.
                if (MessageBox.Show("Microsoft Edge WebView2が必要です\rインストールしますか？", "", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // The installer is saved into the user's Templates folder and is deleted again
                    // after it exits.
                    string strWorkDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Templates);

                    // dl
                    System.Net.WebClient wc = new System.Net.WebClient();
                    wc.DownloadFile("https://go.microsoft.com/fwlink/p/?LinkId=2124703", strWorkDir + "\\MicrosoftEdgeWebview2Setup.exe");
                    wc.Dispose();

                    // inst
                    System.Diagnostics.Process process = new System.Diagnostics.Process();
                    process.StartInfo.FileName = strWorkDir + "\\MicrosoftEdgeWebview2Setup.exe";
                    process.StartInfo.Arguments = "/install";
                    process.Start();
                    process.WaitForExit();

                    // clear
                    System.IO.File.Delete(strWorkDir + "\\MicrosoftEdgeWebview2Setup.exe");

                    System.Windows.Application.Current.Shutdown();
                    MessageBox.Show("一旦アプリを終了します\r再度起動させて下さい");
                }
                // Reached on a No answer and also after the install path, so an exit notice is
                // shown in both cases.
                MessageBox.Show("アプリを終了します");
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Looks for add5.sys in appdataPath first, then on the desktop. It skips two header lines
        /// and reads the next 22 lines into dat, removing the literal "#$%&amp;" wherever it
        /// appears. It then normalises the postcode, address, names, phone and mail. Each call
        /// rebuilds dat from the file, which undoes the in-place edits that the fill methods made.
        /// </summary>
        private void Add5Sys_Load()
        {
            string strAdd5Path = appdataPath + "\\add5.sys";

            if (File.Exists(strAdd5Path) == false)
            {
                // If neither location has the file, every entry of dat stays empty.
                strAdd5Path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "\\add5.sys";
            }

            // Always 22 entries, empty until read. A short file stops at the first missing line,
            // and the catch keeps what was read so far; the rest stay empty.
            dat = new string[22];
            for (int i = 0; i < dat.Length; i++)
            {
                dat[i] = "";
            }
            if (File.Exists(strAdd5Path) == true)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(strAdd5Path, Encoding.GetEncoding("Shift_JIS")))
                    {
                        // The first two lines are treated as a header and dropped.
                        sr.ReadLine();
                        sr.ReadLine();

                        for (int i = 0; i < dat.Length; i++)
                        {
                            dat[i] = sr.ReadLine().Replace("#$%&", "");
                        }
                    }
                }
                catch
                {

                }
            }

            // 全角、半角変換　--
            dat[0] = nsStrConv.ConvNarrow(dat[0]);                                 //郵便番号
            // ConvNarrow has already turned full-width digits into ASCII, and only the digits are
            // kept here. For example, "〒123－4567" becomes "1234567".
            dat[0] = Get_NumOnly(dat[0]);

            if (dat[0].Length == 7) //７桁郵便番号がOKならなら
            {
                // A hit returns the address from the table with half-width spaces between its
                // parts, or "" when there is no hit.
                string strConv = nsPostCodeConv(dat[0]);
                string strAddBackup = "";
                string strPCAddress = "";

                // A lookup whose last word does not stand in the file's address is treated as no
                // hit, so the address is kept whole.
                if (strConv != "" && dat[1].IndexOf(strConv.Substring(strConv.LastIndexOf(" ") + 1)) > -1)
                {
                    // Traced example: the lookup gives "P C T" and the file address is "PCT1-2-3".
                    // The last word is "T", and the text after it, "1-2-3", is kept. dat[1]
                    // becomes ConvWide("P C T 1-2-3"). ConvWide turns each half-width space into
                    // the ideographic space that the fill methods split on.
                    strPCAddress = strConv.Substring(strConv.LastIndexOf(" ") + 1);                  //PCのアドレス

                    // Anything in the file address up to and including the matched word is
                    // replaced by the lookup's text. When the word ends the address, no tail is
                    // kept, and the trailing space is then removed by the TrimEnd in
                    // StringConvert.
                    if ((dat[1].IndexOf(strPCAddress) + strPCAddress.Length) < dat[1].Length)       //バックアップに残り
                    {
                        strAddBackup = dat[1].Substring(dat[1].IndexOf(strPCAddress) + strPCAddress.Length);
                    }

                    dat[1] = nsStrConv.ConvWide(strConv + " " + strAddBackup);        //郵便番号あります　住所
                    dat[2] = nsStrConv.ConvWide(dat[2]);                               //郵便番号あります　建物
                }
                else
                {
                    // This prefix marks an address whose postcode had no usable lookup hit. The
                    // fill methods test for it, strip it and put the whole address into a single
                    // field.
                    dat[1] = "★☆" + nsStrConv.ConvWide(dat[1]);                       //郵便番号ありません　住所
                    dat[2] = nsStrConv.ConvWide(dat[2]);                               //郵便番号ありません　建物
                }
            }
            else
            {
                // Reached for any postcode that does not have 7 digits, including an empty one.
                dat[1] = nsStrConv.ConvWide(dat[1]);                                   //住所
                dat[2] = nsStrConv.ConvWide(dat[2]);                                   //建物
                // An address with no space to split on is marked too, so it goes whole into a
                // single field.
                if (dat[1].IndexOf("　") < 0) dat[1] = "★☆" + dat[1];
            }

            if (dat[0].Length > 3)                                                     //郵便番号　　－
            {
                // "1234567" becomes "123-4567". Lengths 4 to 6 also get a hyphen after the third
                // digit, and the fill methods split on that hyphen.
                dat[0] = dat[0].Substring(0, 3) + "-" + dat[0].Substring(3);
            }

            dat[3] = nsStrConv.ConvWide(dat[3]);                                        //法人名
            dat[4] = nsStrConv.ConvWide(dat[4]);                                        //個人名
            // ConvNarrow turns full-width digits and hyphens into ASCII, so Tel_Check and the
            // later hyphen splits see a plain '-'.
            dat[6] = nsStrConv.ConvNarrow(dat[6]);                                       //電話

            // A number with exactly two hyphens is kept as it is. Any other number is reformatted
            // by nsAreaCodeConv.
            if (Tel_Check(dat[6]) == false)                                           //"-がない時
            {
                dat[6] = nsAreaCodeConv(dat[6]);
            }

            dat[8] = nsStrConv.ConvNarrow(dat[8]);                                       //アドレス
            // 全角、半角変換　--
        }

        // 郵便番号からリスト取得 --
        private string nsPostCodeConv(string num)
        {

            string strFileName;
            string str;

            // Looks beside the executable first, then on the desktop. If both are missing, the
            // button that points to the postcode download is shown as a side effect.
            string strAppDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            strFileName = strAppDir + "\\nspostcode.csv";
            if (File.Exists(strFileName) == false)
            {
                strFileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "\\nspostcode.csv";
                if (File.Exists(strFileName) == false)
                {
                    bu_YuuNo.Visibility = Visibility.Visible;
                }
            }

            if (File.Exists(strFileName) == true)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(strFileName, Encoding.GetEncoding("shift_jis")))
                    {
                        // A linear scan in which the first line whose first 7 characters equal num
                        // wins.
                        while (sr.EndOfStream == false)
                        {
                            str = sr.ReadLine();
                            if (str.Substring(0, 7) == num)
                            {
                                // Line layout assumed here: a 7-digit code, one separator
                                // character, the address, then a 7-character tail that is dropped.
                                // Underscores become spaces. For a 30-character line the result is
                                // Substring(8, 15). A line shorter than 7 characters throws, and
                                // the catch returns "".
                                return str.Substring(8, str.Length - 8 - 7).Replace("_", " ");
                            }
                        }
                    }
                }
                catch
                {
                    return "";
                }
            }
            return "";
        }

        /// <summary>
        /// Keeps only the characters 0 to 9, for example "12a-3" gives "123", and an empty input
        /// gives "".
        /// </summary>
        private string Get_NumOnly(string num)
        {
            // The seven padding spaces lie beyond the range the loop visits, and the final Trim
            // removes them.
            string strOut = num + "       ";
            // The loop walks backwards, so removing a character never shifts the positions that
            // are still to be checked.
            for (int i = num.Length - 1; i > -1; i--)
            {
                int found = 0;
                for (int j = 0; j < 10; j++)
                {
                    if (strOut.Substring(i, 1) == j.ToString())
                    {
                        found = 1;
                        break;
                    }
                }
                if (found == 0)
                {
                    strOut = strOut.Substring(0, i) + strOut.Substring(i + 1);
                }
            }
            return strOut.Trim();
        }

        /// <summary>
        /// Returns true only when the text has exactly two hyphens. "03-1234-5678" gives true,
        /// while "0312345678" and "0-1-2-3" give false.
        /// </summary>
        private bool Tel_Check(string str)
        {
            if (str.IndexOf("-") < 0) return false;

            int n = 0;
            for (int i = 0; i < str.Length; i++) if (str.Substring(i, 1) == "-") n++;
            if (n != 2) return false;

            return true;
        }

        private string nsAreaCodeConv(string str)
        {
            // A country prefix becomes a leading zero, so "+81312345678" becomes "0312345678".
            str = str.Replace("+81", "0");

            string strOut = str;
            // Hyphens already in the number are dropped before it is split, e.g. 03-12345678
            // gives 03-1234-5678. A number that cannot be split comes back as it came in.
            str = str.Replace("-", "");
            string strAreaCode;
            string strFileName;

            string strAppDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The area-code table is looked for beside the executable and then on the desktop.
            strFileName = strAppDir + "\\nsareacode.csv";
            if (File.Exists(strFileName) == false)
            {
                strFileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "\\nsareacode.csv";
            }

            // Ten digits starting with 0120 are split 4-3-3, and other ten-digit numbers go on to
            // the area-code table. Eleven digits are split 3-4-4, so "09012345678" becomes
            // "090-1234-5678". Any other length returns strOut, which has the prefix replaced but
            // its original hyphens kept.
            switch (str.Length)
            {
                case 10:
                    if (str.Substring(0, 4) == "0120")
                    {
                        return str.Substring(0, 4) + "-" + str.Substring(4, 3) + "-" + str.Substring(7, 3);
                    }
                    break;
                case 11:
                    return str.Substring(0, 3) + "-" + str.Substring(3, 4) + "-" + str.Substring(7, 4);
                default:
                    return strOut;
            }

            // Each table line is an area-code prefix, and the first line that matches wins. The
            // middle part always ends at index 6, whatever the code length. With code "03" the
            // result is "03-1234-5678", and with "045" it is "045-123-4567". A line longer than
            // the number throws, and the catch keeps strOut.
            if (File.Exists(strFileName) == true)
            {
                try
                {
                    using (StreamReader sr = new StreamReader(strFileName, Encoding.GetEncoding("shift_jis")))
                    {
                        while (sr.EndOfStream == false)
                        {
                            strAreaCode = sr.ReadLine();
                            if (str.Substring(0, strAreaCode.Length) == strAreaCode)
                            {
                                strOut = str.Substring(0, strAreaCode.Length) + "-" + str.Substring(strAreaCode.Length, 10 - strAreaCode.Length - 4) + "-" + str.Substring(6, 4);
                                break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }
            return strOut;
        }

        /// <summary>
        /// Also fires whenever the user picks another carrier. In carrier mode it reloads dat,
        /// which restores anything a previous fill stripped out, and it changes the add button and
        /// the combo width. It then navigates in both modes.
        /// </summary>
        private void comboBox1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (datF > -1)
            {
                Add5Sys_Load();

                if (comboBox1.SelectedIndex < 2)
                {
                    buttonAdd.Visibility = Visibility.Hidden;
                    comboBox1.Width = 200;
                }
                else
                {
                    buttonAdd.Visibility = Visibility.Visible;
                    comboBox1.Width = 130;
                }
            }

            // This default is used for any index outside 0 to 2.
            string strUri = "https://mgr.post.japanpost.jp/webyupri/menu.do";

            switch (comboBox1.SelectedIndex)
            {
                case 0:
                    strUri = "https://mgr.post.japanpost.jp/webyupri/menu.do";
                    break;
                case 1:
                    strUri = "https://auth.kms.kuronekoyamato.co.jp/auth/login";
                    break;
                case 2:
                    strUri = "https://e-hiden3.sagawa-exp.co.jp/a/nsx/web/invoice/register/takuhai";
                    break;
            }
            wV.Source = new System.Uri(strUri);
        }

        private void textBox1_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // A text that is not an absolute address, such as one without a scheme, is ignored.
                Uri uri;
                if (Uri.TryCreate(textBox1.Text, UriKind.Absolute, out uri)) wV.Source = uri;
            }
        }

        private void menu_Help_Click(object sender, RoutedEventArgs e)
        {
            // The relative name is resolved against the current working directory, not the
            // executable's folder.
            if (File.Exists("peltevo.htm")) Process.Start("peltevo.htm");
        }

        private void bu_YuuNo_Click(object sender, RoutedEventArgs e)
        {
            // Explains what the postcode table is for, then opens the download page in the default
            // browser.
            System.Windows.MessageBox.Show("♪郵便番号をインストールすることで\r♪アドレスからのデータ受け取り時に、♪郵便番号のデータベースを使って、\r住所枠への差し込みが最適化されます\rダウンロード・インストールは、Sample Works♪ホームページから");
            Process.Start("https://www.vendor.example/apps/");
        }

        /// <summary>
        /// GotFocus and MouseEnter share the highlight image, and LostFocus and MouseLeave share
        /// the restore.
        /// </summary>
        private void button_GotFocus(object sender, RoutedEventArgs e)
        {
            button_Enter_Sub(sender);
        }

        private void menu_MouseEnter(object sender, MouseEventArgs e)
        {
            button_Enter_Sub(sender);
        }

        private void button_LostFocus(object sender, RoutedEventArgs e)
        {
            button_Leave_Sub(sender);
        }

        private void menu_MouseLeave(object sender, MouseEventArgs e)
        {
            button_Leave_Sub(sender);
        }

        /// <summary>
        /// The button's Tag holds an image file name under the Assets resource folder. The image is
        /// loaded and tinted pixel by pixel, then set as the button background.
        /// </summary>
        private void button_Enter_Sub(object sender)
        {
            System.Windows.Controls.Button btn = (System.Windows.Controls.Button)sender;
            string bmpFile = btn.Tag.ToString();
            using (Stream imgStream = System.Windows.Application.GetResourceStream(new Uri("Assets/" + bmpFile, UriKind.Relative)).Stream)
            {
                Bitmap workImg = new Bitmap(imgStream);
                for (int i = 0; i < workImg.Width; i++)
                {
                    for (int j = 0; j < workImg.Height; j++)
                    {
                        System.Drawing.Color col = workImg.GetPixel(i, j);
                        // Integer division sets blue to 0 for values 0 to 127 and to 128 for
                        // values 128 to 255, so 200 becomes 128. The three-argument FromArgb also
                        // makes every pixel fully opaque.
                        workImg.SetPixel(i, j, System.Drawing.Color.FromArgb(col.R, col.G, col.B / 128 * 128));
                    }
                }

                System.IntPtr ptr = workImg.GetHbitmap();

                ImageBrush imgWork = new ImageBrush();
                imgWork.ImageSource = Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

                btn.Background = imgWork;

                // Releases the GDI handle from GetHbitmap once the BitmapSource has been built
                // from it, then the bitmap itself.
                DeleteObject(ptr);
                workImg.Dispose();
            }
        }

        /// <summary>
        /// Reloads the untouched resource image, so repeated hovering never stacks the tint.
        /// </summary>
        private void button_Leave_Sub(object sender)
        {
            System.Windows.Controls.Button btn = (System.Windows.Controls.Button)sender;
            string bmpFile = btn.Tag.ToString();
            using (Stream imgStream = System.Windows.Application.GetResourceStream(new Uri("Assets/" + bmpFile, UriKind.Relative)).Stream)
            {
                System.Drawing.Bitmap workImg = new System.Drawing.Bitmap(imgStream);

                System.IntPtr ptr = workImg.GetHbitmap();

                ImageBrush imgWork = new ImageBrush();
                imgWork.ImageSource = Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

                btn.Background = imgWork;

                DeleteObject(ptr);
                workImg.Dispose();
            }
        }

        /// <summary>
        /// Copies the pixels of a WPF BitmapSource into a new 32bpp ARGB GDI bitmap and returns
        /// null for a null source. The bytes are copied with no format conversion, so the source
        /// should already be 32 bits per pixel. The caller owns the returned bitmap and must
        /// dispose it.
        /// </summary>
        public static System.Drawing.Bitmap ToBitmap(BitmapSource bitmapSource)
        {
            if (bitmapSource == null)
            {
                return null;
            }

            var bitmap = new System.Drawing.Bitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            bitmapSource.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        private void wV_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The address bar is refreshed after every navigation, and the fill triggers below
            // test that text.
            textBox1.Text = wV.Source.ToString();

            if (datF > -1)
            {
                // Fills only on an exact URL match, so a query string or fragment prevents the
                // fill. No page of the third carrier is listed, so that form is filled only by
                // double-click or the add button.
                switch (textBox1.Text)
                {
                    case "https://mgr.post.japanpost.jp/C30P01EventAction.do":
                        JapanPost_Set();
                        break;
                    case "https://c2.kuronekoyamato.co.jp/okurijo/servlet/DWU03020":
                        KuronekoYamato_Set();
                        break;
                    case "https://c2.kuronekoyamato.co.jp/okurijo/servlet/DWU03015":
                        KuronekoYamato_Set();
                        break;
                    case "https://c2.kuronekoyamato.co.jp/okurijo/servlet/DWU03016":
                        KuronekoYamato_Set();
                        break;
                    default:
                        break;
                }
            }
        }

        private void textBox1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (datF > -1)
            {
                // Each test is a separate substring check on the current address, so any host that
                // contains one of these words triggers that carrier's fill.
                if (textBox1.Text.IndexOf("japanpost") > -1) JapanPost_Set();
                if (textBox1.Text.IndexOf("kuronekoyamato") > -1) KuronekoYamato_Set();
                if (textBox1.Text.IndexOf("sagawa") > -1) SagawaExp_Set();
            }
        }

        private void buttonAdd_Click(object sender, RoutedEventArgs e)
        {
            if (datF > -1)
            {
                // Same dispatch as the address-bar double-click.
                if (textBox1.Text.IndexOf("japanpost") > -1) JapanPost_Set();
                if (textBox1.Text.IndexOf("kuronekoyamato") > -1) KuronekoYamato_Set();
                if (textBox1.Text.IndexOf("sagawa") > -1) SagawaExp_Set();
            }
        }

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added for quotes and line breaks are
        /// not doubled. The value then stays inside a single-quoted JavaScript string literal, and
        /// null becomes "".
        /// </summary>
        private static string JsEscape(string str)
        {
            if (str == null) return "";
            return str.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// This is async void, so callers do not wait for it. The scripts still run one after
        /// another because each is awaited. The only field left empty by the marker path is the
        /// prefecture list.
        /// </summary>
        private async void JapanPost_Set()
        {
            await wV.ExecuteScriptAsync("document.getElementById('txtNae').value = '" + JsEscape(dat[4]) + "';");

            // The "--" padding guarantees at least three parts. "" gives three empty parts, and
            // "123-4567" gives "123", "4567" and two empties.
            string[] pzip = (dat[0] + "--").Split('-');
            await wV.ExecuteScriptAsync("document.getElementById('txtPslNumForsidD03').value = '" + JsEscape(pzip[0]) + "';");
            await wV.ExecuteScriptAsync("document.getElementById('txtPslNumDwnsidD04').value = '" + JsEscape(pzip[1]) + "';");

            // Padding with two spaces keeps Substring(0, 2) valid for empty or one-character
            // addresses.
            if ((dat[1] + "　　").Substring(0, 2) != "★☆")
            {
                pzip = (dat[1] + "　　　　").Split('　');
                // The two-digit number from GetPrefNo is written as the list's selectedIndex.
                await wV.ExecuteScriptAsync("document.getElementById('selAllPfc').selectedIndex = " + GetPrefNo(pzip[0]) + ";");
                await wV.ExecuteScriptAsync("document.getElementById('txtCtyDivTwnVlg').value = '" + JsEscape(pzip[1] + pzip[2]) + "';");
                await wV.ExecuteScriptAsync("document.getElementById('txtChoumeBanchiGou').value = '" + JsEscape(pzip[3]) + "';");

                await wV.ExecuteScriptAsync("document.getElementById('txtBldNamRomNum').value = '" + JsEscape(dat[2]) + "';");
            }
            else
            {
                // The marker is removed from dat itself. Another fill before the next Add5Sys_Load
                // therefore takes the split path for this address.
                dat[1] = dat[1].Substring(2);
                await wV.ExecuteScriptAsync("document.getElementById('txtCtyDivTwnVlg').value = '" + JsEscape(dat[1]) + "';");
                await wV.ExecuteScriptAsync("document.getElementById('txtBldNamRomNum').value = '" + JsEscape(dat[2]) + "';");
            }

            await wV.ExecuteScriptAsync("document.getElementById('txtCorpteNam').value = '" + JsEscape(dat[3]) + "';");

            await wV.ExecuteScriptAsync("document.getElementById('txtTelNum').value = '" + JsEscape(dat[6]) + "';");

            await wV.ExecuteScriptAsync("document.getElementById('txtMalAdr').value = '" + JsEscape(dat[8]) + "';");
        }

        private async void KuronekoYamato_Set()
        {
            // The phone is split on its hyphens into three fields, so "03-1234-5678" fills 03,
            // 1234 and 5678. A number with no hyphen goes wholly into the first field.
            string[] str = (dat[6] + "--").Split('-');
            await wV.ExecuteScriptAsync("document.getElementsByName('dst_tel1')[0].value = '" + JsEscape(str[0]) + "';");
            await wV.ExecuteScriptAsync("document.getElementsByName('dst_tel2')[0].value = '" + JsEscape(str[1]) + "';");
            await wV.ExecuteScriptAsync("document.getElementsByName('dst_tel3')[0].value = '" + JsEscape(str[2]) + "';");

            str = (dat[0] + "--").Split('-');
            await wV.ExecuteScriptAsync("document.getElementsByName('dst_zipcd1')[0].value = '" + JsEscape(str[0]) + "';");
            await wV.ExecuteScriptAsync("document.getElementsByName('dst_zipcd2')[0].value = '" + JsEscape(str[1]) + "';");

            if ((dat[1] + "　　").Substring(0, 2) != "★☆")
            {
                str = (dat[1] + "　　　　").Split('　');
                await wV.ExecuteScriptAsync("document.getElementsByName('dst_address1')[0].value = '" + JsEscape(str[0]) + "';");
                await wV.ExecuteScriptAsync("document.getElementsByName('dst_address2')[0].value = '" + JsEscape(str[1] + str[2]) + "';");
                await wV.ExecuteScriptAsync("document.getElementsByName('dst_address3')[0].value = '" + JsEscape(str[3]) + "';");

                await wV.ExecuteScriptAsync("document.getElementsByName('dst_address4')[0].value = '" + JsEscape(dat[2]) + "';");
            }
            else
            {
                // The whole address goes into the third address field, and the first two address
                // fields are not touched.
                dat[1] = dat[1].Substring(2);
                await wV.ExecuteScriptAsync("document.getElementsByName('dst_address3')[0].value = '" + JsEscape(dat[1]) + "';");
                await wV.ExecuteScriptAsync("document.getElementsByName('dst_address4')[0].value = '" + JsEscape(dat[2]) + "';");
            }

            await wV.ExecuteScriptAsync("document.getElementsByName('dst_co_nm')[0].value = '" + JsEscape(dat[3]) + "';");
            // The name is split at the first ideographic space into last and first name. A name
            // with no space goes wholly into the last-name field.
            str = (dat[4] + "　　　　").Split('　');
            await wV.ExecuteScriptAsync("document.getElementsByName('dst_last_nm')[0].value = '" + JsEscape(str[0]) + "';");
            await wV.ExecuteScriptAsync("document.getElementsByName('dst_first_nm')[0].value = '" + JsEscape(str[1]) + "';");

            await wV.ExecuteScriptAsync("document.getElementsByName('e_mail')[0].value = '" + JsEscape(dat[8]) + "';");
        }

        /// <summary>
        /// Warns when the address or building, without spaces, is longer than 16 characters, but
        /// fills the form anyway. It strips spaces from every entry of dat, writes the phone and
        /// postcode, and splits the address over three fields. The company, if any, goes in the
        /// first name field and the person in the second.
        /// </summary>
        private async void SagawaExp_Set()
        {
            if (dat[1].Replace("★☆", "").Replace("　", "").Replace(" ", "").Length > 16 ||
                dat[2].Replace("　", "").Replace(" ", "").Length > 16)
            {
                System.Windows.MessageBox.Show("住所に16文字制限以上のデータがあります");
            }

            for (int i = 0; i < dat.Length; i++)
            {
                // Every entry is changed in place. This lasts until the next Add5Sys_Load.
                dat[i] = dat[i].Replace("　", "").Replace(" ", "");
            }

            await SetElementValue("input-otdkSkTel", dat[6]);
            await SetElementValue("input-otdkSkYbn", dat[0]);

            if ((dat[1] + "　　").Substring(0, 2) == "★☆") dat[1] = dat[1].Substring(2);

            string strA = dat[1];
            string strB = dat[2];
            string strC = "";
            // datLengthCheck reads dat[1] and dat[2] directly. strA, strB and strC keep these
            // starting values only when neither text is longer than 16.
            datLengthCheck(ref strA, ref strB, ref strC);

            await SetElementValue("input-otdkSkJsy1", strA);
            await SetElementValue("input-otdkSkJsy2", strB);
            await SetElementValue("input-otdkSkJsy3", strC);

            if (dat[3] == "")
            {
                await SetElementValue("input-otdkSkNm1", dat[4]);
                await SetElementValue("input-otdkSkNm2", "");
            }
            else
            {
                await SetElementValue("input-otdkSkNm1", dat[3]);
                await SetElementValue("input-otdkSkNm2", dat[4]);
            }
        }

        /// <summary>
        /// Focuses and selects the element, then replaces the selection with insertText, so the
        /// page receives the value as typed input rather than a plain assignment. It needs
        /// CoreWebView2 to be initialised and always returns true.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> SetElementValue(string ele, string str)
        {
            await wV.CoreWebView2.ExecuteScriptAsync(@"document.getElementById('" + JsEscape(ele) + @"').focus();");
            await wV.CoreWebView2.ExecuteScriptAsync(@"document.getElementById('" + JsEscape(ele) + @"').select();");
            await wV.CoreWebView2.ExecuteScriptAsync(@"document.execCommand('insertText', false, '" + JsEscape(str) + @"');");

            return true;
        }

        /// <summary>
        /// Maps the 47 prefecture names to "01" to "47" in the order listed, and any other text
        /// gives "".
        /// </summary>
        private string GetPrefNo(string prf)
        {
            string strOut = "";

            switch (prf)
            {
                case "北海道":
                    strOut = "01";
                    break;
                case "青森県":
                    strOut = "02";
                    break;
                case "岩手県":
                    strOut = "03";
                    break;
                case "宮城県":
                    strOut = "04";
                    break;
                case "秋田県":
                    strOut = "05";
                    break;
                case "山形県":
                    strOut = "06";
                    break;
                case "福島県":
                    strOut = "07";
                    break;
                case "茨城県":
                    strOut = "08";
                    break;
                case "栃木県":
                    strOut = "09";
                    break;
                case "群馬県":
                    strOut = "10";
                    break;
                case "埼玉県":
                    strOut = "11";
                    break;
                case "千葉県":
                    strOut = "12";
                    break;
                case "東京都":
                    strOut = "13";
                    break;
                case "神奈川県":
                    strOut = "14";
                    break;
                case "新潟県":
                    strOut = "15";
                    break;
                case "富山県":
                    strOut = "16";
                    break;
                case "石川県":
                    strOut = "17";
                    break;
                case "福井県":
                    strOut = "18";
                    break;
                case "山梨県":
                    strOut = "19";
                    break;
                case "長野県":
                    strOut = "20";
                    break;
                case "岐阜県":
                    strOut = "21";
                    break;
                case "静岡県":
                    strOut = "22";
                    break;
                case "愛知県":
                    strOut = "23";
                    break;
                case "三重県":
                    strOut = "24";
                    break;
                case "滋賀県":
                    strOut = "25";
                    break;
                case "京都府":
                    strOut = "26";
                    break;
                case "大阪府":
                    strOut = "27";
                    break;
                case "兵庫県":
                    strOut = "28";
                    break;
                case "奈良県":
                    strOut = "29";
                    break;
                case "和歌山県":
                    strOut = "30";
                    break;
                case "鳥取県":
                    strOut = "31";
                    break;
                case "島根県":
                    strOut = "32";
                    break;
                case "岡山県":
                    strOut = "33";
                    break;
                case "広島県":
                    strOut = "34";
                    break;
                case "山口県":
                    strOut = "35";
                    break;
                case "徳島県":
                    strOut = "36";
                    break;
                case "香川県":
                    strOut = "37";
                    break;
                case "愛媛県":
                    strOut = "38";
                    break;
                case "高知県":
                    strOut = "39";
                    break;
                case "福岡県":
                    strOut = "40";
                    break;
                case "佐賀県":
                    strOut = "41";
                    break;
                case "長崎県":
                    strOut = "42";
                    break;
                case "熊本県":
                    strOut = "43";
                    break;
                case "大分県":
                    strOut = "44";
                    break;
                case "宮崎県":
                    strOut = "45";
                    break;
                case "鹿児島県":
                    strOut = "46";
                    break;
                case "沖縄県":
                    strOut = "47";
                    break;
            }

            return strOut;
        }

        /// <summary>
        /// Splits the address and building into 16-character field values. When only the address is
        /// long, a 20-character address with a 5-character building gives its first 16 characters,
        /// its last 4, and the building. When only the building is long, the address is kept and
        /// the building is split over the second and third fields. When both are long, the address
        /// tail and the building are joined and cut again at 16, and the third field takes whatever
        /// remains, of any length.
        /// </summary>
        private void datLengthCheck(ref string strA, ref string strB, ref string strC)
        {
            if (dat[1].Length > 16 &&
                dat[2].Length > 16)
            {
                strA = dat[1].Substring(0, 16);
                strB = dat[1].Substring(16) + dat[2];
                if (strB.Length > 16)
                {
                    strC = strB.Substring(16);
                    strB = strB.Substring(0, 16);
                }

                return;
            }

            if (dat[1].Length > 16)
            {
                strA = dat[1].Substring(0, 16);
                strB = dat[1].Substring(16);
                strC = dat[2];
                return;
            }

            if (dat[2].Length > 16)
            {
                strA = dat[1];
                strB = dat[2].Substring(0, 16);
                strC = dat[2].Substring(16);
                return;
            }
        }
    }

    /// <summary>
    /// Extension methods that change character width and kana type through the Win32 LCMapStringW
    /// call.
    /// </summary>
    static class nsStrConv
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int LCMapStringW(
            int Locale, 
            uint dwMapFlags, 
            [MarshalAs(UnmanagedType.LPWStr)]string lpSrcStr, 
            int cchSrc, 
            [MarshalAs(UnmanagedType.LPWStr)]string lpDestStr, 
            int cchDest);

        /// <summary>
        /// Win32 LCMapString flag values. Only LCMAP_FULLWIDTH, LCMAP_KATAKANA and LCMAP_HALFWIDTH
        /// are used here.
        /// </summary>
        public enum dwMapFlags : UInt32
        {
            NORM_IGNORECASE = 0x00000001,
            NORM_IGNORENONSPACE = 0x00000002,
            NORM_IGNORESYMBOLS = 0x00000004,

            LCMAP_LOWERCASE = 0x00000100,
            LCMAP_UPPERCASE = 0x00000200,
            LCMAP_SORTKEY = 0x00000400,
            LCMAP_BYTEREV = 0x00000800,
            SORT_STRINGSORT = 0x00001000,
            NORM_IGNOREKANATYPE = 0x00010000,
            NORM_IGNOREWIDTH = 0x00020000,
            LCMAP_HIRAGANA = 0x00100000,
            LCMAP_KATAKANA = 0x00200000,
            LCMAP_HALFWIDTH = 0x00400000,
            LCMAP_FULLWIDTH = 0x00800000,
            LCMAP_LINGUISTIC_CASING = 0x01000000,
            LCMAP_SIMPLIFIED_CHINESE = 0x02000000,
            LCMAP_TRADITIONAL_CHINESE = 0x04000000
        }

        /// <summary>
        /// The native call writes its result into outStr's buffer. The doubled length leaves room
        /// for mappings that lengthen the text, such as one full-width voiced katakana becoming two
        /// half-width characters. TrimEnd removes the unused spaces and any trailing whitespace in
        /// the result. An empty string gives "".
        /// </summary>
        public static string StringConvert(this string str, dwMapFlags flags)
        {
            var ci = System.Globalization.CultureInfo.CurrentCulture;

            var outStr = new string(' ', str.Length * 2);
            LCMapStringW(ci.LCID, (UInt32)flags, str, str.Length, outStr, outStr.Length);
            return outStr.TrimEnd();
        }

        public static string ConvWide(this string str) =>
            StringConvert(str, dwMapFlags.LCMAP_FULLWIDTH);
        /// <summary>
        /// Hiragana become katakana, and then everything is made half-width, so "１２３－４" becomes
        /// "123-4".
        /// </summary>
        public static string ConvNarrow(this string str) =>
            StringConvert(str, dwMapFlags.LCMAP_KATAKANA | dwMapFlags.LCMAP_HALFWIDTH);
    }
}
