/*
 * Holds the data model for a test run and the code tables it shares with the device code.
 * ConfigEnsaio groups one configuration object per test type, and each holds an array of
 * measurement settings derived from ConfigMedida. ConfigMedida.extraiXML reads the common fields
 * of one measurement from an XmlDocument through the Utils helpers. The static classes map integer
 * or single-byte codes to names: Testador gives the byte sent as byte 0 of each packet, and
 * TipoResposta the codes returned by Comunicacao.solicitaRespostaEquipamento. Utils also tests
 * whether a directory accepts new files.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace CONTROLADOR
{
    /// <summary>
    /// Only gravacaoResultados is created by the constructor; the five per-type configurations
    /// start null and the ordem fields start at 0.
    /// </summary>
    public class ConfigEnsaio
    {
        /// <summary>
        /// A code from Testador; Comunicacao.enviaConfiguracaoImpressaoEtiqueta sends it as byte 0
        /// of each packet.
        /// </summary>
        public byte testador;
        public byte ordemHP = 0;
        public byte ordemGB = 0;
        public byte ordemLC = 0;
        public byte ordemIR = 0;
        public byte ordemTF = 0;
        public ConfigHP configHP;
        public ConfigGB configGB;
        public ConfigLC configLC;
        public ConfigIR configIR;
        public ConfigTF configTF;
        public GravacaoResultados gravacaoResultados;

        public String arquivo;
        public string tipo;
        public int tipoEquipamentos;
        public bool opcaoRefazerReprovadas, opcaoAbrirIDAuto;
        public bool scanner;
        public string equipSobTestePA, equipSobTesteClasseProt, equipSobTesteRede;

        public ConfigEnsaio() { 
            gravacaoResultados = new GravacaoResultados();
        }
    };

    /// <summary>
    /// num_medidas is stored apart from the medidas array, so code that fills one must set the
    /// other to match; the same holds in the other Config classes.
    /// </summary>
    public class ConfigHP
    {
        public int num_medidas;
        public ConfigMedidaHP[] medidas;

        public ConfigHP() { }

    };

    public class ConfigGB
    {
        public int num_medidas;
        public ConfigMedidaGB[] medidas;

        public ConfigGB() { }
    };

    public class ConfigIR
    {
        public int num_medidas;
        public ConfigMedidaIR[] medidas;

        public ConfigIR() { }
    };

    public class ConfigLC
    {
        public int num_medidas;
        public int valimMax, valimMin;
        public bool temModTrif;
        public ConfigMedidaLC[] medidas;

        public ConfigLC() { }
    };

    public class ConfigTF
    {
        public int num_medidas;

        /// <summary>
        /// Defaults to control by power; the other value defined in TFFormaControle is CORRENTE.
        /// </summary>
        public int formaControle = TFFormaControle.POTENCIA;

        public ConfigMedidaTF[] medidas;

        public ConfigTF() { }
    };




    /// <summary>
    /// Fields common to every measurement type; each subclass adds the limits and timings of its
    /// own test.
    /// </summary>
    public class ConfigMedida
    {
        public bool inicio;
        public string instrucao;
        public string imagem;
        public string observacao;
        public byte[] scanner;

        /// <summary>
        /// Eight slots, matching the scanner0 to scanner7 elements that extraiXML reads.
        /// </summary>
        public ConfigMedida() {
            scanner = new byte[8];
        }

        /// <summary>
        /// Reads each child path under the index-th occurrence of node. Absent paths fall back to
        /// defaults, and text that does not parse makes the Convert call throw.
        /// </summary>
        public void extraiXML(XmlDocument doc, string node, int index)
        {
            // The child paths are read under that one occurrence, so a child that an earlier
            // occurrence lacks does not shift the later ones.
            node = "(" + node + ")[" + (index + 1).ToString() + "]";
            // XPath positions count from 1, so node "//x" with index 2 becomes "(//x)[3]", the
            // third x in the document. Each child path then takes its first match inside that
            // element, which is why index is reset to 0.
            index = 0;
            inicio = Utils.XMLextraiBool(doc, node + "/inicioAuto", index, false);
            instrucao = Utils.XMLextraiString(doc, node + "/instrucao", index, "");
            imagem = Utils.XMLextraiString(doc, node + "/imagem", index, "");
            observacao = Utils.XMLextraiString(doc, node + "/observacao", index, "");
            // A missing scannerN element leaves 0 in that slot; text outside 0 to 255 makes
            // Convert.ToByte throw.
            for (int i = 0; i < 8; i++)
                scanner[i] = Utils.XMLextraiByte(doc, node + "/scanner" + i.ToString(), index, 0);
        }


    }

    public class ConfigMedidaIR : ConfigMedida
    {
        public int tipo;
        public int tempo;
        public uint r_max;
        public uint r_min;
        public int tensao;

        public ConfigMedidaIR()
        {

        }
    }

    public class ConfigMedidaHP : ConfigMedida
    {

        public int v;
        public int vI;
        public int vF;
        public int vMin;
        public int vMax;
        public double iMin;
        public double iMax;
        public int freq;
        public int tempo;
        public int tempoS;
        public int tempoD;

        public ConfigMedidaHP()
        {

        }
    }

    public class ConfigMedidaGB : ConfigMedida
    {
        public double i;
        public int r_max;
        public int r_min;
        public int freq;
        public int tempo;

        public ConfigMedidaGB()
        {

        }
    }

    public class ConfigMedidaLC : ConfigMedida
    {
        public bool S1;
        public bool S5;
        public bool S7;
        public bool S9;
        public bool S10;
        public bool S12;
        public bool S13;
        public int DMT1;
        public int DMT2;
        public decimal CAmax, CCmax;
        public decimal CAmin, CCmin;
        public bool SF1;
        public bool SF2;
        public bool SF3;
        public int metodo;
        public int local;
        public int i_max;
        public int i_min;
        public int tempo1;
        public int tempo2;
        public ConfigMedidaLC()
        {

        }
    }

    internal static class DMTnomes
    {
        /// <summary>
        /// Each label is exactly four characters, padded with spaces where shorter.
        /// </summary>
        public static readonly string[] strDMT1 = { "T1  ", "Bdm1", "V110" };
        public static readonly string[] strDMT2 = { "T2  ", "Bdm2" };

    }

    internal static class LCMetodo
    {
        public const int DIRETO = 0;
        public const int ALTERNATIVO = 1;
        public const int NDTD = 2;
        public const int NDTL = 3;
        public const int NLTD = 4;
        public const int NLTL = 5;

        /// <summary>
        /// Names follow the constants in order, so toString[NDTL] is "NDTL"; a new method needs a
        /// constant and a name at the same position.
        /// </summary>
        public static string[] toString = { "Direto", "Alternativo", "NDTD", "NDTL", "NLTD", "NLTL" };
    }

    internal static class LCLocal
    {
        public const int EQUIPAMENTO = 0;
        public const int PARTE_APLICADA = 1;
        public const int TERRA = 2;
        public const int TOQUE = 3;
        public const int PACIENTE = 4;
        public const int AUXILIAR = 5;
        public const int PACIENTEV110 = 6;
        /// <summary>
        /// Seven names, indexed by the constant values 0 to 6.
        /// </summary>
        public static string[] toString = { "Equipamento", "Parte aplicada", "Terra", "Toque", "Paciente", "Auxiliar", "Pac. V externa" };
    }

    internal static class IRTipo
    {
        public const int F_N_PARA_GAB = 0;
        public const int F_N_PARA_PA = 1;
        public const int PAF_PARA_GAB = 2;
    }

    internal static class TFFormaControle
    {
        public const int POTENCIA = 0;
        public const int CORRENTE = 1;
    }

    public class ConfigMedidaTF : ConfigMedida
    {
        public int tempo;
        public double v_max;
        public double v_min;
        public double i_max;
        public double i_min;
        public int p_max;
        public int p_min;
        public int limite_v;
        public double limite_pi;
        public int tomada;
        public int pap_min;
        public int pap_max;
        public int pat_min;
        public int pat_max;
        public double fp_min;
        public double fp_max;
       
        public ConfigMedidaTF()
        {
            
        }
    }

    public class GravacaoResultados
    {
        public String arquivoResultados;
        public String diretorioResultados;
        public String modeloExcel;
        public int opcaoGravacao;
        public String referencia;

        public bool PDFmostraConfig;
        public bool PDFmostraInstru;
        public bool PDFmostraResponsavel;
        public bool PDFImprime;
        
        public bool excelAbre;
        public bool excelPDF;
        public string excelImpressora;
        public bool tipoNome;
        public bool dataHoraNome;
    }





    /// <summary>
    /// Each code is one ASCII letter or digit placed in byte 0 of a packet. QUALQUER asks any
    /// attached tester to answer.
    /// </summary>
    public static class Testador
    {
        public const Byte LGI2000 = (Byte)'i';
        public const Byte HGI7000 = (Byte)'h';
        public const Byte HP7100 = (Byte)'p';
        public const Byte GBT7200 = (Byte)'g';
        public const Byte LCT7300 = (Byte)'l';
        public const Byte HG371 = (Byte)'3';
        public const Byte HG371TF371 = (Byte)'t';
        public const Byte QUALQUER = (Byte)'q';
        public const Byte HGF148 = (Byte)'8';
        public const Byte LGI3000 = (Byte)'6';
        /// <summary>
        /// Unknown codes, QUALQUER included, give an empty string.
        /// </summary>
        public static string NomeTestador(Byte testador)
        {
            if (testador == LGI2000) return "LGI2000";
            else if (testador == LGI3000) return "LGI3000";
            else if (testador == HGI7000) return "HGI7000";
            else if (testador == HP7100) return "HP7100";
            else if (testador == GBT7200) return "GBT7200";
            else if (testador == LCT7300) return "LCT7300";
            else if (testador == HG371) return "HG371";
            else if (testador == HG371TF371) return "HG371+TF371";
            else if (testador == HGF148) return "HGF148";
            else return "";
        }
    }


    public static class Utils
    {

        /// <summary>
        /// Each XMLextrai helper returns vdefault when no node matches the path, and otherwise
        /// converts the text of the index-th match. Convert.ToInt16 throws on text that is not an
        /// integer or lies outside -32768 to 32767, for example "40000".
        /// </summary>
        public static Int16 XMLextraiInt(XmlDocument doc, string node, int index, Int16 vdefault)
        {
            if (doc.SelectSingleNode(node) != null)
            {
                return Convert.ToInt16(doc.SelectNodes(node)[index].InnerText);
            }
            else
            {
                return vdefault;
            }
        }

        public static UInt32 XMLextraiUInt(XmlDocument doc, string node, int index, UInt32 vdefault)
        {
            if (doc.SelectSingleNode(node) != null)
            {
                return Convert.ToUInt32(doc.SelectNodes(node)[index].InnerText);
            }
            else
            {
                return vdefault;
            }
        }

        public static Byte XMLextraiByte(XmlDocument doc, string node, int index, Byte vdefault)
        {
            if (doc.SelectSingleNode(node) != null)
            {
                return Convert.ToByte(doc.SelectNodes(node)[index].InnerText);
            }
            else
            {
                return vdefault;
            }
        }

        public static double XMLextraiDouble(XmlDocument doc, string node, int index, double vdefault)
        {
            if (doc.SelectSingleNode(node) != null)
            {
                return Convert.ToDouble(doc.SelectNodes(node)[index].InnerText);
            }
            else
            {
                return vdefault;
            }
        }
        public static string XMLextraiString(XmlDocument doc, string node, int index, string vdefault)
        {
            if (doc.SelectSingleNode(node) != null)
            {
                return doc.SelectNodes(node)[index].InnerText;
            }
            else
            {
                return vdefault;
            }
        }
        /// <summary>
        /// Convert.ToBoolean accepts only "true" or "false", in any case; "1" or "0" throws
        /// FormatException.
        /// </summary>
        public static bool XMLextraiBool(XmlDocument doc, string node, int index, bool vdefault)
        {
            if (doc.SelectSingleNode(node) != null)
            {
                return Convert.ToBoolean(doc.SelectNodes(node)[index].InnerText);
            }
            else
            {
                return vdefault;
            }
        }

        /// <summary>
        /// Creates a file with a random name, a 1-byte buffer and DeleteOnClose, so the file
        /// disappears when the using block disposes it. Any exception, such as a missing directory
        /// or denied access, yields false.
        /// </summary>
        public static bool IsDirectoryWritable(string dirPath)
        {
            try
            { 
                using (System.IO.File.Create(System.IO.Path.Combine(dirPath, System.IO.Path.GetRandomFileName()), 1, System.IO.FileOptions.DeleteOnClose)) { }
                    return true;
            }
            catch
            { 
                return false;
            }
        }
    }

    public static class Constantes
    {
        public const int IR_RMAX_MAX = 5000000;
    }

    public static class TipoOpcaoGravacao
    {
        public const Int32 TXT_ID = 1;
        public const Int32 PDF_ID = 2;
        public const Int32 CSV_ID = 3;
        public const Int32 TXT_UNICO = 4;
        public const Int32 CSV_UNICO = 5;
        public const Int32 EXCEL_ID = 6;
    }

    /// <summary>
    /// Each value matches one reply letter in byte 1, as mapped in
    /// Comunicacao.solicitaRespostaEquipamento; 10 has no constant.
    /// </summary>
    public static class TipoResposta
    {
        public const int SEM_RESPOSTA = 0;
        public const int ACK = 1;
        public const int ERRO = 2;
        public const int RESULTADO_EEPROM = 3;
        public const int QUANT_RESULTADO_EEPROM = 4;
        public const int RESULTADO_MEDIDA = 5;
        public const int LEITURAS = 6;
        public const int RELES_RESET = 7;
        public const int INTERROMPEU_MEDIDA = 8;
        public const int VERSAO_NUM_SERIE = 9;
        public const int RESULTADO_A_ENVIAR = 11;
        public const int SCANNER_RESET = 12;
    }

}
