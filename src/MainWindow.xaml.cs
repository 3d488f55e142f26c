/*
 * Installs a server package from one window. The constructor fills in the detected IPv4 address
 * and hardware id, keeps the start button enabled only while the required fields are filled, and
 * keeps zipFileUrl matched to the selected version radio button. Pressing start copies the form
 * values into fields and runs DownloadAndInstall on a BackgroundWorker thread. That method
 * downloads and extracts the archive, restores its database backup, registers an ODBC data source,
 * patches the extracted configuration files, adds firewall rules, checks for the C++ runtime and
 * launches LAB Start. Controls are updated from the worker only through Dispatcher.Invoke.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Security.Cryptography;

namespace MuServerInstall
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serves as the download folder, the extraction root and the folder for the error log. It
        /// starts as C:\, changes in SelectFolder, and is read again from the text box in
        /// StartDownload.
        /// </summary>
        private string extractPath;
        /// <summary>
        /// dbName through serverName are copied from the controls in StartDownload, and the worker
        /// reads these fields instead. WPF controls can only be read on the thread that created
        /// them.
        /// </summary>
        private string dbName;
        private string ipV4;
        private string hardwareId;
        private string customerName;
        private string SqlUser;
        private string SqlPassword;
        private string serverName;
        /// <summary>
        /// UpdateZipFileUrl appends the archive file name to this base.
        /// </summary>
        private string zipFileBaseUrl = "https://muservers.example/Season6/";
        /// <summary>
        /// Its last path segment names the downloaded file and, without the extension, the folder
        /// that all later paths expect inside the archive.
        /// </summary>
        private string zipFileUrl;

        /// <summary>
        /// InitializeComponent must run first, because the named controls do not exist until it has
        /// run.
        /// </summary>
        public MainWindow() {
            InitializeComponent();
            SetIpV4Address();
            // Runs an external helper and waits for it, so the window only appears after the
            // helper exits plus a one-second pause.
            GetHardwareId();

            extractPath = @"C:\";
            // The handlers are not attached yet, so this assignment does not call
            // UpdateStartButtonState; the explicit call below covers it.
            ExtractPathTextBox.Text = extractPath;

            // Validar se os campos estão preenchidos corretamente
            ExtractPathTextBox.TextChanged += UpdateStartButtonState;
            // IpV4TextBox and HardwareIdTextBox are not watched here; StartDownload checks them
            // instead.
            DatabaseNameTextBox.TextChanged += UpdateStartButtonState;
            CustomerNameTextBox.TextChanged += UpdateStartButtonState;
            SqlUserTextBox.TextChanged += UpdateStartButtonState;
            // PasswordBox raises PasswordChanged rather than TextChanged. UpdateStartButtonState
            // takes plain EventArgs, so it can handle both events.
            SqlPasswordBox.PasswordChanged += UpdateStartButtonState;
            ServerNameTextBox.TextChanged += UpdateStartButtonState;

            // Atualizar a URL do download baseado na versão selecionada
            Season6Radio.Checked += UpdateZipFileUrl;
            // Checked fires only on the radio button that becomes checked, which is enough to
            // recompute the URL.
            DowngradeS4Radio.Checked += UpdateZipFileUrl;
            DowngradeS2Radio.Checked += UpdateZipFileUrl;
            DowngradeS0Radio.Checked += UpdateZipFileUrl;
            DowngradeS0_99BRadio.Checked += UpdateZipFileUrl;

            // Both calls set the initial state, since no event has fired yet; the null arguments
            // are never read.
            UpdateStartButtonState(null, null);
            UpdateZipFileUrl(null, null);
        }

        /// <summary>
        /// Takes the first checked button in this order. The final else covers DowngradeS0_99BRadio
        /// and also the case where no button is checked, so the URL is never left null.
        /// </summary>
        private void UpdateZipFileUrl(object sender, RoutedEventArgs e) {
            string zipFileName;

            if (Season6Radio.IsChecked == true) {
                zipFileName = "MuServer_Season6.zip";
            }
            else if (DowngradeS4Radio.IsChecked == true) {
                zipFileName = "MuServer_Season6_Season4.zip";
            }
            else if (DowngradeS2Radio.IsChecked == true) {
                zipFileName = "MuServer_Season6_Season2.zip";
            }
            else if (DowngradeS0Radio.IsChecked == true) {
                zipFileName = "MuServer_Season6_Season0.zip";
            }
            else {
                zipFileName = "MuServer_Season6_Season0_99B.zip";
            }

            // For example, with Season6Radio checked the URL becomes the base URL followed by
            // MuServer_Season6.zip.
            zipFileUrl = zipFileBaseUrl + zipFileName;
        }

        /// <summary>
        /// A field that holds only whitespace counts as empty. The IPv4 and hardware id boxes are
        /// not part of this check.
        /// </summary>
        private void UpdateStartButtonState(object sender, EventArgs e) {
            // Verificar se todos os campos estão preenchidos
            bool allFieldsFilled =
                !string.IsNullOrWhiteSpace(ExtractPathTextBox.Text) &&
                !string.IsNullOrWhiteSpace(DatabaseNameTextBox.Text) &&
                !string.IsNullOrWhiteSpace(CustomerNameTextBox.Text) &&
                !string.IsNullOrWhiteSpace(SqlUserTextBox.Text) &&
                !string.IsNullOrWhiteSpace(SqlPasswordBox.Password) &&
                !string.IsNullOrWhiteSpace(ServerNameTextBox.Text);

            // Habilitar o botão somente se todos os campos estiverem preenchidos
            StartButton.IsEnabled = allFieldsFilled;
        }

        /// <summary>
        /// Any exception from enumerating the adapters is shown in a message box, and the text box
        /// keeps its previous content.
        /// </summary>
        private void SetIpV4Address() {
            try {
                string ipv4 = GetLocalIPv4Address();
                IpV4TextBox.Text = ipv4; // Preenche o campo com o IPv4
            }
            catch (Exception ex) {
                MessageBox.Show("Erro ao obter o endereço IPv4: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first IPv4 unicast address of the first adapter whose status is Up, in
        /// enumeration order. The fallback text is not empty, so it passes StartDownload's check
        /// and is written to the configuration files as the address.
        /// </summary>
        private string GetLocalIPv4Address() {
            foreach (var netInterface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                if (netInterface.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up) {
                    foreach (var ipInfo in netInterface.GetIPProperties().UnicastAddresses) {
                        if (ipInfo.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                            return ipInfo.Address.ToString(); // Retorna o IPv4
                        }
                    }
                }
            }
            return "Não localizado"; // Caso nenhum IPv4 seja encontrado
        }

        /// <summary>
        /// Uses the Windows Forms folder dialog. If the dialog is cancelled, nothing changes.
        /// Setting the text box also re-evaluates the start button.
        /// </summary>
        private void SelectFolder(object sender, RoutedEventArgs e) {
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                ExtractPathTextBox.Text = folderDialog.SelectedPath;
                extractPath = folderDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Runs GetHardwareId.exe from Data\GetHardware under the current directory, then reads the
        /// HardwareId.txt found in that same folder into the text box.
        /// </summary>
        private void GetHardwareId() {
            try {
                // Caminho dos arquivos executável e destino
                string getHardwareIdPath = System.IO.Path.Combine(Environment.CurrentDirectory, @"Data\GetHardware", "GetHardwareId.exe");
                string hardwareIdFilePath = System.IO.Path.Combine(Environment.CurrentDirectory, @"Data\GetHardware", "HardwareId.txt");

                // Deletar o arquivo anterior, se existir
                if (File.Exists(hardwareIdFilePath)) {
                    // Removing the previous output means that a run which writes no file shows the
                    // "not found" message instead of an old id.
                    File.Delete(hardwareIdFilePath);
                }

                // Executa o programa GetHardwareId.exe e aguarda sua execução
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(getHardwareIdPath) {
                    WorkingDirectory = Path.GetDirectoryName(getHardwareIdPath),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Starting a helper that is missing throws, and the catch below reports it.
                System.Diagnostics.Process process = System.Diagnostics.Process.Start(psi);
                process.WaitForExit(); // Aguarda o processo terminar

                // Aguarda 1 segundo
                System.Threading.Thread.Sleep(1000);

                // Verifica se o arquivo foi gerado corretamente
                if (System.IO.File.Exists(hardwareIdFilePath)) {
                    // Trim strips the trailing newline. This local variable hides the hardwareId
                    // field; the field is filled from the text box in StartDownload.
                    string hardwareId = System.IO.File.ReadAllText(hardwareIdFilePath).Trim();
                    HardwareIdTextBox.Text = hardwareId; // Exibe no TextBox
                }
                else {
                    MessageBox.Show("Erro ao gerar o HardwareId. O arquivo HardwareId.txt não foi encontrado.");
                }
            }
            catch (Exception ex) {
                MessageBox.Show("Erro ao obter o HardwareId: " + ex.Message);
            }
        }

        /// <summary>
        /// Click handler for the start button. It returns with a message if no version is selected.
        /// </summary>
        private void StartDownload(object sender, RoutedEventArgs e) {
            if (Season6Radio.IsChecked != true &&
                DowngradeS4Radio.IsChecked != true &&
                DowngradeS2Radio.IsChecked != true &&
                DowngradeS0Radio.IsChecked != true &&
                DowngradeS0_99BRadio.IsChecked != true) {
                MessageBox.Show("Selecione uma versão a ser instalada");
                return;
            }

            // Snapshot of every input, read by the worker thread.
            extractPath = ExtractPathTextBox.Text;
            dbName = DatabaseNameTextBox.Text;
            ipV4 = IpV4TextBox.Text;
            hardwareId = HardwareIdTextBox.Text;
            customerName = CustomerNameTextBox.Text;
            SqlUser = SqlUserTextBox.Text;
            SqlPassword = SqlPasswordBox.Password;
            serverName = ServerNameTextBox.Text;


            // Unlike the button state, this check covers ipV4 and hardwareId. It uses
            // IsNullOrEmpty, so a value made only of spaces gets through here.
            if (string.IsNullOrEmpty(extractPath) || string.IsNullOrEmpty(dbName) || string.IsNullOrEmpty(ipV4) ||
                string.IsNullOrEmpty(hardwareId) || string.IsNullOrEmpty(customerName) || string.IsNullOrEmpty(serverName)) {
                MessageBox.Show("Por favor, preencha todos os campos.");
                return;
            }

            // Evitar uma segunda instalação ao mesmo tempo
            StartButton.IsEnabled = false;

            // The button stays disabled after success, because the window then closes. Only the
            // error path in DownloadAndInstall turns it back on.
            BackgroundWorker worker = new BackgroundWorker();
            // The work runs on a thread-pool thread. DownloadAndInstall catches its own
            // exceptions, and no completion handler is attached.
            worker.DoWork += (s, args) => { DownloadAndInstall(worker); };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs each step in order and moves the progress bar to 20, 40, 60, 80 and 100. The first
        /// exception skips all remaining steps, shows the error, re-enables the start button and
        /// appends the details to InstallErrorLog.txt under extractPath.
        /// </summary>
        private void DownloadAndInstall(BackgroundWorker worker) {
            try {
                // Nome do arquivo ZIP e caminho de download
                string fileName = Path.GetFileName(zipFileUrl);
                string filePath = Path.Combine(extractPath, fileName);

                // Criar a pasta de instalação antes do download
                if (!Directory.Exists(extractPath)) {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(extractPath);
                }

                // Download do arquivo ZIP
                using (var client = new WebClient()) {
                    // The event is raised off the UI thread, so each update is marshalled through
                    // Dispatcher.Invoke.
                    client.DownloadProgressChanged += (s, e) => {
                        Dispatcher.Invoke(() => {
                            ProgressBar.Value = e.ProgressPercentage;
                            StatusTextBlock.Text = $"Baixando: {e.ProgressPercentage}%";
                        });
                    };

                    // O download assíncrono é o que dispara o DownloadProgressChanged
                    client.DownloadFileTaskAsync(zipFileUrl, filePath).GetAwaiter().GetResult();
                }

                // Extrair a pasta base do ZIP
                Dispatcher.Invoke(() => {
                    StatusTextBlock.Text = "Extraindo arquivos...";
                    ProgressBar.Value = 20;
                });

                // This overload throws if a file it would extract already exists. A second run
                // into the same folder therefore ends in the catch block.
                ZipFile.ExtractToDirectory(filePath, extractPath);

                // Restaurar o banco de dados usando o backup
                Dispatcher.Invoke(() => {
                    StatusTextBlock.Text = "Restaurando o banco de dados...";
                    ProgressBar.Value = 40;
                });

                // For example, MuServer_Season6.zip gives MuServer_Season6. Every path below
                // expects the archive's top-level folder to have this name.
                string folderName = System.IO.Path.GetFileNameWithoutExtension(fileName); // Nome da pasta baseada no ZIP
                string baseFolderPath = System.IO.Path.Combine(extractPath, folderName);
                // The backup comes from the extracted Database folder, and the restored data and
                // log files are placed in that same folder.
                string backupPath = System.IO.Path.Combine(baseFolderPath, "Database", "MuOnline.bak");
                string mdfPath = System.IO.Path.Combine(baseFolderPath, "Database", "MuOnlineS6.mdf");
                string ldfPath = System.IO.Path.Combine(baseFolderPath, "Database", "MuOnlineS6_log.ldf");


                // Checking for the file before connecting gives a clearer error than a failed
                // RESTORE.
                if (!File.Exists(backupPath)) {
                    throw new Exception("O arquivo de backup não foi encontrado em: " + backupPath);
                }

                // The MOVE clauses must name logical file names that exist in the backup;
                // otherwise SQL Server rejects the restore.
                string restoreQuery = @"
    RESTORE DATABASE @dbName 
    FROM DISK = @backupPath 
    WITH MOVE 'MuOnlineS6' TO @mdfPath, 
    MOVE 'MuOnlineS6_log' TO @ldfPath";

                // Connects to the local default instance with SQL authentication, using the
                // credentials typed into the form. No database is named, so the login's default
                // database is used.
                var connectionStringBuilder = new SqlConnectionStringBuilder {
                    DataSource = "localhost",
                    UserID = SqlUser,
                    Password = SqlPassword
                };

                using (var connection = new SqlConnection(connectionStringBuilder.ConnectionString)) {
                    connection.Open();
                    var command = new SqlCommand(restoreQuery, connection);
                    // A timeout of zero means no limit.
                    command.CommandTimeout = 0; // A restauração pode passar de 30 segundos
                    command.Parameters.AddWithValue("@dbName", dbName);
                    command.Parameters.AddWithValue("@backupPath", backupPath);
                    command.Parameters.AddWithValue("@mdfPath", mdfPath);
                    command.Parameters.AddWithValue("@ldfPath", ldfPath);
                    // A server-side failure, such as a database that already exists, throws
                    // SqlException and ends the install.
                    command.ExecuteNonQuery();
                }

                // Criar ODBC
                Dispatcher.Invoke(() => {
                    StatusTextBlock.Text = "Criando ODBC...";
                    ProgressBar.Value = 60;
                });

                // Writes under HKEY_LOCAL_MACHINE, which needs administrator rights. A refusal
                // throws and ends the install.
                CreateODBC();

                Dispatcher.Invoke(() => {
                    StatusTextBlock.Text = "Atualizando arquivos de configuração...";
                    ProgressBar.Value = 80;
                });

                // Atualizar os arquivos de configuração usando o nome da pasta extraída
                UpdateConfigFiles(folderName);

                // Abrir as portas do firewall
                OpenFirewallPorts();

                Dispatcher.Invoke(() => {
                    StatusTextBlock.Text = "Finalizando...";
                    ProgressBar.Value = 100;
                });

                // Verificar se o driver está instalado
                if (!IsVCRedistInstalled()) {
                    var result = MessageBox.Show("Verifiquei que o Driver C++ necessário para executar o Emulador Stellar Forge não está instalado. Posso instalá-lo para você?", "Driver necessário", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes) {
                        // Instalar o driver
                        InstallVCRedist();
                    }
                    else {
                        // Avisar que sem o driver o emulador não irá funcionar
                        var cancelConfirmation = MessageBox.Show("Sem este driver, não é possível executar o emulador. Tem certeza que deseja cancelar?", "Confirmação", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (cancelConfirmation == MessageBoxResult.Yes) {
                            MessageBox.Show("A instalação do driver foi cancelada. O emulador pode não funcionar corretamente.");
                        }
                        else {
                            InstallVCRedist();
                        }
                    }
                }

                // Both steps catch and show their own errors, so a failure here still leads to the
                // success message.
                UpdateLabStartXml(folderName);

                ExecuteLabStart(folderName);

                // The window closes only after the success message is dismissed, because Invoke
                // waits for it.
                Dispatcher.Invoke(() => MessageBox.Show("Instalação e configuração concluída com sucesso!"));
                Dispatcher.Invoke(() => {
                    Close();
                });
            }
            catch (Exception ex) {
                // The bar turns red and resets to zero, and the start button comes back so the
                // user can try again.
                Dispatcher.Invoke(() => {
                    StatusTextBlock.Text = "Erro durante a instalação: " + ex.Message;
                    ProgressBar.Foreground = System.Windows.Media.Brushes.Red;
                    ProgressBar.Value = 0;
                    StartButton.IsEnabled = true;
                    MessageBox.Show("Erro: " + ex.Message);
                });

                // The file is opened in append mode and created if missing. If extractPath does
                // not exist, the writer throws and the inner catch reports it.
                string logFilePath = Path.Combine(extractPath, "InstallErrorLog.txt");
                try {
                    using (StreamWriter writer = new StreamWriter(logFilePath, true)) {
                        writer.WriteLine($"[Data: {DateTime.Now}] Erro durante a instalação:");
                        writer.WriteLine(ex.Message);
                        writer.WriteLine(ex.StackTrace);
                        writer.WriteLine("------------------------------------------------------");
                    }
                }
                catch (Exception logEx) {
                    MessageBox.Show("Erro ao criar o arquivo de log: " + logEx.Message);
                }
            }
        }

        /// <summary>
        /// Reads Version from the 32-bit registry view of the runtime key, strips a leading 'v' and
        /// compares the result with 14.36. For example, v14.38.33130.00 parses to 14.38.33130.0,
        /// which is newer, so this returns true. A missing key, missing value or unparsable text
        /// returns false.
        /// </summary>
        private bool IsVCRedistInstalled() {
            string registryKeyPath = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryKeyPath)) {
                if (registryKey != null) {
                    var version = registryKey.GetValue("Version");
                    if (version != null && Version.TryParse(version.ToString().TrimStart('v'), out Version installed) && installed >= new Version(14, 36)) {
                        return true; // Driver já instalado
                    }
                }
            }
            return false; // Driver não encontrado
        }

        /// <summary>
        /// Runs VC_redist.x86.exe from Data\Drivers silently and waits for it. Exit code 0 is
        /// reported as success; any other code is shown as it is.
        /// </summary>
        private void InstallVCRedist() {
            try {
                string vcRedistPath = Path.Combine(Environment.CurrentDirectory, @"Data\Drivers", "VC_redist.x86.exe");
                if (File.Exists(vcRedistPath)) {
                    Process process = Process.Start(new ProcessStartInfo {
                        FileName = vcRedistPath,
                        Arguments = "/install /quiet /norestart", // Instalação silenciosa
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                    process.WaitForExit();

                    if (process.ExitCode == 0) {
                        MessageBox.Show("Driver C++ instalado com sucesso!");
                    }
                    else {
                        MessageBox.Show("Erro ao instalar o driver C++. Código de saída: " + process.ExitCode);
                    }
                }
                else {
                    MessageBox.Show("O instalador do driver C++ não foi encontrado.");
                }
            }
            catch (Exception ex) {
                MessageBox.Show("Erro ao instalar o driver C++: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the whole file with five process entries that point at the extracted server
        /// executables, each with a 1000 delay. If the LAB Start folder is missing, the write
        /// throws and only a message is shown.
        /// </summary>
        private void UpdateLabStartXml(string folderName) {
            try {
                // Caminho completo para o arquivo LABStart.xml
                string xmlFilePath = Path.Combine(extractPath, folderName, @"LAB Start", "LABStart.xml");

                // Conteúdo do arquivo XML
                string xmlContent = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<Processes>
  <Process Run=""True"" Delay=""1000"" Path=""{Path.Combine(extractPath, folderName, "ConnectServer", "ConnectServer.exe")}"" Parameters="""" />
  <Process Run=""True"" Delay=""1000"" Path=""{Path.Combine(extractPath, folderName, "DataServer", "DataServer.exe")}"" Parameters="""" />
  <Process Run=""True"" Delay=""1000"" Path=""{Path.Combine(extractPath, folderName, "JoinServer", "JoinServer.exe")}"" Parameters="""" />
  <Process Run=""True"" Delay=""1000"" Path=""{Path.Combine(extractPath, folderName, "GameServer", "GameServer.exe")}"" Parameters="""" />
  <Process Run=""True"" Delay=""1000"" Path=""{Path.Combine(extractPath, folderName, "GameServerCS", "GameServer.exe")}"" Parameters="""" />
</Processes>";

                // Sobrescreve o arquivo com o conteúdo atualizado
                File.WriteAllText(xmlFilePath, xmlContent, Encoding.UTF8);
            }
            catch (Exception ex) {
                MessageBox.Show("Erro ao editar o arquivo LABStart.xml: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts LAB Start.exe from its own folder without waiting for it. The installer then
        /// closes while it keeps running.
        /// </summary>
        private void ExecuteLabStart(string folderName) {
            try {
                // Caminho completo para o executável LAB Start.exe
                string labStartPath = Path.Combine(extractPath, folderName, @"LAB Start", "LAB Start.exe");

                // Executar o aplicativo
                ProcessStartInfo psi = new ProcessStartInfo(labStartPath) {
                    WorkingDirectory = Path.GetDirectoryName(labStartPath), // Diretório do executável
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process.Start(psi);
            }
            catch (Exception ex) {
                MessageBox.Show("Erro ao executar o LAB Start.exe: " + ex.Message);
            }
        }

        /// <summary>
        /// Registers a 32-bit system ODBC data source named after dbName and lists it under ODBC
        /// Data Sources with the SQL Server driver. CreateSubKey opens existing keys, so running
        /// again overwrites the same values.
        /// </summary>
        private void CreateODBC() {
            string registryKeyPath = @"SOFTWARE\Wow6432Node\ODBC\ODBC.INI";

            using (RegistryKey odbcKey = Registry.LocalMachine.CreateSubKey(registryKeyPath)) {
                using (RegistryKey dataSourceKey = odbcKey.CreateSubKey(dbName)) {
                    dataSourceKey.SetValue("Driver", @"C:\WINDOWS\system32\SQLSRV32.dll");
                    dataSourceKey.SetValue("Description", dbName);
                    dataSourceKey.SetValue("Server", "(local)");
                    dataSourceKey.SetValue("Database", dbName);
                    dataSourceKey.SetValue("LastUser", "sa");
                    dataSourceKey.SetValue("Trusted_Connection", "Yes");
                }

                using (RegistryKey odbcSourcesKey = odbcKey.CreateSubKey(@"ODBC Data Sources")) {
                    odbcSourcesKey.SetValue(dbName, "SQL Server");
                }
            }
        }

        /// <summary>
        /// Each file is read line by line, placeholders are replaced, and the file is written back.
        /// ServerList.dat, MapServerInfo.dat, DataServer.ini, JoinServer.ini, the GameServer info
        /// file and MainInfo.ini must exist or this throws. The GameServerCS file and the Lua
        /// script are skipped when absent.
        /// </summary>
        private void UpdateConfigFiles(string folderName) {
            string connectServerPath = Path.Combine(extractPath, folderName, @"ConnectServer", "ServerList.dat");
            var connectServerLines = File.ReadAllLines(connectServerPath);
            for (int i = 0; i < connectServerLines.Length; i++) {
                if (connectServerLines[i].Contains("SEU IP")) {
                    // Replace changes every occurrence on the matching line, not just the first
                    // one.
                    connectServerLines[i] = connectServerLines[i].Replace("SEU IP", ipV4);
                }
            }
            File.WriteAllLines(connectServerPath, connectServerLines);

            string mapServerInfoPath = Path.Combine(extractPath, folderName, @"Data", "MapServerInfo.dat");
            var mapServerLines = File.ReadAllLines(mapServerInfoPath);
            for (int i = 0; i < mapServerLines.Length; i++) {
                if (mapServerLines[i].Contains("SNOVO IP")) {
                    mapServerLines[i] = mapServerLines[i].Replace("SNOVO IP", "S" + ipV4);
                }
            }
            File.WriteAllLines(mapServerInfoPath, mapServerLines);

            string dataServerPath = Path.Combine(extractPath, folderName, @"DataServer", "DataServer.ini");
            var dataServerLines = File.ReadAllLines(dataServerPath);
            for (int i = 0; i < dataServerLines.Length; i++) {
                // Any line that contains MuOnline anywhere has every occurrence renamed to dbName.
                if (dataServerLines[i].Contains("MuOnline")) {
                    dataServerLines[i] = dataServerLines[i].Replace("MuOnline", dbName);
                }
            }
            File.WriteAllLines(dataServerPath, dataServerLines);

            string joinServerPath = Path.Combine(extractPath, folderName, @"JoinServer", "JoinServer.ini");
            var joinServerLines = File.ReadAllLines(joinServerPath);
            for (int i = 0; i < joinServerLines.Length; i++) {
                if (joinServerLines[i].Contains("MuOnline")) {
                    joinServerLines[i] = joinServerLines[i].Replace("MuOnline", dbName);
                }
                if (joinServerLines[i].Contains("GlobalPassword")) {
                    // Each matching line gets a freshly generated eight-character value. This
                    // happens only if the line contains exactly that literal; otherwise the line
                    // is left unchanged.
                    joinServerLines[i] = joinServerLines[i].Replace("Af41xsDa", GenerateRandomPassword());
                }
            }
            File.WriteAllLines(joinServerPath, joinServerLines);

            string gameServerPath = Path.Combine(extractPath, folderName, @"GameServer", "DATA", "GameServerInfo - Common.dat");
            var gameServerLines = File.ReadAllLines(gameServerPath);
            for (int i = 0; i < gameServerLines.Length; i++) {
                if (gameServerLines[i].Contains("CustomerName")) {
                    // Inserts the value right after the key. For example, "CustomerName =" with
                    // the name Demo becomes "CustomerName = Demo", and any text already after the
                    // equals sign stays after the inserted name.
                    gameServerLines[i] = gameServerLines[i].Replace("CustomerName =", "CustomerName = " + customerName);
                }
                if (gameServerLines[i].Contains("CustomerHardwareId")) {
                    gameServerLines[i] = gameServerLines[i].Replace("CustomerHardwareId =", "CustomerHardwareId = " + hardwareId);
                }
            }
            File.WriteAllLines(gameServerPath, gameServerLines);

            string gameServerCSPath = Path.Combine(extractPath, folderName, @"GameServerCS", "DATA", "GameServerInfo - Common.dat");
            if (System.IO.File.Exists(gameServerCSPath)) {
                var gameServerCSLines = File.ReadAllLines(gameServerCSPath);
                for (int i = 0; i < gameServerCSLines.Length; i++) {
                    if (gameServerCSLines[i].Contains("CustomerName")) {
                        gameServerCSLines[i] = gameServerCSLines[i].Replace("CustomerName =", "CustomerName = " + customerName);
                    }
                    if (gameServerCSLines[i].Contains("CustomerHardwareId")) {
                        gameServerCSLines[i] = gameServerCSLines[i].Replace("CustomerHardwareId =", "CustomerHardwareId = " + hardwareId);
                    }
                }
                File.WriteAllLines(gameServerCSPath, gameServerCSLines);
            }

            string mainInfoPath = Path.Combine(extractPath, folderName, @"Tools", "GetMainInfo", "MainInfo.ini");
            var mainInfoLines = File.ReadAllLines(mainInfoPath);
            for (int i = 0; i < mainInfoLines.Length; i++) {
                if (mainInfoLines[i].Contains("CustomerName")) {
                    mainInfoLines[i] = mainInfoLines[i].Replace("CustomerName =", "CustomerName = " + customerName);
                }
                if (mainInfoLines[i].Contains("IpAddress")) {
                    mainInfoLines[i] = mainInfoLines[i].Replace("IpAddress =", "IpAddress = " + ipV4);
                }
                if (mainInfoLines[i].Contains("WindowName")) {
                    // Only the default window title is replaced; any other title is left
                    // unchanged.
                    mainInfoLines[i] = mainInfoLines[i].Replace("WindowName = MuOnline - Season VI", "WindowName = " + serverName);
                }
            }
            File.WriteAllLines(mainInfoPath, mainInfoLines);

            string luaScriptPath = Path.Combine(extractPath, folderName, @"Data", "Scripts", "GameServer.lua");
            if (File.Exists(luaScriptPath)) {
                var luaLines = File.ReadAllLines(luaScriptPath);
                for (int i = 0; i < luaLines.Length; i++) {
                    // Only a line that holds exactly this connect call is rewritten. Its quoted
                    // database, user and password arguments are replaced with the form values.
                    if (luaLines[i].Contains("DataBase.Connect(3, \"MuOnline\", \"sa\", \"123\")")) {
                        luaLines[i] = luaLines[i]
                            .Replace("\"MuOnline\"", "\"" + dbName + "\"")
                            .Replace("\"sa\"", "\"" + SqlUser + "\"")
                            .Replace("\"123\"", "\"" + SqlPassword + "\"");
                    }
                }
                File.WriteAllLines(luaScriptPath, luaLines);
            }


        }

        /// <summary>
        /// Adds one inbound allow rule per entry by running netsh through cmd /C, using the listed
        /// name, protocol and local port.
        /// </summary>
        private void OpenFirewallPorts() {
            var ports = new List<(string Port, string Protocol, string Name)>
            {
                ("44405", "TCP", "ConnectServer"),
                ("55557", "UDP", "ConnectServer"),
                ("55960", "TCP", "DataServer"),
                ("55970", "TCP", "JoinServer"),
                ("55901", "TCP", "GameServer"),
                ("55919", "TCP", "GameServerCS"),
                ("55999", "TCP", "AntiHacker"),
                ("1433", "TCP", "SQL Server")
            };

            foreach (var portInfo in ports) {
                string command = $"/C netsh advfirewall firewall add rule name=\"{portInfo.Name}\" dir=in action=allow protocol={portInfo.Protocol} localport={portInfo.Port}";
                Process.Start("cmd.exe", command);
            }
        }

        /// <summary>
        /// Builds eight characters, each chosen from 62 letters and digits using four random bytes.
        /// For example, a value of 100 gives 100 % 62 = 38, which is validChars[38], the letter
        /// 'm'.
        /// </summary>
        private string GenerateRandomPassword() {
            StringBuilder password = new StringBuilder();
            string validChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            using (var random = new RNGCryptoServiceProvider()) {
                byte[] buffer = new byte[4];
                for (int i = 0; i < 8; i++) {
                    random.GetBytes(buffer);
                    uint value = BitConverter.ToUInt32(buffer, 0);
                    password.Append(validChars[(int)(value % (uint)validChars.Length)]);
                }
            }
            return password.ToString();
        }
    }
}
