/*
 * Checks how Excel clipboard HTML becomes a DrawingML table and how that table round-trips through
 * the Windows clipboard. The first test calls the private CreateTable through reflection. It
 * inspects the resulting table: caller-supplied widths, row heights, spans and cascaded styles
 * must arrive as EMU attributes, cell properties and run properties. TryNormalizeHtml must refuse
 * input with no table. The clipboard test builds a CF_HTML payload by hand and lets
 * NormalizeClipboardHtmlForPpt rewrite it. It then reads the byte offsets back to confirm that the
 * new header points at the normalized fragment and that the plain-text format stays in place.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Velrinex.Core.Utilities;
using Xunit;

namespace Velrinex.Tests
{
    public class ClipboardHtmlNormalizerTests
    {
        /// <summary>
        /// DrawingML main namespace, under which the grid, row, cell and run elements are looked
        /// up.
        /// </summary>
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";

        // Shaped like Excel's own clipboard HTML: a style sheet of td and class rules, <col>s, and
        // cells with class, inline style, colspan/rowspan, align and rich-text <font class>.
        private const string ExcelHtml = @"<html xmlns:x=""urn:schemas-microsoft-com:office:excel"">
<head>
<meta http-equiv=Content-Type content=""text/html; charset=utf-8"">
<style>
<!--table
	{mso-displayed-decimal-separator:""\."";}
tr
	{mso-height-source:auto;}
td
	{color:black;
	font-size:11.0pt;
	font-weight:400;
	font-family:Calibri, sans-serif;
	text-align:general;
	vertical-align:bottom;
	border:none;}
.xl65
	{font-weight:700;
	font-family:""Arial Narrow"", sans-serif;
	text-align:center;
	vertical-align:middle;
	border:.5pt solid windowtext;
	background:#FFC000;}
.xl66
	{mso-number-format:""\#\,\#\#0"";
	border:.5pt solid windowtext;}
.font5
	{color:red;
	font-style:italic;}
-->
</style>
</head>
<body>
<table border=0 cellpadding=0 cellspacing=0 width=184 style='border-collapse:
 collapse;width:138pt'>
<!--StartFragment-->
 <col width=64 style='width:48pt'>
 <col width=80 style='width:60pt'>
 <col width=40 style='width:30pt'>
 <tr height=20 style='height:15.0pt'>
  <td colspan=2 height=20 class=xl65 width=144 style='height:15.0pt;width:108pt'>Région</td>
  <td rowspan=2 class=xl65 width=40 style='width:30pt'>Q1</td>
 </tr>
 <tr height=30 style='height:22.5pt'>
  <td height=30 class=xl66 align=right style='height:22.5pt;border-top:none' x:num>1,234</td>
  <td class=xl66 style='border-top:none;border-left:none'>a <font class=""font5"">b</font></td>
 </tr>
<!--EndFragment-->
</table>
</body>
</html>";

        /// <summary>
        /// Column widths in points, used in place of the &lt;col&gt; widths: at 12700 EMU per
        /// point, 50 becomes 635000, 70 becomes 889000 and 25 becomes 317500.
        /// </summary>
        private static readonly double[] Widths = { 50, 70, 25 };

        [Fact]
        public void ExcelHtml_ReachesNativeTableWithInlinedStylesAndWidths()
        {
            var createTable = typeof(NativeTableClipboard).GetMethod("CreateTable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var tbl = (XElement)createTable.Invoke(null, new object[] { ExcelHtml, Widths, 2 });

            Assert.Equal(new[] { "635000", "889000", "317500" }, tbl.Descendants(A + "gridCol").Select(g => (string)g.Attribute("w")));
            var rows = tbl.Elements(A + "tr").ToList();
            // Row heights come from the tr styles: 15.0pt * 12700 = 190500 and 22.5pt * 12700 =
            // 285750.
            Assert.Equal(new[] { "190500", "285750" }, rows.Select(r => (string)r.Attribute("h")));
            var top = rows[0].Elements(A + "tc").ToList();
            var bottom = rows[1].Elements(A + "tc").ToList();
            // colspan=2 becomes gridSpan on the first cell, and the covered cell still takes a tc
            // slot, so Q1 is top[2].
            Assert.Equal("2", (string)top[0].Attribute("gridSpan"));
            Assert.Equal("2", (string)top[2].Attribute("rowSpan"));
            // The bottom row has only two td elements, yet it gets a third tc marked vMerge to
            // fill the grid slot under the rowspan cell.
            Assert.Equal("1", (string)bottom[2].Attribute("vMerge"));
            // Class .xl65 over the td rule: bold Arial Narrow, centred, filled, bordered.
            var header = top[0].Descendants(A + "rPr").Single();
            Assert.Equal("1", (string)header.Attribute("b"));
            Assert.Equal("Arial Narrow", (string)header.Element(A + "latin").Attribute("typeface"));
            Assert.Equal("ctr", (string)top[0].Descendants(A + "pPr").Single().Attribute("algn"));
            Assert.Equal("FFC000", (string)top[0].Element(A + "tcPr").Element(A + "solidFill").Element(A + "srgbClr").Attribute("val"));
            // Inline border-top:none beats the class border; Excel's align=right survives "general".
            var number = bottom[0].Element(A + "tcPr");
            Assert.NotNull(number.Element(A + "lnT").Element(A + "noFill"));
            // The class's .5pt border becomes 0.5 * 12700 = 6350 EMU on the sides not cleared
            // inline.
            Assert.Equal("6350", (string)number.Element(A + "lnB").Attribute("w"));
            Assert.Equal("r", (string)bottom[0].Descendants(A + "pPr").Single().Attribute("algn"));
            // Rich text: <font class=font5> becomes a red italic run.
            var run = bottom[1].Descendants(A + "r").Single(r => (string)r.Element(A + "t") == "b").Element(A + "rPr");
            Assert.Equal("1", (string)run.Attribute("i"));
            Assert.Equal("FF0000", (string)run.Element(A + "solidFill").Element(A + "srgbClr").Attribute("val"));
        }

        [Fact]
        public void TryNormalizeHtml_IsFalseWithoutATable()
        {
            string normalized;
            Assert.False(ClipboardHtmlNormalizer.TryNormalizeHtml("<html><body><p>Plain text</p></body></html>", Widths, out normalized));
            // The out value is null when the result is false.
            Assert.Null(normalized);
            // Null HTML is refused too, rather than throwing.
            Assert.False(ClipboardHtmlNormalizer.TryNormalizeHtml(null, Widths, out normalized));
        }

        [Fact]
        public void ClipboardHtml_RoundTripsThroughCfHtmlOffsets()
        {
            Exception failure = null;
            // The clipboard needs an STA thread, so the body runs on its own thread. Any failure
            // is caught and rethrown after Join, where xUnit can report it.
            var thread = new Thread(() =>
            {
                try
                {
                    // Excel's CF_HTML: offsets count UTF-8 bytes, which "é" makes differ from chars.
                    const string head = "Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
                    // D10 pads every offset to ten digits, so formatting zeros gives the header's
                    // final length. The header is ASCII, so that length is also its byte count.
                    int startHtml = string.Format(head, 0, 0, 0, 0).Length;
                    // Offsets count UTF-8 bytes. The 20 added is the length of the StartFragment
                    // marker, so the fragment starts just after it and ends just before the
                    // EndFragment marker.
                    int startFragment = startHtml + Encoding.UTF8.GetByteCount(ExcelHtml.Substring(0, ExcelHtml.IndexOf("<!--StartFragment-->") + 20));
                    int endFragment = startHtml + Encoding.UTF8.GetByteCount(ExcelHtml.Substring(0, ExcelHtml.IndexOf("<!--EndFragment-->")));
                    var data = new DataObject();
                    // EndHTML is the header length plus the UTF-8 byte count of the whole
                    // document.
                    data.SetData("HTML Format", string.Format(head, startHtml, startHtml + Encoding.UTF8.GetByteCount(ExcelHtml), startFragment, endFragment) + ExcelHtml);
                    // A plain-text format stored alongside the HTML, checked at the end to show
                    // that normalizing keeps other formats.
                    data.SetData(DataFormats.UnicodeText, "Region\tQ1");
                    Clipboard.SetDataObject(data, true);
                    // Reading returns the HTML between StartHTML and EndHTML, which here is the
                    // whole ExcelHtml.
                    Assert.Equal(ExcelHtml, ClipboardHtmlNormalizer.ReadClipboardHtml());

                    ClipboardHtmlNormalizer.NormalizeClipboardHtmlForPpt(Widths);

                    string expected;
                    // The expected fragment is what TryNormalizeHtml makes of the same input with
                    // the same widths.
                    Assert.True(ClipboardHtmlNormalizer.TryNormalizeHtml(ExcelHtml, Widths, out expected));
                    // Re-encoded to UTF-8 so that the byte offsets in the new header can index it
                    // directly.
                    byte[] raw = Encoding.UTF8.GetBytes((string)Clipboard.GetData("HTML Format"));
                    // Reads a named offset from the first 200 bytes, which hold the ASCII header.
                    Func<string, int> offset = name => int.Parse(System.Text.RegularExpressions.Regex.Match(Encoding.ASCII.GetString(raw, 0, 200), name + @":(\d+)").Groups[1].Value);
                    Assert.Equal(expected, Encoding.UTF8.GetString(raw, offset("StartFragment"), offset("EndFragment") - offset("StartFragment")));
                    string document = Encoding.UTF8.GetString(raw, offset("StartHTML"), offset("EndHTML") - offset("StartHTML"));
                    // The rewritten document wraps the fragment in a bare html element.
                    Assert.StartsWith("<html>", document);
                    Assert.EndsWith("</html>", document);
                    Assert.Equal(document, ClipboardHtmlNormalizer.ReadClipboardHtml());
                    Assert.Equal("Region\tQ1", Clipboard.GetText());
                }
                catch (Exception e) { failure = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception("Clipboard round trip failed", failure);
        }
    }
}
