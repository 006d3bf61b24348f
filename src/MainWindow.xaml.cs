/*
 * Runs the launcher window. The constructor loads news, starts the update check and starts a
 * background server ping, and the Play button stays disabled until the update check passes. The
 * update reads update.json, refuses it when it is missing, not JSON or names a path outside the
 * launcher folder, hashes local files in parallel and downloads mismatches one at a time with two
 * progress bars, then hands over to an updater if the launcher's own exe differs. Play puts the
 * launcher PID and a random token in named shared memory, starts main.exe and exits once main.exe
 * signals a named event.
 */
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SelnoFen
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Sequential Unicode layout so another process reading the shared block finds the PID in
        /// its first 4 bytes, followed by 33 UTF-16 characters (66 bytes). That is 70 bytes in all,
        /// well inside the 256-byte mapping. ByValTStr keeps the last character for the terminator,
        /// so the 32-character token fits exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HandshakeData
        {
            public uint LauncherPid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
            public string Token;
        }

        /// <summary>
        /// Called with a handle of -1, so the mapping is backed by the page file instead of a disk
        /// file, and it is reachable by name from other processes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateFileMapping(
                                    IntPtr hFile, IntPtr lpAttr,
                                    uint flProtect, uint dwMaxHigh, uint dwMaxLow,
                                    string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(
                                    IntPtr hMap, uint dwAccess,
                                    uint dwHigh, uint dwLow, uint dwBytes);

        [DllImport("kernel32.dll")]
        private static extern bool UnmapViewOfFile(IntPtr lpBase);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Page protection and view access flags passed to CreateFileMapping and MapViewOfFile, so
        /// the launcher can write the handshake.
        /// </summary>
        private const uint PAGE_READWRITE = 0x04;
        private const uint FILE_MAP_WRITE = 0x0002;

        private const bool LogEnabled = false;

        private const bool UpdateEnabled = true;

        private const bool RecarregarNoticiasAoSalvar = false;

        private const bool EventosEnabled = true;


        private static readonly string ip = "play-server.example";
        private static readonly string SiteUrl = "https://play-server.example/";
        /// <summary>
        /// Every download URL is BaseUrl plus the name from update.json, so those names are paths
        /// relative to this folder and also relative to the launcher folder on disk.
        /// </summary>
        private static readonly string BaseUrl = "https://play-server.example/files/";
        private static readonly string UpdateUrl = BaseUrl + "update.json";

        private static readonly string eventsUrl = "https://play-server.example/launcher/getEvents";
        private const string Host = "play-server.example";

        private static string newsUrl = "https://play-server.example/launcher/noticias";
        private const string HostNoticias = "play-server.example";

        /// <summary>
        /// Checked by RootCanvas_MouseLeftButtonDown; while false, clicking the background does not
        /// move the window.
        /// </summary>
        public bool DragEnabled { get; set; } = true;

        public MainWindow()
        {
            InitializeComponent();
            // CarregarNoticias and StartUpdateProcess are async void, so each runs until its first
            // await and then returns here. The window appears while both are still working.
            CarregarNoticias();
            // Play stays disabled from here on; only a fully successful StartUpdateProcess enables
            // it.
            btnStartMain.IsEnabled = false;
            StartUpdateProcess();
            PingIpPort();



            Loaded += MainWindow_Loaded;
            // Keeps the number next to the volume slider in step with its value; the slider snaps
            // to whole steps from 0 to 10.
            OptVolume.ValueChanged += (s, e) =>
            {
                OptVolumeLabel.Text = ((int)OptVolume.Value).ToString();
            };
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (EventosEnabled)
                await new EventosManager(EventContainer, eventsUrl).InicializarAsync();
        }

        /// <summary>
        /// true se o corpo parece JSON (começa com '[' ou '{').
        /// Usado pela checagem de update e pelo fetch de notícias.
        /// </summary>
        private static bool PareceJson(string conteudo)
        {
            // Only a light check of the first non-blank character, made before deserializing. For
            // example "  <html>" gives false and " {\"files\":[]}" gives true. It does not prove
            // the rest of the text is valid JSON.
            if (string.IsNullOrWhiteSpace(conteudo)) return false;
            var trim = conteudo.TrimStart();
            return trim.StartsWith("[") || trim.StartsWith("{");
        }

        private async void StartUpdateProcess()
        {
            try
            {
                // GetUpdateInfo turns every failure into null, so this one check covers network
                // errors, timeouts, non-success status codes and bodies that are not JSON.
                UpdateInfo? updateInfo = await GetUpdateInfo();

                // null: servidor fora do ar, resposta errada, HTML ou
                // lista de arquivos ausente — bloqueia a entrada em vez de
                // seguir com um update.json inválido.
                if (updateInfo == null || updateInfo.files == null)
                {
                    Text_Behind_ProgressBar.Text = "Servidor em manutenção. Tente novamente mais tarde.";
                    btnStartMain.IsEnabled = false;
                    return;
                }

                // The launcher's own exe is left out here because it cannot overwrite itself while
                // running; it is handled after the other files through the updater.
                var outrosArquivos = updateInfo.files
                    .Where(f => !f.name.Equals("SelnoFen.exe", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Nomes que resolvem para fora da pasta do launcher tornam o
                // update.json inválido, como nos casos acima.
                string pastaBase = AppDomain.CurrentDomain.BaseDirectory;
                // Checked for all entries before anything is written, so one bad name stops the
                // whole update and no files are changed.
                if (outrosArquivos.Any(f => !DentroDaPasta(pastaBase, Path.Combine(pastaBase, f.name))))
                {
                    Text_Behind_ProgressBar.Text = "Servidor em manutenção. Tente novamente mais tarde.";
                    btnStartMain.IsEnabled = false;
                    return;
                }

                // Progress is measured in bytes declared by update.json, not in file count, so
                // large files move the bar more.
                long totalSize = outrosArquivos.Sum(f => f.size);

                Text_Behind_ProgressBar.Text = "Verificando arquivos...";
                // Hash em paralelo com Task.WhenAll, para não travar a UI.
                var checksumTasks = outrosArquivos.Select(async file =>
                {
                    // Hashing runs on pool threads through VerifyChecksumAsync, and all files are
                    // hashed at once. A missing file skips the hash and always counts as needing a
                    // download.
                    string localPath = Path.Combine(pastaBase, file.name);

                    bool needsDownload = !File.Exists(localPath);

                    if (!needsDownload)
                    {
                        needsDownload = !await VerifyChecksumAsync(localPath, file.checksum);
                    }

                    return (file, localPath, needsDownload);
                });

                // Results keep the order of outrosArquivos, so the download loop below walks files
                // in update.json order.
                var checkResults = await Task.WhenAll(checksumTasks);

                bool updateDownloaded = false;
                long downloaded = 0;

                Text_Behind_ProgressBar.Text = "Atualizando.. Por favor, aguarde!";

                // Downloads are sequential, so CurrentFileProgressBar always shows one file. Files
                // that were already correct still add their size, so the overall bar still reaches
                // 100.
                foreach (var (file, localPath, needsDownload) in checkResults)
                {
                    if (needsDownload)
                    {
                        // Creates any subfolder named in the path, such as "data/maps/x.bin",
                        // before the file is written. Folders that already exist are accepted.
                        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

                        // O jogador pode estar com o jogo aberto e o arquivo travado (Windows).
                        try
                        {
                            // DownloadFileWithProgress opens the target with FileShare.None, so a
                            // file held open by a running game raises IOException here. An HTTP
                            // error status raises a different exception and ends in the outer
                            // catch.
                            await DownloadFileWithProgress(BaseUrl + file.name, localPath);
                        }
                        catch (IOException)
                        {
                            Text_Behind_ProgressBar.Text = "Feche o jogo antes de atualizar.";
                            btnStartMain.IsEnabled = false;
                            return;
                        }
                        updateDownloaded = true;
                    }

                    downloaded += file.size;
                    // Example: sizes 100 and 200 give totalSize 300; the bar shows 33 after the
                    // first file and 100 after the second. With totalSize 0 it goes straight to
                    // 100 to avoid dividing by zero.
                    UpdateProgressBar.Value = totalSize > 0 ? (int)((downloaded * 100) / totalSize) : 100;
                }

                Text_Behind_ProgressBar.Text = updateDownloaded ? "Atualização completa!" : "Nenhuma atualização necessária.";
                UpdateFile? mainExeInfo = updateInfo.files.FirstOrDefault(f => f.name.Equals("SelnoFen.exe", StringComparison.OrdinalIgnoreCase));

                // Runs only after all other files are up to date. A launcher exe that differs from
                // update.json means the updater must replace it, so Play is never enabled on this
                // path.
                if (mainExeInfo != null && !await VerifyChecksumAsync(Path.Combine(pastaBase, mainExeInfo.name), mainExeInfo.checksum))
                {
                    if (!File.Exists(Path.Combine(pastaBase, "SelnoFen_Updater.exe")))
                    {
                        await DownloadFileWithProgress(BaseUrl + "SelnoFen_Updater.exe", Path.Combine(pastaBase, "SelnoFen_Updater.exe"));
                    }

                    // Shutdown follows right away so the running launcher exe is released and the
                    // updater can replace it.
                    Process.Start("SelnoFen_Updater.exe");
                    Application.Current.Shutdown();
                    return;
                }

                // Reached only when update.json was valid, every file matched or was downloaded,
                // and the launcher exe matched or was not listed.
                btnStartMain.IsEnabled = true;
            }
            catch (Exception )
            {
                // Any other failure (download HTTP error, hashing error, updater start failure)
                // keeps Play disabled, like the maintenance cases.
                Text_Behind_ProgressBar.Text = "Houve um erro. Contate o suporte.";
                btnStartMain.IsEnabled = false;
            }
        }

        /// <summary>
        /// Both paths are made absolute first, so "..\" parts are resolved before the comparison.
        /// Example: base "C:\Game" becomes "C:\Game\"; "C:\Game\..\x.dll" resolves to "C:\x.dll"
        /// and gives false. The added separator stops "C:\GameOther\a" from matching "C:\Game". The
        /// comparison ignores case, like Windows paths.
        /// </summary>
        private static bool DentroDaPasta(string pastaBase, string caminho)
        {
            string baseCompleta = Path.GetFullPath(pastaBase);
            if (!baseCompleta.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseCompleta += Path.DirectorySeparatorChar;
            string completo = Path.GetFullPath(caminho);
            return completo.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
        }

        private async Task DownloadFileWithProgress(string url, string localPath)
        {
            using (var client = new HttpClient())
            {
                // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
                // in chunks instead of being buffered in memory first.
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        // Buffer de 256 KB por leitura.
                        using (var fs = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[4096 * 64];
                            long totalRead = 0;
                            long totalBytes = response.Content.Headers.ContentLength ?? 1;
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fs.WriteAsync(buffer, 0, read);
                                totalRead += read;
                                // Example: a 1,048,576-byte file read in 262,144-byte chunks shows
                                // 25, 50, 75, then 100. This runs on the UI thread because the
                                // awaits resume on the captured WPF context.
                                CurrentFileProgressBar.Value = (int)((totalRead * 100) / totalBytes);
                            }
                        }
                    }
                }
            }
        }

        private async Task<UpdateInfo?> GetUpdateInfo()
        {
            try
            {
                // Timeout curto: o padrão do HttpClient é de 100 s.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    HttpResponseMessage response = await client.GetAsync(UpdateUrl);

                    if (!response.IsSuccessStatusCode)
                        return null;

                    string json = await response.Content.ReadAsStringAsync();

                    // Se vier HTML em vez de JSON (ex.: página de manutenção com
                    // status 200), não tenta deserializar.
                    if (!PareceJson(json))
                        return null;

                    try
                    {
                        // Deserializes a body that passed PareceJson. A JSON array, or a shape
                        // that does not match UpdateInfo, ends up here and returns null instead of
                        // throwing.
                        return JsonConvert.DeserializeObject<UpdateInfo>(json);
                    }
                    catch (JsonException)
                    {
                        return null;
                    }
                }
            }
            catch (Exception )
            {
                return null;
            }
        }

        private Task<bool> VerifyChecksumAsync(string filePath, string expectedChecksum)
        {
            // Hashing happens on a pool thread so StartUpdateProcess can hash many files while the
            // UI stays responsive. A missing file gives false, not an exception.
            return Task.Run(() =>
            {
                if (!File.Exists(filePath))
                    return false;

                using (var sha256 = SHA256.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    // BitConverter gives "AB-CD-..."; removing dashes and uppercasing gives 64 hex
                    // characters. The expected value is uppercased too, so the case of update.json
                    // does not matter.
                    string result = BitConverter.ToString(sha256.ComputeHash(stream))
                        .Replace("-", "")
                        .ToUpperInvariant();

                    return result == expectedChecksum.ToUpperInvariant();
                }
            });
        }

        private async void BtnStartMain_Click(object sender, RoutedEventArgs e)
        {
            // Disabled during the whole handshake so a second click cannot start another main.exe;
            // the finally block enables it again.
            btnStartMain.IsEnabled = false;

            // Gera token aleatório de 32 hex chars (16 bytes)
            byte[] tb = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(tb);
            // Example: 16 bytes become "0A-1B-..." (47 characters), and removing the dashes leaves
            // 32 uppercase hex characters, the most HandshakeData.Token holds.
            string token = BitConverter.ToString(tb).Replace("-", "");

            // Cria shared memory com a identidade do launcher
            IntPtr hMap = CreateFileMapping(
                new IntPtr(-1), IntPtr.Zero, PAGE_READWRITE, 0, 256,
                "SelnoFenHandshake");
            // Maps a 256-byte writable view. On failure the handshake stops before any process is
            // started.
            IntPtr pMem = MapViewOfFile(hMap, FILE_MAP_WRITE, 0, 0, 256);
            if (pMem == IntPtr.Zero)
            {
                Text_Behind_ProgressBar.Text = "Erro #1004.";
                btnStartMain.IsEnabled = true;
                return;
            }

            var identity = new HandshakeData
            {
                LauncherPid = (uint)Process.GetCurrentProcess().Id,
                Token = token
            };

            // Writes the struct in its native layout: the PID, then the token as fixed-length
            // UTF-16.
            Marshal.StructureToPtr(identity, pMem, false);

            // The named manual-reset event is created before main.exe starts, so it already exists
            // when the child process looks for it. Once set, it stays set until reset.
            using var readyEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "SelnoFenReady");

            try
            {
                Process.Start("main.exe");

                // Aguarda por até 15 s o sinal do main.exe, fora da thread da UI.
                bool ready = await Task.Run(() => readyEvent.WaitOne(TimeSpan.FromSeconds(15)));

                if (ready)
                {
                    Application.Current.Shutdown();
                    return;
                }

                // Timeout — verificar se main.exe ainda está rodando
                if (Process.GetProcessesByName("main").Length > 0)
                {
                    Application.Current.Shutdown();
                    return;
                }

                MessageBox.Show("main.exe não inicializou corretamente.");
            }
            catch (Exception )
            {
                // Any exception here, including Process.Start failing to find main.exe, ends up
                // with this one message.
                Text_Behind_ProgressBar.Text = "Arquivo Main.exe não encontrado.";
            }
            finally
            {
                // Runs on every path, including after Shutdown and return, so the launcher's view
                // and handle are always released. The mapping lasts only while another process
                // keeps its own handle to it.
                UnmapViewOfFile(pMem);
                CloseHandle(hMap);
                btnStartMain.IsEnabled = true;
            }
        }

        private void PingIpPort()
        {
            // The loop below never ends, so it runs on a BackgroundWorker thread and touches
            // controls only through Dispatcher.Invoke.
            var worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                int port = 44410;
                int timeout = 1000;

                while (true)
                {
                    try
                    {
                        var sw = new Stopwatch();
                        using (var client = new TcpClient())
                        {
                            sw.Start();
                            // Checks only that a TCP connection to the fixed port can open; no
                            // data is sent. The Stopwatch time includes the whole wait, so a
                            // failed attempt measures about the 1000 ms timeout.
                            var result = client.BeginConnect(ip, port, null, null);
                            bool success = result.AsyncWaitHandle.WaitOne(timeout);
                            sw.Stop();

                            // EndConnect throws when the connection failed; an attempt still
                            // pending after the timeout is closed first, so EndConnect throws
                            // instead of waiting. Either case counts as offline.
                            if (!success) client.Close();
                            try { client.EndConnect(result); } catch { success = false; }

                            result.AsyncWaitHandle.Close();

                            if (success && client.Connected)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    server_ping.Text = sw.ElapsedMilliseconds + " ms";
                                    server_status_online.Visibility = Visibility.Visible;
                                    server_status_offline.Visibility = Visibility.Collapsed;
                                });
                            }
                            else
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    server_ping.Text = "—";
                                    server_status_online.Visibility = Visibility.Collapsed;
                                    server_status_offline.Visibility = Visibility.Visible;
                                });
                            }
                        }

                    }
                    catch
                    {
                        // Any other exception, such as a failed name lookup, shows the same
                        // offline state as a refused connection.
                        Dispatcher.Invoke(() =>
                        {
                            server_ping.Text = "—";
                            server_status_online.Visibility = Visibility.Collapsed;
                            server_status_offline.Visibility = Visibility.Visible;
                        });
                    }

                    // Intervalo entre pings
                    Thread.Sleep(2000);
                }
            };
            worker.RunWorkerAsync();
        }

        private async void CarregarNoticias()
        {
            try
            {
                // BuscarNoticias returns an empty list for bad status or bad bodies, but network
                // errors and timeouts reach the catch below, which leaves the list as it is.
                var noticias = await BuscarNoticias(newsUrl);
                if (noticias != null)
                    NoticiasList.ItemsSource = noticias;
            }
            catch (Exception )
            {
                // Silencia falhas nesta etapa.
                // Se o backend estiver caído, o launcher continua abrindo normalmente.
            }
        }

        private async Task<List<Noticia>> BuscarNoticias(string newsUrl)
        {
            // Accept-Language pede as notícias em pt-BR.
            using (var client = new HttpClient())
            {
                // Cai em 10s se o endpoint não responder em vez de travar o launcher.
                client.Timeout = TimeSpan.FromSeconds(10);
                // Clears first so the client sends only pt-BR.
                client.DefaultRequestHeaders.AcceptLanguage.Clear();
                client.DefaultRequestHeaders.AcceptLanguage.Add(
                    new System.Net.Http.Headers.StringWithQualityHeaderValue("pt-BR")
                );

                HttpResponseMessage response = await client.GetAsync(newsUrl);

                if (!response.IsSuccessStatusCode)
                    return new List<Noticia>();

                string json = await response.Content.ReadAsStringAsync();

                // Endpoint pode devolver HTML de erro com HTTP 200.
                // Nesse caso não deixamos o Json.NET derrubar o método.
                if (!PareceJson(json))
                    return new List<Noticia>();

                try
                {
                    var dados = JsonConvert.DeserializeObject<NoticiasResposta>(json);
                    // A body such as {} or one with "noticias": null gives an empty list, so
                    // callers never receive null from this method.
                    return dados?.noticias ?? new List<Noticia>();
                }
                catch (JsonException)
                {
                    return new List<Noticia>();
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void BtnConfig_Click(object sender, RoutedEventArgs e)
        {
            CarregarOptions();
            MostrarOptions(true);
        }

        private void BtnCancelOptions_Click(object sender, RoutedEventArgs e)
        {
            MostrarOptions(false);
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // On failure the options panel stays open so the user can keep their changes and
                // try again.
                ConfigRegistry.Salvar(LerOptions());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao salvar as configurações: " + ex.Message);
                return;
            }
            MostrarOptions(false);
        }

        // Alterna o launcher entre abas/botões (notícias+eventos) e o painel
        // de opções. Os dois grupos se invertem: nunca aparecem juntos.
        private void MostrarOptions(bool ligado)
        {
            // Apply and Cancel sit at the same spots as Play and Exit, so only one pair may be
            // visible at a time.
            ViewOptions.Visibility = ligado ? Visibility.Visible : Visibility.Collapsed;
            ViewPrincipal.Visibility = ligado ? Visibility.Collapsed : Visibility.Visible;
            BtnOption.Visibility = ligado ? Visibility.Collapsed : Visibility.Visible;
            btnStartMain.Visibility = ligado ? Visibility.Collapsed : Visibility.Visible;
            BtnCancelMain.Visibility = ligado ? Visibility.Collapsed : Visibility.Visible;
            BtnApply.Visibility = ligado ? Visibility.Visible : Visibility.Collapsed;
            BtnCancelOptions.Visibility = ligado ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CarregarOptions()
        {
            var d = ConfigRegistry.Carregar();
            OptConta.Text = d.Conta;
            OptModoJanela.IsChecked = d.ModoJanela;
            OptSom.IsChecked = d.Som;
            OptMusica.IsChecked = d.Musica;
            OptVolume.Value = d.Volume;
            OptVolumeLabel.Text = d.Volume.ToString();
            // A stored resolution outside the ComboBox range, such as -1 or 7, falls back to index
            // 1, the second listed item.
            OptResolucao.SelectedIndex = (d.Resolucao >= 0 && d.Resolucao < OptResolucao.Items.Count) ? d.Resolucao : 1;
            OptLangPor.IsChecked = d.Idioma == "Por";
            OptLangEng.IsChecked = d.Idioma == "Eng";
            OptLangSpn.IsChecked = d.Idioma == "Spn";
            // An unknown or empty stored language leaves no radio button checked, so Português is
            // chosen; this also keeps LerOptions from reading an empty group.
            if (OptLangPor.IsChecked != true && OptLangEng.IsChecked != true && OptLangSpn.IsChecked != true) OptLangPor.IsChecked = true;
        }

        private ConfigRegistry.Dados LerOptions()
        {
            // Index -1 (nothing selected) is saved as 1, the same fallback CarregarOptions uses
            // when loading.
            int resIndex = OptResolucao.SelectedIndex >= 0 ? OptResolucao.SelectedIndex : 1;
            return new ConfigRegistry.Dados
            {
                Conta = OptConta.Text,
                ModoJanela = OptModoJanela.IsChecked == true,
                Resolucao = resIndex,
                Som = OptSom.IsChecked == true,
                Musica = OptMusica.IsChecked == true,
                Volume = (int)OptVolume.Value,
                Idioma = OptLangEng.IsChecked == true ? "Eng" : (OptLangSpn.IsChecked == true ? "Spn" : "Por")
            };
        }

        private void AbrirSite_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(SiteUrl) { UseShellExecute = true });
        }

        private void NoticiasList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The click acts on the item that is selected when the button is released. A news item
            // without a url does nothing.
            if (NoticiasList.SelectedItem is Noticia n && !string.IsNullOrEmpty(n.url))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(n.url) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erro ao abrir o link: " + ex.Message);
                }
            }
        }

        public void AtualizarNoticia()
        {
            CarregarNoticias();
        }

        /// <summary>
        /// Mouse.OverrideCursor applies to the whole application, so every path here sets or clears
        /// it. The MouseLeave handler clears it too, so the hand cursor does not stay on outside
        /// the tabs.
        /// </summary>
        private void TabControlPrincipal_PreviewMouseMove(object sender, MouseEventArgs e)
        {

            var pos = e.GetPosition(TabControlPrincipal);
            var hit = VisualTreeHelper.HitTest(TabControlPrincipal, pos);

            if (hit == null)
            {
                Mouse.OverrideCursor = null;
                return;
            }

            DependencyObject d = hit.VisualHit;

            // Walks up from the element under the pointer to the nearest TabItem, so text or
            // borders inside a tab header also count as that tab.
            while (d != null)
            {
                if (d is TabItem tab)
                {
                    if (tab == TabNews || tab == TabEventos)
                        Mouse.OverrideCursor = Cursors.Hand;
                    else
                        Mouse.OverrideCursor = null;

                    return;
                }

                d = VisualTreeHelper.GetParent(d);
            }

            Mouse.OverrideCursor = null;
        }

        private void TabControlPrincipal_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        private void RootCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is allowed only while the left button is down, so the state is checked
            // before calling it.
            if (e.ButtonState == MouseButtonState.Pressed && DragEnabled)
            {
                DragMove();
            }
        }
    }

    /// <summary>
    /// Property names match the JSON keys from the news endpoint so Json.NET can map them without
    /// attributes.
    /// </summary>
    public class NoticiasResposta
    {
        public string? gerado_em { get; set; }
        public List<Noticia>? noticias { get; set; }
    }

    public class Noticia
    {
        public string? titulo { get; set; }
        public string? resumo { get; set; }
        public string? criada_em { get; set; }
        public string? url { get; set; }

        // Esconde o "..." quando a noticia nao tem texto.
        public string? ResumoTooltip => string.IsNullOrWhiteSpace(resumo) ? null : resumo;
        /// <summary>
        /// Bound to the "..." column in the news template, which is hidden when there is no
        /// summary.
        /// </summary>
        public Visibility ResumoVisivel => string.IsNullOrWhiteSpace(resumo) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Converte o ISO 8601 do backend em texto curto pro grid:
        /// "agora" / "12 min" / "3 h" / "ontem" / "3 dias" / "2 sem" ou a data
        /// formatada "dd/MM/yyyy" para coisas mais antigas que 30 dias.
        /// </summary>
        public string DataCurta
        {
            get
            {
                // A null or unreadable criada_em is returned as it is, so the column shows the raw
                // text or stays empty.
                if (!DateTimeOffset.TryParse(
                        criada_em,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var dto))
                    return criada_em;

                // Example: 90 minutes gives TotalHours 1.5, shown as "1 h"; 36 hours gives
                // "ontem"; 10 days gives (int)(10/7) = "1 sem". A date in the future gives a
                // negative difference and shows "agora".
                var dif = DateTimeOffset.Now - dto;

                if (dif.TotalSeconds < 60) return "agora";
                if (dif.TotalMinutes < 60) return $"{(int)dif.TotalMinutes} min";
                if (dif.TotalHours < 24) return $"{(int)dif.TotalHours} h";
                if (dif.TotalDays < 2) return "ontem";
                if (dif.TotalDays < 7) return $"{(int)dif.TotalDays} dias";
                if (dif.TotalDays < 30) return $"{(int)(dif.TotalDays / 7)} sem";

                // 30 days or more shows a full date, converted to the local time zone.
                return dto.ToLocalTime().ToString("dd/MM/yyyy");
            }
        }
    }
}
