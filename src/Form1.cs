/*
 * Main window of the label sender. It builds one Comunicacao on itself and connects in the
 * constructor. A one-second timer then redraws the status line from the model, firmware and serial
 * fields, Enviar sends the label text, and Debug sends two numbers and shows the three values and
 * both packets that come back. Closing the window disconnects.
 */
using System;
using System.Text;
using System.Windows.Forms;
using CONTROLADOR;

namespace Etiqueta
{
    public partial class Form1 : Form
    {
        public Comunicacao comunicacao;
        /// <summary>
        /// Set by Comunicacao.atualizaInfoEquipamento from the instrument's reply.
        /// </summary>
        public byte testadorModelo;
        public int testadorFirmware;
        public int testadorNumSerie;

        public Form1()
        {
            InitializeComponent();
            // Comunicacao gets this form before conectar runs; when an instrument is attached, the
            // three tester fields are already filled by the time the constructor returns.
            comunicacao = new Comunicacao(this);
            comunicacao.conectar(false);
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            comunicacao.desconectar();
        }

        /// <summary>
        /// Plugging and unplugging come on WMI's thread, so the status line is refreshed here.
        /// </summary>
        private void timerStatus_Tick(object sender, EventArgs e)
        {
            if (comunicacao.dispositivoDisponivel())
                labelStatus.Text = Testador.NomeTestador(testadorModelo) + " - Firmware " + testadorFirmware.ToString() + " - Nº de série " + testadorNumSerie.ToString();
            else
                labelStatus.Text = "Instrumento desconectado";
        }

        private void buttonEnviar_Click(object sender, EventArgs e)
        {
            if (!comunicacao.dispositivoDisponivel())
            {
                labelEnvio.Text = "Instrumento desconectado";
                return;
            }
            // The text goes as Encoding.Default bytes, with a ConfigEnsaio that carries only the
            // model read at connection.
            if (comunicacao.enviaConfiguracaoImpressaoEtiqueta(new ConfigEnsaio { testador = testadorModelo }, Encoding.Default.GetBytes(textBoxEtiqueta.Text)))
                labelEnvio.Text = "Configuração enviada";
            else
                labelEnvio.Text = "Falha no envio";
        }

        private void buttonDebug_Click(object sender, EventArgs e)
        {
            ushort rx0 = 0, rx1 = 0, rx2 = 0;
            comunicacao.pacoteDebug((ushort)numericUpDownTx1.Value, (ushort)numericUpDownTx2.Value, ref rx0, ref rx1, ref rx2);
            // NUL characters are removed so that the packet dumps display as text.
            textBoxDebug.Text = rx0.ToString() + " " + rx1.ToString() + " " + rx2.ToString() + Environment.NewLine
                + comunicacao.pacoteEnviar2str().Replace("\0", "") + Environment.NewLine + comunicacao.pacoteRecebido2str().Replace("\0", "");
        }
    }
}
