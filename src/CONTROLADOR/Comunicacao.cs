/*
 * Drives the request and reply exchange with a USB tester over 64-byte packets, between the form
 * and USB.USBLib. A caller fills pacoteEnviar, with byte 0 the tester code, byte 1 a command
 * letter and the rest the payload. solicitaRespostaEquipamento then sends it through enviaPacote,
 * which retries and reconnects, and enviaPacoteUSB, which busy-waits on the status fields that the
 * USBLib send task and reader thread update. The reply lands in pacoteRecebido, and its byte 1 is
 * mapped to a TipoResposta code. Both buffers are shared fields, so one exchange must finish
 * before the next packet is prepared.
 */
using System;
using System.Threading;
using Etiqueta; 
using System.Windows.Forms;
using Serilog;


namespace CONTROLADOR
{

    public class Comunicacao
    {
        private readonly Form1 form1;
        private readonly ILogger log;
      
        /// <summary>
        /// Set true once conectarUSB has built and started a USBLib, whether or not a device was
        /// found; dispositivoDisponivel also checks the device flag.
        /// </summary>
        public bool usbConectada = false;
        public USB.USBLib usb;

        public byte[] bytesRecebidosUSB = new byte[64];
        /// <summary>
        /// Holds the last reply with the report ID byte removed; it keeps its old contents when a
        /// send gets no reply.
        /// </summary>
        public byte[] pacoteRecebido = new byte[64];
        public byte[] pacoteEnviar = new byte[64];
        
        /// <summary>
        /// Set only for 'e' replies, from byte 2 of the reply, and kept until the next error
        /// arrives.
        /// </summary>
        public byte codErroRecebido = 0;
        public int posPacoteRecebidos = 0;
        public bool flagDesconectar = false;

        public Comunicacao(Form1 _form1)
        {
            this.form1 = _form1;
            this.log = Serilog.Log.ForContext<Comunicacao>();
        }

        public void conectar(bool reconexao)
        {
            conectarUSB(reconexao);
        }

        public void conectarUSB(bool reconexao)
        {
            // Each call replaces usb with a fresh instance, whose conectar searches for the device
            // and starts its watchers.
            usb = new USB.USBLib(form1);
            usb.conectar();
            usbConectada = true;

            // On a reconnection no callback is raised here. On a first connection the current
            // state is reported directly, because the event callbacks below are attached only
            // after this check.
            if (reconexao)
            {
                
            }
            else
            {
                if (usb.dispositivoConectado)
                {
                    usbDeviceConectado();
                }
                else
                {
                    usbDeviceDesconectado();
                }
            }
            usb.deviceAddedEvent = usbDeviceConectado;
            usb.deviceRemovedEvent = usbDeviceDesconectado;
        }

        public bool dispositivoDisponivel()
        {
            // usbConectada is tested first, so usb is not dereferenced before conectarUSB has
            // created it.
            return (usbConectada && usb.dispositivoConectado);
        }

        public void desconectar()
        {
            if (usbConectada)
            {
                usb.desconectar();
                usbConectada = false;
            }
        }


        public void atualizaInfoEquipamento()
        {
            // These stay zero if the version request gets no VERSAO_NUM_SERIE reply, and the form
            // then receives the zeros.
            int testadorNumSerie = 0, testadorFirmware = 0;
            byte testador = 0;
            solicitaVersaoNumSerie(ref testador, ref testadorFirmware, ref testadorNumSerie);
            form1.testadorFirmware = testadorFirmware;
            form1.testadorNumSerie = testadorNumSerie;
            form1.testadorModelo   = testador;
            // Runs after testadorModelo is set, because solicitaSaidaModoEscravo puts that model
            // code in byte 0 of its packet.
            solicitaSaidaModoEscravo();

        }

        public void usbDeviceConectado()
        {
            atualizaInfoEquipamento();
            // atualizaInfoEquipamento has already sent this request once, so each connection sends
            // the 'o' command twice.
            solicitaSaidaModoEscravo();
        }

        public void usbDeviceDesconectado()
        {

        }

