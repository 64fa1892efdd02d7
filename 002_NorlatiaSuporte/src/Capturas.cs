using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Norlatia.Suporte
{
    /// <summary>Uma foto (PNG) de cada janela do suporte, com dados fictícios, como as capturas do instalador.</summary>
    public static class Capturas
    {
        public static void Gravar(string pasta)
        {
            Directory.CreateDirectory(pasta);
            DateTime agora = DateTime.Now;
            const string linha = "Chamado nº 0042 · Mercadinho Exemplo (FICTÍCIO) · CAIXA-01";

            Tirar(new JanelaManutencao(), pasta, "01-manutencao");

            JanelaChamar chamar = new JanelaChamar("Maria Exemplo · Gerente", true, 60);
            chamar.Tipo.Codigo = "IMPRESSORA";
            chamar.Motivo.Caixa.Text = "A impressora do caixa 1 não imprime o cupom";
            Tirar(chamar, pasta, "02-formulario");

            chamar = new JanelaChamar("", false, 60);
            chamar.MostrarCodigo(IdDoRustDesk.Formatar("123456789"), linha,
                "⏳ Aguardando o técnico… (fecha sozinho em 10 min)", AvisoSemTecnico.NaTelaDoCodigo(Configuracao.CONTATO_PADRAO, false));
            Tirar(chamar, pasta, "03-codigo");

            chamar = new JanelaChamar("", false, 60);
            chamar.MostrarErro("O suporte YANDÉ não pode abrir: Falta o arquivo de configuração do suporte (C:\\Program Files\\NORLATIA\\suporte\\1.0.0\\suporte.json).");
            Tirar(chamar, pasta, "04-erro");

            Faixa faixa = new Faixa(false);
            faixa.Atualizar("Técnico YANDÉ", "0042", agora.AddMinutes(-12), 48);
            Tirar(faixa, pasta, "05-faixa");

            JanelaAviso aviso = new JanelaAviso(5, 60);
            aviso.Mostrar(agora.AddMinutes(5));
            Tirar(aviso, pasta, "06-aviso");

            Tirar(new JanelaFim(agora, "O técnico encerrou a conexão."), pasta, "07-fim");
            Tirar(new JanelaAtalhoSemServidor(Configuracao.CONTATO_PADRAO), pasta, "08-atalho-sem-servidor");
        }

        private static void Tirar(Form f, string pasta, string nome)
        {
            // A foto vem da tela: o DrawToBitmap do Mono desenha só o fundo da janela, sem os
            // controles dela. Por isso a janela vai para o canto de cima, à vista, por cima de tudo.
            f.StartPosition = FormStartPosition.Manual;
            f.ShowInTaskbar = false;
            f.TopMost = true;
            f.Location = new Point(0, 0);
            f.Show();
            f.Refresh();
            Application.DoEvents();
            using (Bitmap bmp = new Bitmap(f.Width, f.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(f.Location, Point.Empty, f.Size);
                bmp.Save(Path.Combine(pasta, nome + ".png"), ImageFormat.Png);
            }
            f.Close();
            f.Dispose();
        }
    }
}
