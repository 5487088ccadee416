/*
 * Updates a launcher or a game from a server manifest while a small window shows progress. When
 * the window is first shown, a background thread picks the server, reads manifesto.json and then
 * either replaces the launcher's own executable and restarts it, or downloads the game files that
 * fail their size and SHA-256 check and then starts the game. The worker and the parallel
 * downloads change controls only through BeginInvoke. Closing the window sets a shared flag that
 * Checar turns into a CanceladoException, and Fim records the exit code before closing.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxveVo
{
    // O trabalho roda numa thread; os controles so' via BeginInvoke.
    class JanelaPrincipal : Form
    {
        Label rotulo = new Label();
        ProgressBar barra = new ProgressBar();
        Button botao = new Button();
        /// <summary>
        /// Set on the UI thread by FormClosing and read by the worker and up to four download
        /// threads in Checar, so it is volatile.
        /// </summary>
        volatile bool cancelado;
        /// <summary>
        /// Written only inside Fim's BeginInvoke, on the UI thread. Until then, every attempt to
        /// close the window is refused.
        /// </summary>
        bool terminou;
        /// <summary>
        /// Parallel downloads call Somar at the same time, so baixados only grows through
        /// Interlocked.Add. total is set before any download and is the divisor of the percentage.
        /// </summary>
        long baixados, total;

        public JanelaPrincipal()
        {
            Text = Program.ATALHO;
            ClientSize = new Size(420, 110);
            rotulo.SetBounds(10, 10, 400, 36);
            barra.SetBounds(10, 48, 400, 20);
            botao.SetBounds(310, 76, 100, 26);
            botao.Text = "Cancelar";
            botao.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { rotulo, barra, botao });
            // The thread starts on Shown rather than in the constructor, so the window handle
            // exists before the worker calls BeginInvoke.
            Shown += delegate { new Thread(Trabalhar) { IsBackground = true }.Start(); };
            // Cancelar ou fechar para o trabalho; a janela so' fecha quando ele parar.
            FormClosing += (s, e) => { cancelado = true; e.Cancel = !terminou; };
        }

        void Trabalhar()
        {
            try
            {
                string exe = Application.ExecutablePath;
                // O launcher antigo pode ainda estar fechando quando o novo abre.
                for (int i = 0; Program.PosAtualizacao && File.Exists(exe + ".old") && i < 20; i++)
                    try { File.Delete(exe + ".old"); } catch { Thread.Sleep(500); }
                // launcher.cfg: linhas nome=valor; base= e' o servidor.
                string cfg = Path.Combine(Program.DirInstalacao, "launcher.cfg");
                // Order of preference is the argument, then the last base= line of launcher.cfg,
                // then the default. File names are appended by plain concatenation, so the URL
                // needs a trailing slash.
                string baseUrl = Program.BaseArgumento ?? (File.Exists(cfg) ? File.ReadAllLines(cfg).Where(l => l.StartsWith("base=")).Select(l => l.Substring(5)).LastOrDefault() : null) ?? Program.BASE_URL_PADRAO;
                Manifesto m = LerManifesto(baseUrl);
                // A server move is followed once; the second manifest's BaseUrlNova is not checked
                // again. The rewrite leaves only the base= line in launcher.cfg.
                if (m.BaseUrlNova != "" && m.BaseUrlNova != baseUrl)
                {
                    Program.Log("O servidor mudou para " + m.BaseUrlNova);
                    baseUrl = m.BaseUrlNova;
                    File.WriteAllText(cfg, "base=" + baseUrl + "\r\n");
                    m = LerManifesto(baseUrl);
                }
                // Depois de uma atualizacao nao atualiza de novo, para nao reabrir sem fim.
                if (!Program.PosAtualizacao && m.LauncherVersao != "" && new Version(m.LauncherVersao) > Program.VersaoPropria())
                {
                    Status("Atualizando o launcher para a versao " + m.LauncherVersao);
                    total = m.LauncherTamanho;
                    // Unlike the game files, the launcher URL is resolved with Uri, so it may be
                    // relative to the base or absolute.
                    Baixar(new Uri(new Uri(baseUrl), m.LauncherUrl).AbsoluteUri, exe + ".novo", m.LauncherHash, m.LauncherTamanho);
                    File.Delete(exe + ".old");
                    // The running executable is moved aside, not deleted; the restarted instance
                    // removes .old in the retry loop above.
                    File.Move(exe, exe + ".old");
                    File.Move(exe + ".novo", exe);
                    // The arguments are re-quoted and --pos-atualizacao is added, so the new
                    // instance skips this version check.
                    Process.Start(exe, string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"")) + " --pos-atualizacao");
                    Program.Log("Launcher novo aberto");
                }
                else
                    AtualizarJogo(baseUrl, m);
                Fim(0, "");
            }
            catch (Exception e)
            {
                // Parallel.ForEach embrulha as excecoes dos downloads.
                if (e is AggregateException)
                    e = e.InnerException;
                Program.Log(e is CanceladoException ? "Cancelado pelo usuario" : "Erro: " + e);
                // A cancel gives code 2 and the window closes with no message; any other failure
                // gives 1.
                Fim(e is CanceladoException ? 2 : 1, "Erro: " + e.Message);
            }
        }

        void AtualizarJogo(string baseUrl, Manifesto m)
        {
            string baixando = Path.Combine(Program.DirInstalacao, "baixando");
            Status("Verificando " + m.Arquivos.Count + " arquivos");
            // Every file is hashed before any download starts, and total counts only the files
            // that failed.
            ArquivoManifesto[] faltam = m.Arquivos.Where(a => !Confere(Path.Combine(Program.DirJogo, a.Caminho), a.Hash, a.Tamanho)).ToArray();
            total = faltam.Sum(a => a.Tamanho);
            Status("Baixando " + faltam.Length + " arquivos (" + total + " bytes)");
            Parallel.ForEach(faltam, new ParallelOptions { MaxDegreeOfParallelism = 4 }, a =>
            {
                string temp = Path.Combine(baixando, a.Caminho);
                string destino = Path.Combine(Program.DirJogo, a.Caminho);
                // Sobra completa de uma vez que parou: nao baixa de novo.
                if (Confere(temp, a.Hash, a.Tamanho))
                    Somar(a.Tamanho);
                else
                    Baixar(baseUrl + a.Caminho, temp, a.Hash, a.Tamanho);
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                // File.Move fails if the destination exists, so the old file is removed first.
                File.Delete(destino);
                File.Move(temp, destino);
                Program.Log("Atualizado: " + a.Caminho);
            });
            // Reached only when every file succeeded. After a failure the staged files stay for
            // the check above on the next run.
            if (Directory.Exists(baixando))
                Directory.Delete(baixando, true);
            Status("Jogo atualizado");
            if (!Program.SemAtalhos)
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                Directory.CreateDirectory(desktop);
                File.WriteAllText(Path.Combine(desktop, Program.ATALHO + ".url"), "[InternetShortcut]\r\nURL=" + new Uri(Application.ExecutablePath).AbsoluteUri + "\r\n");
            }
            if (!Program.NaoAbrir)
            {
                Status("Abrindo o jogo");
                Process.Start(new ProcessStartInfo(Path.Combine(Program.DirJogo, m.Exe)) { WorkingDirectory = Program.DirJogo });
            }
        }

        // Baixa em blocos, para a barra andar por bytes e o Cancelar valer no meio do arquivo.
        void Baixar(string url, string destino, string hash, long tamanho)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            using (Stream s = WebRequest.Create(url).GetResponse().GetResponseStream())
            using (FileStream f = File.Create(destino))
            {
                byte[] bloco = new byte[65536];
                // Checar runs before each write, so a cancel throws mid-file. The partial temp
                // later fails Confere and is downloaded again.
                for (int n; (n = s.Read(bloco, 0, bloco.Length)) > 0; Somar(n))
                {
                    Checar();
                    f.Write(bloco, 0, n);
                }
            }
            // The stream and file are closed here, so the check reads the complete file.
            if (!Confere(destino, hash, tamanho))
                throw new Exception("O arquivo baixado nao confere com o manifesto: " + url);
        }

        bool Confere(string arquivo, string hash, long tamanho)
        {
            Checar();
            FileInfo info = new FileInfo(arquivo);
            // The size check avoids hashing a file that is missing or has the wrong length.
            if (!info.Exists || info.Length != tamanho)
                return false;
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = info.OpenRead())
                return string.Equals(BitConverter.ToString(sha.ComputeHash(f)).Replace("-", ""), hash, StringComparison.OrdinalIgnoreCase);
        }

        Manifesto LerManifesto(string baseUrl)
        {
            Status("Lendo o manifesto de " + baseUrl);
            WebClient w = new WebClient { Encoding = System.Text.Encoding.UTF8 };
            Manifesto m = new JavaScriptSerializer().Deserialize<Manifesto>(w.DownloadString(baseUrl + "manifesto.json"));
            Program.Log("Manifesto versao " + m.Versao + " com " + m.Arquivos.Count + " arquivos");
            return m;
        }

        void Checar()
        {
            if (cancelado)
                throw new CanceladoException();
        }

        void Somar(long n)
        {
            // For example, 50 of 200 bytes gives 25. Math.Max avoids division by zero when total
            // is 0, and Math.Min keeps the value within the bar's range.
            int p = (int)Math.Min(100, Interlocked.Add(ref baixados, n) * 100 / Math.Max(total, 1));
            BeginInvoke((MethodInvoker)delegate { barra.Value = p; });
        }

        void Status(string texto)
        {
            Program.Log(texto);
            // BeginInvoke queues the update, so the worker does not wait for the UI thread.
            BeginInvoke((MethodInvoker)delegate { rotulo.Text = texto; });
        }

        // Com erro (1) a janela mostra a mensagem e o botao vira Fechar, fora do modo de teste.
        void Fim(int codigo, string erro)
        {
            Program.CodigoSaida = codigo;
            BeginInvoke((MethodInvoker)delegate
            {
                terminou = true;
                // Codes 0 and 2, and any code in test mode, close the window. Error 1 instead
                // shows the message and turns the button into Fechar.
                if (codigo != 1 || Program.ModoTeste)
                    Close();
                else
                {
                    rotulo.Text = erro;
                    botao.Text = "Fechar";
                }
            });
        }
    }
}
