/*
 * Updater window that compares the installed program's file version with the latest version
 * published at the update URL and, on request, downloads, unpacks and installs the new release. At
 * construction it applies the saved or system language and refuses to run while a previous
 * update's Install folder still holds files. It then reads both versions and enables the update
 * button only when the remote one is newer; failure to read either version ends the process.
 * Update runs on a worker thread started by UpdateAsync and touches controls only through
 * Dispatcher.Invoke. The IsUpdating flag blocks a second start, and blocks closing the window,
 * until the worker finishes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using FileIO = System.IO.File;

namespace GridBot2Update
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// BackupFolder and InstallFolder are relative to the working directory, and TempPathFolder
        /// is relative to the system temp path. Each ends in a backslash because paths are built by
        /// string concatenation.
        /// </summary>
        private string BackupFolder = @"Backup\";
        private string InstallFolder = @"Install\";
        private string TempPathFolder = @"GridBot2\";

        /// <summary>
        /// True from the update click until the worker finishes; checked by the Closing handler and
        /// the update button.
        /// </summary>
        bool IsUpdating = false;

        public MainWindow()
        {
            InitializeComponent();

            // Tab headers are hidden, and pages change only through MainTabControl.SelectedIndex:
            // 1 shows progress and 2 shows the result.
            foreach (TabItem it in MainTabControl.Items)
                it.Visibility = Visibility.Collapsed;

            // An empty saved language falls back to the thread culture name. Any name other than
            // ru-RU or en-EN loads the English dictionary but is still stored as given.
            if (Properties.Settings.Default.CurrentLanguage.Length <= 0)
            {
                Properties.Settings.Default.CurrentLanguage =
                                        Thread.CurrentThread.CurrentCulture.ToString();
            }

            SetLanguageDictionary(Properties.Settings.Default.CurrentLanguage);

            // Order matters here. The language must be loaded first because the error messages
            // read Resources, and CompareVersions reads the labels that the two Get methods fill.
            CheckLastUpdate();
            GetCurrentVersion();
            GetLastVersion();
            CompareVersions();
        }

        private void MyWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (IsUpdating) // пока идет обновление, окно не закрываем
            {
                e.Cancel = true;
                return;
            }

            // тут будем сохранять настройки
            Properties.Settings.Default.Save();
        }

        private void button_en_EN_Click(object sender, RoutedEventArgs e)
        {
            SetLanguageDictionary("en-EN");
        }

        private void button_ru_RU_Click(object sender, RoutedEventArgs e)
        {
            SetLanguageDictionary("ru-RU");
        }

        /// <summary>
        /// Loads the chosen language file and disables the button for the active language. Each
        /// call appends another merged dictionary instead of replacing the previous one. WPF
        /// searches merged dictionaries starting from the last one added, so the latest language
        /// wins.
        /// </summary>
        private void SetLanguageDictionary(string Language)
        {
            button_ru_RU.IsEnabled = false;
            button_en_EN.IsEnabled = false;

            ResourceDictionary dict = new ResourceDictionary();
            switch (Language)
            {
                case "ru-RU":
                    dict.Source = new Uri("..\\Lang\\Lang.ru-RU.xaml", UriKind.Relative);
                    button_en_EN.IsEnabled = true;
                    break;
                case "en-EN":
                    dict.Source = new Uri("..\\Lang\\Lang.en-EN.xaml", UriKind.Relative);
                    button_ru_RU.IsEnabled = true;
                    break;
                default:
                    dict.Source = new Uri("..\\Lang\\Lang.en-EN.xaml", UriKind.Relative);
                    button_ru_RU.IsEnabled = true;
                    break;
            }
            this.Resources.MergedDictionaries.Add(dict);

            Properties.Settings.Default.CurrentLanguage = Language;
            // Labels are set from code, so they must be refreshed after every language change.
            SetLabels();
        }

        private void SetLabels()
        {
            l_CurrentVersion.Content = Helper.LineBrakeFix(Resources["l_CurrentVersion"].ToString());
            l_LastVersion.Content = Helper.LineBrakeFix(Resources["l_LastVersion"].ToString());
            l_ExitWithoutUpdate.Content = Helper.LineBrakeFix(Resources["l_ExitWithoutUpdate"].ToString());
            l_Update.Content = Helper.LineBrakeFix(Resources["l_Update"].ToString());
            l_CopyErrorText.Content = Helper.LineBrakeFix(Resources["l_CopyErrorTextToClipboard"].ToString());
            l_Exit.Content = Helper.LineBrakeFix(Resources["l_Exit"].ToString());
            l_RunAndExit.Content = Helper.LineBrakeFix(Resources["l_RunAppAndExit"].ToString());
        }

        private void b_ExitWithoutUpdate_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        /// <summary>
        /// Reads the file version of GridBot2.exe in the working directory. If the file is missing
        /// or unreadable, an error is shown and the process exits with -1.
        /// </summary>
        void GetCurrentVersion()
        {
            try
            {
                FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Environment.CurrentDirectory + "\\GridBot2.exe");

                v_CurrentVersion.Content = myFileVersionInfo.FileVersion;
            }
            catch (Exception e) 
            {
                MessageBox.Show(String.Format(Resources["e_ErrorGetCurrentVersion"].ToString(), e.Message), Resources["e_MessageBoxHeaderError"].ToString(),
                            MessageBoxButton.OK, MessageBoxImage.Error,
                            MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Downloads LAST_VERSION.txt from the configured UpdateUrl and keeps only the first line,
        /// so UpdateUrl must end with a path separator.
        /// </summary>
        void GetLastVersion()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Properties.Settings.Default.UpdateUrl + "LAST_VERSION.txt");

                Stream respGetString = request.GetResponse().GetResponseStream();

                int c = 0;
                string text = "";
                // Each byte is cast to a char, so only single-byte text reads correctly. Reading
                // stops at the first newline or at the end of the stream.
                while ((c = respGetString.ReadByte()) != -1)
                {
                    if ((char)c == '\n') break;

                    text += ((char)c).ToString();
                }

                v_LastVersion.Content = text;

                respGetString.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(string.Format(Resources["e_ErrorGetLastVersion"].ToString(), e.Message), Resources["e_MessageBoxHeaderError"].ToString(),
                                MessageBoxButton.OK, MessageBoxImage.Error,
                                MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                Environment.Exit(-1);
            }
        }

        // Вернет
        // -2 - ошибка
        // 0 - Обновление не требуется
        // -1 - CurrentVersion выше LastVersion
        // 1 - Есть обновление
        public static int CompareVersionsToUpdade(string CurrentVersion, string LastVersion)
        {
            if (CurrentVersion == null)
                return -2;

            if (LastVersion == null)
                return -2;

            if (CurrentVersion.Length <= 0)
                return -2;

            if (LastVersion.Length <= 0)
                return -2;

            string CurVer = CurrentVersion.Trim(new char[] { ' ', '\n', '_', ',', '.' });
            string[] Parts = CurVer.Split(new char[] { '\n' });
            if (Parts == null)
                return -2;
            if(Parts.Length == 0)
                return -2;
            CurVer = Parts[0];

            string LastVer = LastVersion.Trim(new char[] { ' ', '\n', '_', ',', '.' });
            
            Parts = LastVer.Split(new char[] { '\n' });
            if (Parts == null)
                return -2;
            if (Parts.Length == 0)
                return -2;
            LastVer = Parts[0];

            if (CurVer == LastVer) // равны -  обновленние не нужно
                return 0;

            // пока сравним только последнюю цифру версии приложения 
            // v.1_0.943.20        - 23 символ

            Parts = CurVer.Split(new char[] { '.' });
            if(Parts == null)
                return -2;
            if (Parts.Length < 4)
                return -2;

            int CurV = Int32.Parse(Parts[3]);
            
            Parts = LastVer.Split(new char[] { '.' });
            if (Parts == null)
                return -2;
            if (Parts.Length < 4)
                return -2;

            int LastV = Int32.Parse(Parts[3]);

            if (CurV == LastV) // равны -  обновленние не нужно
                return 0;

            if (CurV > LastV) // текущая больше - обновленние не нужно
                return -1;
            else
                return 1; // последняя больше - есть обновление
        }

        /// <summary>
        /// Enables the update button only for result 1. Equal versions, an older remote version or
        /// unparseable input leave it disabled.
        /// </summary>
        void CompareVersions()
        {
            int Res = CompareVersionsToUpdade(v_CurrentVersion.Content as string, v_LastVersion.Content as string);
            if (Res > 0)
            {
                b_Update.IsEnabled = true;
            }
            else
            {
                b_Update.IsEnabled = false;
            }
        }

        /// <summary>
        /// The flag is set on the UI thread before the worker starts, so a second click during the
        /// update is ignored.
        /// </summary>
        private void b_Update_Click(object sender, RoutedEventArgs e)
        {
            if (IsUpdating)
                return;

            IsUpdating = true;
            UpdateAsync();
        }

        /// <summary>
        /// Runs on a pool thread. Each of the five steps advances Progress toward a maximum of 6
        /// and shows its status text. An exception in a step shows the error page with the message
        /// and hides the run button, then returns, so later steps are not run. Files changed by
        /// earlier steps stay changed.
        /// </summary>
        private void Update()
        {
            Thread.Sleep(1000);

            // Если запущена GridBot2, то делать ничего не будем = общепринятая защита ложиться спать

            bool IsRun = false;

            // Only a GridBot2 process whose executable is in this working directory counts; copies
            // running from other folders do not block the update.
            Process[] runningGridBots = Process.GetProcessesByName("GridBot2");
            if (runningGridBots.Length > 0)
            {
                foreach (Process runningBot in runningGridBots)
                {
                    try
                    {
                        if (System.IO.Path.GetDirectoryName(runningBot.MainModule.FileName) == Environment.CurrentDirectory)
                        {
                            IsRun = true;
                            break;
                        }
                    }
                    catch (Exception) { } // к процессу другого пользователя или другой разрядности доступа нет
                }
            }

            if (IsRun)
            {
                MessageBox.Show(Helper.LineBrakeFix(string.Format(Resources["UpdateAppAlreadyRun"].ToString())), Resources["e_MessageBoxHeaderError"].ToString(),
                                MessageBoxButton.OK, MessageBoxImage.Error,
                                MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);

                // Environment.Exit ends the whole process from this worker thread without raising
                // the Closing handler, so settings are not saved.
                Environment.Exit(0);
            }

            DateTime CurrentTime = DateTime.Now;

            string Version = "";

            // Получим имя последней версии
            this.Dispatcher.Invoke((ThreadStart)(() =>
            {
                Version = v_LastVersion.Content as string;
            }));

            string TempPath = System.IO.Path.GetTempPath();
            // Builds a timestamp in year.month.day_hour.minute.second order with no zero padding,
            // so minute 5 appears as 5, not 05. Two backups made within the same second get the
            // same name.
            string Suffix = CurrentTime.Year.ToString() + "." +
                            CurrentTime.Month.ToString() + "." +
                            CurrentTime.Day.ToString() + "_" +
                            CurrentTime.Hour.ToString() + "." +
                            CurrentTime.Minute.ToString() + "." +
                            CurrentTime.Second.ToString();

            string BackupPath = "Backup_" + Suffix + @"\";
            string BackupFileName = "Backup_" + Suffix + ".zip";

            string ArchiveFileName = "GridBot2_" + Version + ".zip";

            string DownloadUrl = Properties.Settings.Default.UpdateUrl + ArchiveFileName;

            this.Dispatcher.Invoke((ThreadStart)(() =>
            {
                Progress.Maximum = 6;
                Progress.Value = 1;

                StatusText.Text = Helper.LineBrakeFix(Resources["i_Step1"].ToString());

                // Etap 1 - Загрузка архива
                MainTabControl.SelectedIndex = 1;
            }));
            Thread.Sleep(200);

            try
            {
                // Удалить папку GridBot2 со всем ее содержиформ
                if (Directory.Exists(TempPath + TempPathFolder))
                    Directory.Delete(TempPath + TempPathFolder, recursive: true);
                Thread.Sleep(1000);

                // Создать папку GridBot2 для размещения файлов обновления
                Directory.CreateDirectory(TempPath + TempPathFolder);

                // Загружаем архив в папку GridBot2
                WebClient webClient = new WebClient();
                // DownloadFile blocks this worker thread until the archive is fully written into
                // the temp GridBot2 folder.
                webClient.DownloadFile(DownloadUrl, TempPath + TempPathFolder + ArchiveFileName);
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                // The error text is the exception message plus one level of inner message,
                // separated by a newline; every step repeats this pattern.
                string text = e.Message;
                if (e.InnerException != null)
                    text = text + "\n" + e.InnerException.Message;

                this.Dispatcher.Invoke((ThreadStart)(() =>
                {
                    UpdateResult.Text = string.Format(Helper.LineBrakeFix(Resources["i_UpdateError"].ToString()), text);
                    b_CopyErrorText.Visibility = Visibility.Visible;
                    b_RunAndExit.Visibility = Visibility.Hidden;
                    MainTabControl.SelectedIndex = 2;
                }));
                return;
            }

            this.Dispatcher.Invoke((ThreadStart)(() =>
            {
                Progress.Value = 2;

                StatusText.Text = Helper.LineBrakeFix(Resources["i_Step2"].ToString());
            }));
            Thread.Sleep(200);

            // Extraction goes into a folder named after the version. ExtractToDirectory throws if
            // a file it writes already exists, and deleting the temp folder in step 1 clears
            // earlier leftovers first.
            try
            {
                // Распаковка архива
                ZipFile.ExtractToDirectory(TempPath + TempPathFolder + ArchiveFileName, TempPath + TempPathFolder + Version + @"\");
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                string text = e.Message;
                if (e.InnerException != null)
                    text = text + "\n" + e.InnerException.Message;

                this.Dispatcher.Invoke((ThreadStart)(() =>
                {
                    UpdateResult.Text = string.Format(Helper.LineBrakeFix(Resources["i_UpdateError"].ToString()), text);
                    b_CopyErrorText.Visibility = Visibility.Visible;
                    b_RunAndExit.Visibility = Visibility.Hidden;
                    MainTabControl.SelectedIndex = 2;
                }));
                return;
            }

            this.Dispatcher.Invoke((ThreadStart)(() =>
            {
                Progress.Value = 3;

                StatusText.Text = Helper.LineBrakeFix(Resources["i_Step3"].ToString());
            }));
            Thread.Sleep(200);

            // The backup copies the whole working directory except subfolders whose names contain
            // "backup" in any letter case, which keeps the Backup folder and its earlier archives
            // out of the new one. The zip is built in temp and then copied into Backup,
            // overwriting any file with the same name.
            try
            {
                // Делаем BackUp данной папки со всем содержимым
                Helper.CopyDir(Environment.CurrentDirectory,
                                TempPath + TempPathFolder + BackupPath,
                                null, FilterType.Exclude,
                                new string[] { "*backup*" }, FilterType.Exclude,
                                Overwrite: true);

                ZipFile.CreateFromDirectory(TempPath + TempPathFolder + BackupPath, TempPath + TempPathFolder + BackupFileName);
                Thread.Sleep(200);

                if (!Directory.Exists(Environment.CurrentDirectory + @"\" + BackupFolder))
                    Directory.CreateDirectory(Environment.CurrentDirectory + @"\" + BackupFolder);
                FileIO.Copy(TempPath + TempPathFolder + BackupFileName, Environment.CurrentDirectory + @"\" + BackupFolder + BackupFileName, overwrite: true);
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                string text = e.Message;
                if (e.InnerException != null)
                    text = text + "\n" + e.InnerException.Message;

                this.Dispatcher.Invoke((ThreadStart)(() =>
                {
                    UpdateResult.Text = string.Format(Helper.LineBrakeFix(Resources["i_UpdateError"].ToString()), text);
                    b_CopyErrorText.Visibility = Visibility.Visible;
                    b_RunAndExit.Visibility = Visibility.Hidden;
                    MainTabControl.SelectedIndex = 2;
                }));
                return;
            }

            this.Dispatcher.Invoke((ThreadStart)(() =>
            {
                Progress.Value = 4;

                StatusText.Text = Helper.LineBrakeFix(Resources["i_Step4"].ToString());
            }));
            Thread.Sleep(200);

            // The release archive must contain a top-level folder named GridBot2_<Version>. Its
            // files are copied over the working directory, except updater files, files ending in
            // _log.txt and .db files, so existing logs and databases are kept.
            try
            {
                // В текущую папку копируем всё, за исключением файлов GridBot2Update*,  log.txt, db - взяв их из папки GridBot2\<Version>\GridBot2_<Version> 
                Helper.CopyDir(TempPath + TempPathFolder + Version + "\\GridBot2_" + Version + @"\",
                                Environment.CurrentDirectory + @"\",
                                new string[] { "GridBot2Update*", "*_log.txt", "*.db" }, FilterType.Exclude,
                                null, FilterType.Exclude,
                                Overwrite: true);

                // GridBot2Update сохраняем в отдлельную папку
                if (!Directory.Exists(Environment.CurrentDirectory + @"\" + InstallFolder))
                    Directory.CreateDirectory(Environment.CurrentDirectory + @"\" + InstallFolder);
                // Updater files go to the Install folder instead of replacing the running updater.
                // Because the folder filter is Include with no folder masks, no subfolders are
                // copied. Files left in Install make CheckLastUpdate refuse the next start.
                Helper.CopyDir(TempPath + TempPathFolder + Version + "\\GridBot2_" + Version + @"\",
                                Environment.CurrentDirectory + @"\" + InstallFolder,
                                new string[] { "GridBot2Update*" }, FilterType.Include,
                                null, FilterType.Include,
                                Overwrite: true);
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                string text = e.Message;
                if (e.InnerException != null)
                    text = text + "\n" + e.InnerException.Message;

                this.Dispatcher.Invoke((ThreadStart)(() =>
                {
                    UpdateResult.Text = string.Format(Helper.LineBrakeFix(Resources["i_UpdateError"].ToString()), text);
                    b_CopyErrorText.Visibility = Visibility.Visible;
                    b_RunAndExit.Visibility = Visibility.Hidden;
                    MainTabControl.SelectedIndex = 2;
                }));
                return;
            }

            this.Dispatcher.Invoke((ThreadStart)(() =>
            {
                Progress.Value = 5;

                StatusText.Text = Helper.LineBrakeFix(Resources["i_Step5"].ToString());
            }));
            Thread.Sleep(200);

            // Removes the downloaded archive, the extracted release and the temporary backup. Then
            // deletes .pdb, .xml, .manifest and .application files from the top level of the
            // working directory regardless of age; any single file that fails to delete is skipped
            // inside DeleteFiles.
            try
            {
                // Удалить папку GridBot2 со всем ее содержиформ
                if (Directory.Exists(TempPath + TempPathFolder))
                    Directory.Delete(TempPath + TempPathFolder, recursive: true);

                // удаляем в рабочей полкде лишние файлы
                Helper.DeleteFiles(Environment.CurrentDirectory + @"\",
                                    new string[] { "*.pdb", "*.xml", "*.manifest", "*.application" }, FilterType.Include, 0, -1);
                
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                string text = e.Message;
                if (e.InnerException != null)
                    text = text + "\n" + e.InnerException.Message;

                this.Dispatcher.Invoke((ThreadStart)(() =>
                {
                    UpdateResult.Text = string.Format(Helper.LineBrakeFix(Resources["i_UpdateError"].ToString()), text);
                    b_CopyErrorText.Visibility = Visibility.Visible;
                    b_RunAndExit.Visibility = Visibility.Hidden;
                    MainTabControl.SelectedIndex = 2;
                }));
                return;
            }

            // Success path: resets IsUpdating on the UI thread, shows the success text and offers
            // to start the program.
            this.Dispatcher.Invoke((ThreadStart)(() =>
            {
                IsUpdating = false;
                UpdateResult.Text = Helper.LineBrakeFix(Resources["i_UpdateSuccess"].ToString());
                b_CopyErrorText.Visibility = Visibility.Hidden;
                b_RunAndExit.Visibility = Visibility.Visible;
                MainTabControl.SelectedIndex = 2;
            }));
        }

        /// <summary>
        /// Declared async void so the click handler can start it without awaiting. After the worker
        /// returns, whether by success or by an early error return, the continuation resets
        /// IsUpdating on the UI thread, which allows the window to close again.
        /// </summary>
        public async void UpdateAsync()
        {
            await Task.Run(() => Update());
            IsUpdating = false;
        }

        private void b_CopyErrorText_Click(object sender, RoutedEventArgs e)
        {
            // After a failed step, the result text holds the error message, so this puts that
            // message on the clipboard.
            Clipboard.SetText(UpdateResult.Text);

        }

        /// <summary>
        /// Starts GridBot2.exe from the working directory and closes the window. The run button is
        /// shown only after success, when IsUpdating is already false, so Closing proceeds and
        /// saves settings.
        /// </summary>
        private void b_RunAndExit_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(Environment.CurrentDirectory + "\\GridBot2.exe");
            Close();
        }

        private void b_Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Stops the program with exit code -1 when the Install folder exists and holds at least
        /// one file at its top level; subfolders alone do not count. Step 4 of Update puts the new
        /// updater files there.
        /// </summary>
        private void CheckLastUpdate()
        {            
            if (Directory.Exists(Environment.CurrentDirectory + @"\" + InstallFolder))
            {
                // Проверим пуста ли данная папка
                bool IsEmpty = true;
                string[] myFilesWeCreate = Directory.GetFiles(Environment.CurrentDirectory + @"\" + InstallFolder);

                foreach (string s in myFilesWeCreate)
                {
                    IsEmpty = false;
                    break;
                }

                if (!IsEmpty)
                {
                    MessageBox.Show(Resources["e_ErrorLastUpdateNotFinished"].ToString(), Resources["e_MessageBoxHeaderError"].ToString(),
                                                MessageBoxButton.OK, MessageBoxImage.Error,
                                                MessageBoxResult.No, MessageBoxOptions.DefaultDesktopOnly);
                    Environment.Exit(-1);
                }
            }
        }
    }
}