        /// <summary>
        /// Returns true once a reply has been received. Each attempt sends the packet and, with no
        /// reply, sends it again after 300 ms. If both sends fail and more than one attempt is
        /// allowed, the link is reconnected, then the code waits 500 ms after the first attempt and
        /// 2000 ms after later ones. Example with maxTentativas = 3: up to six sends and three
        /// reconnects, then false. With 1 there is no reconnect.
        /// </summary>
        public bool enviaPacote(int maxTentativas)
        {
            // Starts true, so when usbConectada is false nothing is sent and each pass counts as a
            // failed attempt.
            bool fazPedido = true;
            int numTentativas = 1;
            do
            {
                if (numTentativas > maxTentativas)
                {
                    return false;
                }

                if (numTentativas > 1) log.Error("Erro - Tentativa " + numTentativas.ToString() + "-1 de enviar pacote pela USB");
                if (usbConectada)
                {
                    enviaPacoteUSB();
                    // PACOTE_RECEBIDO is set only by enviaPacoteUSB after it copies a reply, so
                    // any other status means this send got no answer.
                    fazPedido = (usb.statusTransmissao != USB.USBLib.StatusTransmissao.PACOTE_RECEBIDO);
                }

                if (fazPedido)
                {
                    log.Error("Erro - Tentativa " + numTentativas.ToString() + "-2 de enviar pacote pela USB");
                    Thread.Sleep(300);
                    if (usbConectada)
                    {
                        enviaPacoteUSB();
                        fazPedido = (usb.statusTransmissao != USB.USBLib.StatusTransmissao.PACOTE_RECEBIDO);
                    }
                }

                if (fazPedido)
                {
                    if (maxTentativas > 1 && usbConectada)
                    {
                        // reconectar makes conectarUSB replace usb, so the following sends go
                        // through the new instance.
                        usb.reconectar();
                        if (numTentativas == 1)
                            Thread.Sleep(500);
                        else
                            Thread.Sleep(2000);
                    }
                    numTentativas++;
                }
            } while (fazPedido);
            return true;
        }

        /// <summary>
        /// Sends pacoteEnviar, waits for one reply and leaves the outcome in usb.statusTransmissao.
        /// EnviaDados returns at its first await, so the status is polled until the send task moves
        /// it off ENVIANDO_PACOTE.
        /// </summary>
        public void enviaPacoteUSB()
        {
            int timeout = 0;
            usb.EnviaDados(pacoteEnviar);

            while(usb.statusTransmissao == USB.USBLib.StatusTransmissao.ENVIANDO_PACOTE)
            {
                ;//aguarda timeout da thread de escrita terminar sem necessidade de classes de threading
            }

            if (usb.statusTransmissao == USB.USBLib.StatusTransmissao.ESCRITA_TIMEOUT) 
                log.Error("Erro no envio de pacote USB: Timeout");
            if (usb.statusTransmissao == USB.USBLib.StatusTransmissao.DISPOSITIVO_DESCONECTADO_ESCRITA)
                log.Error("Erro no envio de pacote USB: Dispositivo desconectado");
            if (usb.statusTransmissao == USB.USBLib.StatusTransmissao.PACOTE_ENVIADO)
            {

            }

            if (usb.statusTransmissao == USB.USBLib.StatusTransmissao.PACOTE_ENVIADO)
            {
                // Polls with 1 ms sleeps. After 1000 polls, at least one second, the wait ends as
                // LEITURA_TIMEOUT.
                while(usb.statusPacoteLeitura == USB.USBLib.StatusPacoteLeitura.AGUARDANDO)
                {
                    Thread.Sleep(1);
                    timeout++;
                    if (timeout > 1000)
                    {
                        log.Error("Erro no recebimento de pacote USB: timeout");
                        timeout = 0;
                        usb.statusTransmissao = USB.USBLib.StatusTransmissao.LEITURA_TIMEOUT;
                        break;
                    }
                }
                if (usb.statusPacoteLeitura == USB.USBLib.StatusPacoteLeitura.DISPOSITIVO_DESCONECTADO)
                {
                    usb.statusTransmissao = USB.USBLib.StatusTransmissao.DISPOSITIVO_DESCONECTADO_LEITURA;
                    log.Error("Erro no recebimento de pacote USB: Dispositivo desconectado");
                }
            }

            // Checked whatever the write outcome, so a report the reader thread has already
            // flagged is still copied. Byte 0 of inputReportBuffer is the report ID, so 64 bytes
            // are taken from offset 1. Resetting statusPacoteLeitura to AGUARDANDO lets the reader
            // thread start its next read.
            if(usb.statusPacoteLeitura == USB.USBLib.StatusPacoteLeitura.DISPONIVEL_LEITURA)
            { 
                Array.Copy(usb.inputReportBuffer, 1, pacoteRecebido, 0, 64);
                usb.statusTransmissao = USB.USBLib.StatusTransmissao.PACOTE_RECEBIDO;
                usb.statusPacoteLeitura = USB.USBLib.StatusPacoteLeitura.AGUARDANDO;
            }

        }

