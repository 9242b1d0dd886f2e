using VelneMex.Controles;
using Xunit;

namespace TorleLio.Tests
{
    public class RtfToHtmlTests
    {
        private const string Cabecera = @"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\fnil Segoe UI;}}{\colortbl ;\red255\green0\blue0;}";

        [Fact]
        public void EditorRtfBecomesHtml()
        {
            string html = RtfToHtml.ConvertRtfToHtml(Cabecera + @"\f0\fs24 Hola \b alumno\b0 \cf1 rojo\cf0\par Cita \u241? \'e1\line fin\par}");
            Assert.DoesNotContain("Segoe", html);
            Assert.Contains("alumno", html);
            Assert.Contains("<b>", html);
            Assert.Contains("color:#ff0000", html);
            Assert.Contains("ñ", html);
            Assert.Contains("á", html);
            Assert.Contains("<br", html);
            Assert.Equal(string.Empty, RtfToHtml.ConvertRtfToHtml(null));
            Assert.Contains("&lt;b&gt;", RtfToHtml.ConvertRtfToHtml("a <b> b"));
        }
    }
}
