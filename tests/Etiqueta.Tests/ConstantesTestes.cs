/*
 * xUnit tests check how ConfigMedida and Utils read values from XML by path and occurrence index,
 * using defaults when a node is absent, how Utils.IsDirectoryWritable probes a folder, and how
 * Testador.NomeTestador maps codes to names.
 */
using System;
using System.IO;
using System.Xml;
using CONTROLADOR;
using Xunit;

namespace Etiqueta.Tests
{
    public class ConstantesTestes
    {
        /// <summary>
        /// Malformed markup would throw from LoadXml, so each test's XML must be well formed.
        /// </summary>
        private static XmlDocument Documento(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        [Fact]
        public void ExtraiXMLLeAOcorrenciaDoIndiceEOPadraoDoQueFalta()
        {
            XmlDocument doc = Documento("<ensaio>"
                + "<medida><inicioAuto>false</inicioAuto><instrucao>a</instrucao><scanner0>1</scanner0><scanner7>2</scanner7></medida>"
                + "<medida><inicioAuto>true</inicioAuto><instrucao>b</instrucao><scanner0>3</scanner0><scanner7>9</scanner7></medida>"
                + "</ensaio>");
            var medida = new ConfigMedida();
            // Index 1 selects the second medida, so inicioAuto is true, instrucao "b", and the
            // absent imagem stays empty.
            medida.extraiXML(doc, "ensaio/medida", 1);
            Assert.True(medida.inicio);
            Assert.Equal("b", medida.instrucao);
            Assert.Equal("", medida.imagem);
            // scanner0 gives the first byte (3) and scanner7 the last (9); the absent scanner1 to
            // scanner6 read as 0.
            Assert.Equal(new byte[] { 3, 0, 0, 0, 0, 0, 0, 9 }, medida.scanner);
            Assert.Equal(9, Utils.XMLextraiInt(doc, "ensaio/medida/scanner7", 1, 0));
            Assert.Equal(3u, Utils.XMLextraiUInt(doc, "ensaio/medida/scanner0", 1, 0));
            Assert.Equal(4.5, Utils.XMLextraiDouble(doc, "ensaio/tensao", 1, 4.5));
        }

        [Fact]
        public void ExtraiXMLLancaComTextoInvalidoOuIndiceAlemDasOcorrencias()
        {
            XmlDocument doc = Documento("<medida><inicioAuto>talvez</inicioAuto><instrucao>a</instrucao></medida>");
            // "talvez" does not parse as a boolean, so the read throws FormatException.
            Assert.Throws<FormatException>(() => new ConfigMedida().extraiXML(doc, "medida", 0));
            // Only one medida exists, so index 1 is past the last occurrence and the read throws.
            Assert.Throws<NullReferenceException>(() => Utils.XMLextraiString(doc, "medida/instrucao", 1, ""));
        }

        [Fact]
        public void IsDirectoryWritableDeixaAPastaVaziaEFalhaSemPasta()
        {
            string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The probe must leave the folder empty, as the next assertion checks.
            Assert.True(Utils.IsDirectoryWritable(pasta));
            Assert.Empty(Directory.GetFileSystemEntries(pasta));
            Directory.Delete(pasta);
            Assert.False(Utils.IsDirectoryWritable(pasta));
        }

        [Fact]
        public void NomeTestadorVazioParaQualquerEDesconhecido()
        {
            Assert.Equal("HG371+TF371", Testador.NomeTestador(Testador.HG371TF371));
            // QUALQUER and an unknown code such as 'z' both give an empty name.
            Assert.Equal("", Testador.NomeTestador(Testador.QUALQUER));
            Assert.Equal("", Testador.NomeTestador((byte)'z'));
        }
    }
}