        /// <summary>
        /// Sends txt in 61-byte chunks. Each chunk goes in a 'b' packet with the chunk number in
        /// byte 2 and the data, zero-padded, in bytes 3 to 63. A final packet with byte 2 = 255
        /// ends the sequence. Each packet gets up to three requests, each with enviaPacote's own
        /// retries, and must be answered with ACK or false is returned. Example: 130 bytes give
        /// 130/61+1 = 3 chunks of 61, 61 and 8 bytes; 122 bytes also give 3, the last all zeros.
        /// </summary>
        public bool enviaConfiguracaoImpressaoEtiqueta(ConfigEnsaio ensaio, byte[] txt)
        {
            int k, stat;
            int quantPacotesTXT = txt.Length / 61 + 1;

            pacoteEnviar[0] = ensaio.testador;
            pacoteEnviar[1] = (byte)'b';
            
            
            for (byte sequencialPacote = 0; sequencialPacote < quantPacotesTXT; sequencialPacote++)
            {
                //preenche configuracao de impressao
                pacoteEnviar[2] = sequencialPacote;

                for (int i = 0; i < 61; i++)
                {
                    int j = i + 61 * sequencialPacote;
                    if (j < txt.Length)
                        pacoteEnviar[i + 3] = txt[j];
                    else
                        pacoteEnviar[i + 3] = 0;
                }

               
                k = 0;
                while (k < 3)
                {
                    
                    stat = solicitaRespostaEquipamento(3);
                    if (stat == TipoResposta.ACK)
                    {
                        break;
                    }
                    k++;
                }

                if (k >= 3)
                    return false;
            }

            // The end packet keeps the data bytes of the last chunk; only byte 2 changes.
            pacoteEnviar[2] = 255;
            k = 0;
            while (k < 3)
            {
                stat = solicitaRespostaEquipamento(3);
                if (stat == TipoResposta.ACK)
                {
                    break;
                }
                k++;
            }
            if (k >= 3)
                return false;
            return true;
        }

        
        /// <summary>
        /// Accepts a reply only if its byte 0 names the expected tester; a reply from another model
        /// counts as SEM_RESPOSTA.
        /// </summary>
        public int solicitaRespostaEquipamento(byte testador, int maxTentativas)
        {
            int stat = solicitaRespostaEquipamento(maxTentativas);
            if (stat != TipoResposta.SEM_RESPOSTA)
            {
                if (pacoteRecebido[0] == testador) 
                    return stat;
                else
                    return TipoResposta.SEM_RESPOSTA;
            }
            else
            {
                return TipoResposta.SEM_RESPOSTA;
            }
        }
        
