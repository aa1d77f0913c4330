using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CONTROLADOR;
using Xunit;

// The stand-in bus is one environment variable for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Etiqueta.Tests
{
    /// <summary>
    /// Form1 as Program makes it, with the stand-in instrument in a folder of each test's own.
    /// </summary>
    public class ComunicacaoTestes : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder and
        /// therefore its own bus.
        /// </summary>
        private readonly string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private Form1 form;

        public ComunicacaoTestes()
        {
            Environment.SetEnvironmentVariable("ETIQUETA_USB", pasta);
        }

        public void Dispose()
        {
            // Closing the window disconnects; else USBLib's read thread keeps the process alive.
            if (form != null) form.Close();
            Directory.Delete(pasta, true);
        }

        private void Conecta(char modelo)
        {
            // Written aside and moved in, so that the watcher never sees it half written.
            string arquivo = Path.Combine(pasta, "instrumento.tmp");
            // Only the model varies between tests; firmware 123 and serial 12345 are the values
            // the assertions expect.
            File.WriteAllText(arquivo, "VendorID=04D8\nProductID=003F\nModelo=" + modelo + "\nFirmware=123\nNumSerie=12345\n");
            File.Move(arquivo, Path.Combine(pasta, "instrumento.hid"));
        }

        private void AbreForm()
        {
            // Form1's constructor already connects, so an instrument that should be found at start
            // must be written before this call.
            form = new Form1();
            form.Show();
        }

        private Control Controle(string nome)
        {
            // The search includes nested controls, which is needed because the Debug controls sit
            // inside groupBoxDebug; an absent name throws.
            return form.Controls.Find(nome, true)[0];
        }

        private static bool Espera(Func<bool> condicao, int milissegundos)
        {
            // Polls every 50 ms until the condition holds or the time runs out, pumping messages
            // so that timer ticks reach the form. It returns one last check, so a condition that
            // turns true right at the deadline still passes.
            DateTime limite = DateTime.Now.AddMilliseconds(milissegundos);
            while (!condicao() && DateTime.Now < limite)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return condicao();
        }

        [Fact]
        public void ConectaLeModeloFirmwareENumSerieEMostraNoStatus()
        {
            Conecta('h');
            AbreForm();
            Assert.True(form.comunicacao.dispositivoDisponivel());
            Assert.Equal((byte)'h', form.testadorModelo);
            Assert.Equal(123, form.testadorFirmware);
            Assert.Equal(12345, form.testadorNumSerie);
            // Only the one-second timer writes the status line, hence the wait; model 'h' is shown
            // as HGI7000.
            Assert.True(Espera(() => Controle("labelStatus").Text == "HGI7000 - Firmware 123 - Nº de série 12345", 3000));
        }

        [Fact]
        public void EnviarMandaOTextoInteiroAoInstrumento()
        {
            Conecta('h');
            AbreForm();
            // 130 bytes: three packets and the end packet.
            string texto = new string(Enumerable.Range(0, 130).Select(i => (char)('A' + i % 26)).ToArray());
            Controle("textBoxEtiqueta").Text = texto;
            ((Button)Controle("buttonEnviar")).PerformClick();
            Assert.Equal("Configuração enviada", Controle("labelEnvio").Text);
            Assert.Equal(texto, File.ReadAllText(Path.Combine(pasta, "instrumento.etiqueta")));
        }

        [Fact]
        public void EnviarSemInstrumentoNaoEnviaNada()
        {
            AbreForm();
            Controle("textBoxEtiqueta").Text = "etiqueta";
            ((Button)Controle("buttonEnviar")).PerformClick();
            Assert.Equal("Instrumento desconectado", Controle("labelEnvio").Text);
            // No label file is written when there is no instrument, so the folder stays empty.
            Assert.Empty(Directory.GetFiles(pasta));
        }

        [Fact]
        public void DebugMostraOEcoDoInstrumento()
        {
            Conecta('h');
            AbreForm();
            ((NumericUpDown)Controle("numericUpDownTx1")).Value = 7;
            ((NumericUpDown)Controle("numericUpDownTx2")).Value = 200;
            var relogio = System.Diagnostics.Stopwatch.StartNew();
            ((Button)Controle("buttonDebug")).PerformClick();
            Assert.StartsWith("100 7 200" + Environment.NewLine, Controle("textBoxDebug").Text);
            // Not held back until the 1 s write timeout by a continuation queued to the window's thread.
            Assert.True(relogio.ElapsedMilliseconds < 1000, relogio.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void RelatorioAindaNaoCopiadoNaoESobrescritoPeloSeguinte()
        {
            Conecta('h');
            AbreForm();
            USB.USBLib usb = form.comunicacao.usb;
            // Two replies in a row, before the first one is copied.
            foreach (byte tx1 in new byte[] { 1, 2 })
            {
                usb.EnviaDados(new byte[] { (byte)'d', tx1, 0 });
                // Each send must complete before the next one, so both replies are queued while
                // the first is still uncopied.
                Assert.True(Espera(() => usb.statusTransmissao == USB.USBLib.StatusTransmissao.PACOTE_ENVIADO, 2000));
            }
            // This gives the second reply time to arrive, so an overwrite of the first would show
            // up in the check below.
            Thread.Sleep(200);
            Assert.Equal(USB.USBLib.StatusPacoteLeitura.DISPONIVEL_LEITURA, usb.statusPacoteLeitura);
            // Report byte 2 holds the echoed tx1: 1 for the first reply, 2 for the second.
            Assert.Equal(1, usb.inputReportBuffer[2]);
            // Marking the buffer as consumed is what lets the second reply come in.
            usb.statusPacoteLeitura = USB.USBLib.StatusPacoteLeitura.AGUARDANDO;
            Assert.True(Espera(() => usb.statusPacoteLeitura == USB.USBLib.StatusPacoteLeitura.DISPONIVEL_LEITURA, 2000));
            Assert.Equal(2, usb.inputReportBuffer[2]);
        }

        [Fact]
        public void InstrumentoLigadoDepoisDeUmaReconexaoTemSeuModeloLido()
        {
            Conecta('g');
            AbreForm();
            File.Delete(Path.Combine(pasta, "instrumento.hid"));
            // Within two polls of the watcher.
            Assert.True(Espera(() => !form.comunicacao.dispositivoDisponivel(), 6500));
            // No reply: enviaPacote reconnects through a new USBLib.
            Assert.Equal(TipoResposta.SEM_RESPOSTA, form.comunicacao.solicitaSaidaModoEscravo());
            Conecta('l');
            // The creation watcher has to notice the new file and have the form read the model
            // again over the new connection.
            Assert.True(Espera(() => form.testadorModelo == 'l', 8000));
        }

        [Fact]
        public void RespostaDeOutroModeloContaComoSemResposta()
        {
            Conecta('h');
            AbreForm();
            form.comunicacao.pacoteEnviar[1] = (byte)'o';
            Assert.Equal(TipoResposta.SEM_RESPOSTA, form.comunicacao.solicitaRespostaEquipamento(Testador.GBT7200, 1));
            Assert.Equal(TipoResposta.ACK, form.comunicacao.solicitaRespostaEquipamento(Testador.HGI7000, 1));
        }

        [Fact]
        public void SemInstrumentoUmaRodadaNaoReconecta()
        {
            AbreForm();
            USB.USBLib usb = form.comunicacao.usb;
            Assert.Equal(TipoResposta.SEM_RESPOSTA, form.comunicacao.solicitaRespostaEquipamento(1));
            // One unanswered round with no instrument keeps the same USBLib, unlike the
            // reconnection after an unplug in the test above.
            Assert.Same(usb, form.comunicacao.usb);
        }
    }
}
