// Stand-in for the Office object model (host code, not project code): applying a chart template.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Chart
    {
        /// <summary>
        /// Applies a chart template: a chart in the stand-in's JSON form, whose chart type and
        /// title and legend flags this chart takes. The data stays.
        /// </summary>
        public void ApplyChartTemplate(string Filename)
        {
            if (!File.Exists(Filename)) throw new COMException("Could not find the chart template " + Filename + ".", unchecked((int)0x800A03EC));
            JObject template;
            try { template = JObject.Parse(File.ReadAllText(Filename)); }
            catch (Newtonsoft.Json.JsonException e) { throw new COMException("The chart template is not valid: " + e.Message, unchecked((int)0x800A03EC)); }
            if (template["ChartType"] != null)
                ChartType = (XlChartType)Enum.Parse(typeof(XlChartType), (string)template["ChartType"]);
            if (template["HasTitle"] != null) HasTitle = (bool)template["HasTitle"];
            if (template["HasLegend"] != null) HasLegend = (bool)template["HasLegend"];
        }
    }
}