        /// <summary>
        /// Any reply letter not listed, and any failed send, gives SEM_RESPOSTA.
        /// </summary>
        public int solicitaRespostaEquipamento(int maxTentativas)
        {
            if (enviaPacote(maxTentativas))
            {
                if (pacoteRecebido[1] == 'a') return TipoResposta.ACK;
                else if (pacoteRecebido[1] == 'r') return TipoResposta.RESULTADO_MEDIDA;
                else if (pacoteRecebido[1] == 'm') return TipoResposta.LEITURAS;
                else if (pacoteRecebido[1] == 'e')
                {
                    codErroRecebido = pacoteRecebido[2];
                    return TipoResposta.ERRO;
                }
                else if (pacoteRecebido[1] == 'p') return TipoResposta.RESULTADO_EEPROM;
                else if (pacoteRecebido[1] == 'j') return TipoResposta.QUANT_RESULTADO_EEPROM;
                else if (pacoteRecebido[1] == 'k') return TipoResposta.RELES_RESET;
                else if (pacoteRecebido[1] == 'w') return TipoResposta.SCANNER_RESET;
                else if (pacoteRecebido[1] == 'i') return TipoResposta.INTERROMPEU_MEDIDA;
                else if (pacoteRecebido[1] == 'v') return TipoResposta.VERSAO_NUM_SERIE;
                else if (pacoteRecebido[1] == 's') return TipoResposta.RESULTADO_A_ENVIAR;
                else return TipoResposta.SEM_RESPOSTA;
            }
            else return TipoResposta.SEM_RESPOSTA;
        }
        
        public int solicitaSaidaModoEscravo()
        {
            pacoteEnviar[0] = form1.testadorModelo;
            pacoteEnviar[1] = (byte)'o';
            return solicitaRespostaEquipamento(3);
        }

        public int solicitaVersaoNumSerie(ref byte modelo, ref int versao, ref int numSerie)
        {
            // QUALQUER lets whichever tester is attached answer, and its model code comes back in
            // byte 0.
            pacoteEnviar[0] = Testador.QUALQUER;
            pacoteEnviar[1] = (byte)'v';
            int resposta = solicitaRespostaEquipamento(3);
            if (resposta == TipoResposta.VERSAO_NUM_SERIE)
            {
                modelo = pacoteRecebido[0];
                // Bytes 2 to 4 are ASCII digits: '1','0','5' give 1*100 + 0*10 + 5 = 105. The
                // serial number is little-endian, so bytes 0x34, 0x12 give 0x1234 = 4660.
                versao = (pacoteRecebido[2] - 48) * 100 + (pacoteRecebido[3] - 48) * 10 + (pacoteRecebido[4] - 48);
                numSerie = pacoteRecebido[5] + (pacoteRecebido[6] << 8);
            }
            return resposta;
        }
        
        /// <summary>
        /// Byte 0 is the letter 'd' rather than a tester code, and the casts keep only the low 8
        /// bits of each value, so 300 becomes 44. The rx values are copied whatever the reply, so
        /// after a failed send they hold the previous reply.
        /// </summary>
        public void pacoteDebug(ushort tx1, ushort tx2, ref ushort rx0, ref ushort rx1, ref ushort rx2)
        {
            log.Information("Enviando pacote debug: d " + tx1.ToString() + tx2.ToString());
            pacoteEnviar[0] = (byte)'d';
            pacoteEnviar[1] = (byte)tx1;
            pacoteEnviar[2] = (byte)tx2;
            solicitaRespostaEquipamento(3);
            rx0 = pacoteRecebido[0];
            rx1 = pacoteRecebido[1];
            rx2 = pacoteRecebido[2];
        }

        public string pacoteEnviar2str()
        {
            string s;
            int k;

            // All 64 bytes are decoded with the system default encoding, then the first 20 are
            // listed as decimal numbers; pacoteRecebido2str lists only the first 10.
            s = System.Text.Encoding.Default.GetString(pacoteEnviar) + " -- ";
            for (k = 0; k < 20; k++)
            {
                s = s + pacoteEnviar[k].ToString() + " ";
            }
            return s;

        }

        public string pacoteRecebido2str()
        {
            string s;
            int k;

            s = System.Text.Encoding.Default.GetString(pacoteRecebido) + " -- ";
            for (k = 0; k < 10; k++)
            {
                s = s + pacoteRecebido[k].ToString() + " ";
            }
            return s;
        }

    }



}
