using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace IxveVo
{
    class ArquivoManifesto
    {
        public string Caminho;
        public string Hash;
        public long Tamanho;
    }

    class Manifesto
    {
        public string Versao = "";
        public string Exe = "ATC.exe";
        public string BaseUrlNova = "";
        public string LauncherVersao = "";
        public string LauncherHash = "";
        public string LauncherUrl = "";
        public long LauncherTamanho;
        public List<ArquivoManifesto> Arquivos = new List<ArquivoManifesto>();
    }

    class CanceladoException : Exception { }

    static class Program
    {
        public const string BASE_URL_PADRAO = "http://jogo.servidor.example/cliente/";

        // Pasta da instalacao dentro de %LocalAppData%.
        public const string PASTA = "ATC";

        public const string EXE = "ATC_Launcher";

        public const string ATALHO = "Artemis Online";

        // Nomes com que o jogo foi instalado antes de se chamar "Artemis Online".
        // Ao abrir numa maquina que ainda tem o nome antigo, a pasta anterior e'
        // reaproveitada (ver MigrarInstalacaoAntiga).
        public static readonly string[] PASTAS_ANTIGAS = new string[] { "artemis-online", "ArtemisOt" };

        // Avisos da migracao, para colocar no log quando ele abrir.
        static string notaMigracao = "";

        // Codigo de saida do processo. Gravado no log ao sair.
        public static int CodigoSaida = 0;

        public static string Raiz;
        public static bool SemAtalhos;
        public static string DirInstalacao;
        public static string DirJogo;
        public static bool ModoTeste;
        public static bool NaoAbrir;
        public static bool PosAtualizacao;
        // URL passada por --base.
        public static string BaseArgumento;

        static StreamWriter log;

        [STAThread]
        static int Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "--dir" && i + 1 < args.Length)
                {
                    DirInstalacao = Path.GetFullPath(args[++i]);
                    ModoTeste = true;
                }
                else if (a == "--nao-abrir")
                    NaoAbrir = true;
                else if (a == "--base" && i + 1 < args.Length)
                    BaseArgumento = args[++i];
                else if (a == "--pos-atualizacao")
                    PosAtualizacao = true;
                // Pasta onde a pasta ATC fica, no lugar do %LocalAppData%.
                else if (a == "--raiz" && i + 1 < args.Length)
                {
                    // --raiz only changes the base folder, but it also turns shortcuts off so a
                    // test root does not touch the user's desktop.
                    Raiz = Path.GetFullPath(args[++i]);
                    SemAtalhos = true;
                }
            }
            if (Raiz == null)
                Raiz = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // Legacy folders are migrated only for the default location; with --dir the user
            // picked the folder, so nothing is moved and no shortcuts are made.
            if (DirInstalacao == null)
            {
                DirInstalacao = Path.Combine(Raiz, PASTA);
                // Each old name is tried in order, so when both exist the first one to have a game
                // folder wins and the second one's game folder stays behind.
                foreach (string antiga in PASTAS_ANTIGAS)
                    MigrarInstalacaoAntiga(Path.Combine(Raiz, antiga), DirInstalacao);
            }
            else
                SemAtalhos = true;
            DirJogo = Path.Combine(DirInstalacao, "jogo");

            // Sixteen connections per host allow parallel downloads; the default limit for desktop
            // apps is much lower. Turning off Expect100Continue saves a round trip on each
            // request.
            ServicePointManager.DefaultConnectionLimit = 16;
            ServicePointManager.Expect100Continue = false;
            // A folder that cannot be created is not fatal here; the log open below then fails and
            // logging is just skipped.
            try { Directory.CreateDirectory(DirInstalacao); } catch { }
            // O log fica aberto enquanto o launcher roda.
            try
            {
                // After an update the log is appended so the lines written before the restart are
                // kept; otherwise every run starts a fresh log. The wide sharing lets other
                // processes read or delete the file while it is open.
                FileStream fs = new FileStream(Path.Combine(DirInstalacao, "launcher.log"),
                    PosAtualizacao ? FileMode.Append : FileMode.Create, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                log = new StreamWriter(fs, new UTF8Encoding(false));
                // AutoFlush keeps every line on disk even if the process ends without reaching
                // FecharLog.
                log.AutoFlush = true;
            }
            catch { log = null; }
            Log("Launcher " + VersaoPropria() + " em " + Application.ExecutablePath + " | dir=" + DirInstalacao);
            // The migration runs before the log exists, so its notes are collected in a string and
            // written here once the file is open.
            if (notaMigracao != "")
                Log("Migracao do nome antigo: " + notaMigracao);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new JanelaPrincipal());
            Log("Saindo com codigo " + CodigoSaida);
            FecharLog();
            return CodigoSaida;
        }

        // Move a pasta AppData de um nome antigo (artemis-online, ArtemisOt etc.)
        // para a pasta ATC. Sem isso, mudar o nome do jogo forcaria o cliente a
        // baixar tudo de novo mesmo nas maquinas que ja tinham instalado.
        // Nao e' fatal: se a migracao falhar, so fica anotado no log.
        static void MigrarInstalacaoAntiga(string antiga, string nova)
        {
            try
            {
                if (!Directory.Exists(antiga)) return;
                Directory.CreateDirectory(nova);

                // A pasta do jogo: artemis-online\jogo -> ATC\jogo. So quando
                // a nova ainda nao tiver jogo, para nao engolir duas instalacoes.
                string dirAntigo = Path.Combine(antiga, "jogo");
                string dirNovo = Path.Combine(nova, "jogo");
                // The game folder is moved, not copied, and only when the new one has no game yet,
                // so two installs are never merged into one folder.
                if (Directory.Exists(dirAntigo) && !Directory.Exists(dirNovo))
                {
                    Directory.Move(dirAntigo, dirNovo);
                    notaMigracao += "jogo movido de " + dirAntigo + "; ";
                }

                // As configuracoes, se a pasta nova ainda nao tiver as suas.
                string cfgNovoArq = Path.Combine(nova, "launcher.cfg");
                string cfgAntigoArq = Path.Combine(antiga, "launcher.cfg");
                if (File.Exists(cfgAntigoArq) && !File.Exists(cfgNovoArq))
                {
                    // The settings are copied rather than moved, so the old folder keeps its own
                    // copy.
                    File.Copy(cfgAntigoArq, cfgNovoArq);
                    notaMigracao += "launcher.cfg copiado; ";
                }

                // O cache de hashes.
                string cacheAntigo = Path.Combine(antiga, "cache_hashes.tsv");
                string cacheNovo = Path.Combine(nova, "cache_hashes.tsv");
                if (File.Exists(cacheAntigo) && !File.Exists(cacheNovo))
                    try { File.Copy(cacheAntigo, cacheNovo); } catch { }

                // Sobra de um download que ficou no meio.
                string sobraAntigo = Path.Combine(antiga, "baixando");
                string sobraNovo = Path.Combine(nova, "baixando");
                if (Directory.Exists(sobraAntigo) && !Directory.Exists(sobraNovo))
                    try { Directory.Move(sobraAntigo, sobraNovo); } catch { }
            }
            catch (Exception e)
            {
                // Any other failure stops the rest of this folder's migration. The old folder is
                // left as it was, and the message says the game will be downloaded again.
                notaMigracao += "falhou (o jogo sera baixado de novo): " + e.Message + "; ";
            }
        }

        public static void Log(string s)
        {
            // StreamWriter nao e' thread-safe, por isso a escrita e' protegida
            // com lock.
            try { if (log != null) lock (log) { log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + s); } }
            catch { }
        }

        // Fecha o arquivo de log.
        public static void FecharLog()
        {
            // Mesmo lock do Log, para nao fechar o arquivo no meio de um WriteLine.
            try { if (log != null) lock (log) { log.Close(); } }
            catch { }
            // log is cleared even if Close throws, so later Log calls become no-ops.
            log = null;
        }

        public static Version VersaoPropria()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
