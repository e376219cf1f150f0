// Stand-in for the Office object model (host code, not project code): the charts' and shapes' part of the
// workbook's JSON document (one "Shapes" object per sheet; embedded charts are shapes of type msoChart).
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public static partial class WorkbookDocument
    {
        /// <summary>Reads the sheet's "shapes" (charts included).</summary>
        static partial void ReadSheetObjects(Worksheet sheet, JObject json)
        {
            ChartDocument.Load(sheet, json["shapes"]);
        }

        /// <summary>Writes the sheet's "shapes" (charts included) when it has any.</summary>
        static partial void WriteSheetObjects(Worksheet sheet, JObject json)
        {
            var shapes = ChartDocument.Save(sheet);
            if (shapes != null) json["shapes"] = shapes;
        }
    }

    /// <summary>Writes and reads a sheet's shapes and charts.</summary>
    internal static class ChartDocument
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter(), new FontConverter(), new BorderConverter() }
        });

        /// <summary>The sheet's shapes as JSON, or null when it has none.</summary>
        public static JToken Save(Worksheet sheet)
        {
            var shapes = sheet.Shapes;
            return shapes.Count == 0 ? null : JToken.FromObject(shapes, Serializer);
        }

        /// <summary>Replaces the sheet's shapes with those of the document (null: none).</summary>
        public static void Load(Worksheet sheet, JToken token)
        {
            var shapes = token == null || token.Type == JTokenType.Null ? new Shapes() : token.ToObject<Shapes>(Serializer);
            sheet.SetShapes(shapes);
        }

        /// <summary>A copy of a chart, not yet placed anywhere.</summary>
        public static Chart Clone(Chart chart)
        {
            var copy = JToken.FromObject(chart, Serializer).ToObject<Chart>(Serializer);
            copy.Relink();
            return copy;
        }

        /// <summary>A chart-part font as {Name, Size, Bold, Italic, Underline, Color}.</summary>
        private sealed class FontConverter : JsonConverter<Font>
        {
            public override void WriteJson(JsonWriter writer, Font value, JsonSerializer serializer)
            {
                new JObject
                {
                    ["Name"] = JToken.FromObject((object)value.Name),
                    ["Size"] = JToken.FromObject((object)value.Size),
                    ["Bold"] = JToken.FromObject((object)value.Bold),
                    ["Italic"] = JToken.FromObject((object)value.Italic),
                    ["Underline"] = JToken.FromObject((object)value.Underline),
                    ["Color"] = JToken.FromObject((object)value.Color)
                }.WriteTo(writer);
            }

            public override Font ReadJson(JsonReader reader, Type objectType, Font existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var o = JObject.Load(reader);
                var font = ChartFonts.New();
                if (o["Name"] != null) font.Name = (string)o["Name"];
                if (o["Size"] != null) font.Size = (double)o["Size"];
                if (o["Bold"] != null) font.Bold = (bool)o["Bold"];
                if (o["Italic"] != null) font.Italic = (bool)o["Italic"];
                if (o["Underline"] != null) font.Underline = (int)o["Underline"];
                if (o["Color"] != null) font.Color = (double)o["Color"];
                return font;
            }
        }

        /// <summary>A chart-part border (axis line) as {LineStyle, Weight, Color}.</summary>
        private sealed class BorderConverter : JsonConverter<Border>
        {
            public override void WriteJson(JsonWriter writer, Border value, JsonSerializer serializer)
            {
                new JObject
                {
                    ["LineStyle"] = JToken.FromObject((object)value.LineStyle),
                    ["Weight"] = JToken.FromObject((object)value.Weight),
                    ["Color"] = JToken.FromObject((object)value.Color)
                }.WriteTo(writer);
            }

            public override Border ReadJson(JsonReader reader, Type objectType, Border existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var o = JObject.Load(reader);
                var border = ChartFonts.NewBorder();
                if (o["Weight"] != null) border.Weight = (int)o["Weight"];
                if (o["Color"] != null) border.Color = (double)o["Color"];
                if (o["LineStyle"] != null) border.LineStyle = (int)o["LineStyle"];
                return border;
            }
        }
    }
}
