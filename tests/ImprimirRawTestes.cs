/*
 * Drives the raw-printing executable as a child process. The printer name goes base64-encoded in
 * the single argument, the label bytes go on standard input, and the NORLATIA_SPOOL variable
 * points the program at a temporary spool folder. In that folder each printer is a subfolder and
 * each job lands as a numbered .prn file. The program answers with "OK bytes job" or "ERRO stage
 * code", with exit code 2 for bad input and 3 when the printer cannot be opened.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Norlatia.Testes
{
    public class ImprimirRawTestes
    {
        static readonly string Exe = Path.Combine(Programas.Build, "ImprimirRaw", "NORLATIA-ImprimirRaw.exe");
        /// <summary>
        /// A separate spool per test instance, so job numbers start at 1 in every test.
        /// </summary>
        readonly string spool = Programas.Temporaria();

        Programas.Saida Imprimir(string argumento, byte[] dados)
        {
            return Programas.Rodar(Exe, argumento, dados, null, "NORLATIA_SPOOL", spool);
        }

        /// <summary>
        /// Encodes as UTF-8, so accented printer names survive the trip through base64.
        /// </summary>
        static string B64(string nome) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(nome)); }

        [Fact]
        public void EtiquetaChegaInteiraAImpressora()
        {
            Directory.CreateDirectory(Path.Combine(spool, "Zebra Balcão"));
            byte[] zpl = Encoding.ASCII.GetBytes("^XA^FO20,20^FDPreco 9,90^FS^XZ\r\n");
            // The name holds an accent and a space, so this checks the UTF-8 decoding.
            var s = Imprimir(B64("Zebra Balcão"), zpl);
            Assert.Equal(0, s.Codigo);
            // "OK", then the byte count written, then the job number (the first job in this
            // spool).
            Assert.Equal("OK " + zpl.Length + " 1", s.Texto.Trim());
            // The bytes must land unchanged, trailing CR LF included.
            Assert.Equal(zpl, File.ReadAllBytes(Path.Combine(spool, "Zebra Balcão", "1.prn")));
        }

        [Theory]
        [InlineData("não é base64!")]
        [InlineData("/w==")]           // 0xFF: not UTF-8
        [InlineData("WmVicmEKMQ==")]   // "Zebra\n1": control character
        [InlineData("")]               // empty name
        public void NomeInvalidoEhErroDeEntrada(string argumento)
        {
            var s = Imprimir(argumento, Encoding.ASCII.GetBytes("^XA^XZ"));
            Assert.Equal(2, s.Codigo);
            Assert.Equal("ERRO ENTRADA 0", s.Texto.Trim());
        }

        [Fact]
        public void NomeLongoDemaisEhErroDeEntrada()
        {
            // A 257-character name is rejected, and so is a second argument.
            Assert.Equal(2, Imprimir(B64(new string('x', 257)), Encoding.ASCII.GetBytes("^XA^XZ")).Codigo);
            Assert.Equal(2, Imprimir(B64("a") + " " + B64("b"), Encoding.ASCII.GetBytes("^XA^XZ")).Codigo);
        }

        [Theory]
        [InlineData("texto comum\n")]
        [InlineData("^XA^X")]
        [InlineData("^XA\t^XZ")]
        public void SoZplEhAceito(string entrada)
        {
            Directory.CreateDirectory(Path.Combine(spool, "Z"));
            // All three inputs fail as ZPL: no ^XA...^XZ frame, a frame that is not closed, or a
            // tab inside.
            var s = Imprimir(B64("Z"), Encoding.UTF8.GetBytes(entrada));
            Assert.Equal("ERRO ENTRADA 0", s.Texto.Trim());
            // A rejected input leaves no job file in the spool.
            Assert.Empty(Directory.GetFiles(Path.Combine(spool, "Z")));
        }

        [Fact]
        public void EntradaAcimaDe16MiBEhRecusada()
        {
            Directory.CreateDirectory(Path.Combine(spool, "Z"));
            // Exactly 16 MiB: ^XA at the start, ^XZ at the end and 'A' filler in between.
            byte[] exato = new byte[16777216];
            for (int i = 0; i < exato.Length; i++) exato[i] = (byte)'A';
            Encoding.ASCII.GetBytes("^XA").CopyTo(exato, 0);
            Encoding.ASCII.GetBytes("^XZ").CopyTo(exato, exato.Length - 3);
            Assert.StartsWith("OK 16777216 ", Imprimir(B64("Z"), exato).Texto);
            byte[] maior = new byte[exato.Length + 1];
            exato.CopyTo(maior, 0);
            // One more byte, a newline after ^XZ, which the first test shows is allowed, so only
            // the size can be the reason for refusal.
            maior[maior.Length - 1] = (byte)'\n';
            Assert.Equal("ERRO ENTRADA 0", Imprimir(B64("Z"), maior).Texto.Trim());
        }

        [Fact]
        public void ImpressoraDesconhecidaEhErroAoAbrir()
        {
            // No "Inexistente" subfolder exists in the spool, so opening the printer fails with
            // exit code 3.
            var s = Imprimir(B64("Inexistente"), Encoding.ASCII.GetBytes("^XA^XZ"));
            Assert.Equal(3, s.Codigo);
            Assert.Equal("ERRO ABRIR 1801", s.Texto.Trim());
        }
    }
}
