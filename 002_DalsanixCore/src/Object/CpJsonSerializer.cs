/*
 * Wraps System.Text.Json with one shared options instance that also serializes public fields,
 * leaves non-ASCII text unescaped, indents output and sends every double through a custom
 * converter. The Serialize overloads and Deserialize log any failure through CpLog and rethrow it
 * as JsonSerializationException with the original as inner exception, so callers catch one
 * exception type. Deserialize also treats an empty string as an empty object and rejects a null
 * result.
 */
using Dalsanix.Core.Exceptions;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
namespace Dalsanix.Core.Object;
/// <summary>
/// CpObject用のJsonSerializerOptions
/// </summary>
public static class CpJsonSerializer
{
    private static readonly JsonSerializerOptions _serializerOptions =  new()
    {
        // フィールド
        IncludeFields = true,

        // 日本語をUnicodeエスケープしない(\uXXXXの形式にならない
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,

        // インデント有効化
        WriteIndented = true,

        Converters = { new JsonConverterDouble() },
    };
    public class JsonConverterDouble : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Quoted values are accepted so that the NaN and infinity strings written by Write
            // read back. Any other string goes through double.Parse with invariant culture, which
            // throws on non-numeric text.
            if (reader.TokenType == JsonTokenType.String)
            {
                var s = reader.GetString();
                return s switch
                {
                    "NaN" => double.NaN,
                    "Infinity" => double.PositiveInfinity,
                    "-Infinity" => double.NegativeInfinity,
                    _ => double.Parse(s ?? "0", System.Globalization.CultureInfo.InvariantCulture)
                };
            }
            return reader.GetDouble();
        }
    
        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            // JSON has no literal for NaN or infinity, so their invariant text, "NaN", "Infinity"
            // or "-Infinity", is written as a string.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                writer.WriteStringValue(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                // 通常の数値として書くが、桁数を制限し、有効数字を優先する
                string s = value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                
                // 数値として再パース可能かチェック（精度限界を超えた場合などの保険）
                if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed) && parsed == value)
                {
                    // For example, 0.5 formats as "0.5", parses back equal and is written raw.
                    // 0.123456 formats as "0.1235", which is not equal, so the else branch writes
                    // the full value.
                    writer.WriteRawValue(s);
                }
                else
                {
                    // ラウンドトリップできない場合は通常の数値書き込み（最大精度）
                    writer.WriteNumberValue(value);
                }
            }
        }
    }
    private static JsonSerializerOptions SerializerOptions => _serializerOptions;

    /// <summary>
    /// C#オブジェクトをシリアライズします
    /// </summary>
    public static string Serialize<T>(T src)
    {
        try
        {
            return JsonSerializer.Serialize(src, SerializerOptions);
        }
        catch (Exception ex)
        {
            CpLog.Err($"[CpJsonSerializer]Exception:{ex.Message}",ex);
            throw new JsonSerializationException($"Failed to serialize object: {src}", ex);
        }
    }
    /// <summary>
    /// C#オブジェクトをシリアライズします
    /// </summary>
    public static string Serialize(object obj,Type type)
    {
        try
        {
            // Serializes by the given type rather than a compile-time T, so an object held through
            // a base reference still writes its own members. JsonObject.ToJson passes GetType()
            // here.
            return JsonSerializer.Serialize(obj,type, SerializerOptions);
        }
        catch (Exception ex)
        {
            CpLog.Err($"[CpJsonSerializer]Exception:{ex.Message}",ex);
            throw new JsonSerializationException($"Failed to serialize object: {obj}", ex);
        }
    }
    /// <summary>
    /// 与えられたjson文字列をデシリアライズして、T型のオブジェクトを生成します
    /// </summary>
    public static T Deserialize<T>(string json)  
    {
        // An empty string becomes "{}", so T is built with default members instead of failing. A
        // null json would throw NullReferenceException at Length before the try block.
        if (json.Length == 0) json = "{}";
        T? deserialized;
        try
        {
            deserialized = JsonSerializer.Deserialize<T>(json, SerializerOptions);
        }
        catch (Exception ex)
        {
            CpLog.Err($"[CpJsonSerializer]Exception:{ex.Message}",ex);
            CpLog.Err($"[JSON]{json}");
            throw new JsonSerializationException($"Failed to deserialize json: {json}", ex);
        }
        // A JSON "null" document deserializes to null without an exception, so it is rejected here
        // with no inner exception.
        if (deserialized is null)
        {
            throw new JsonSerializationException($"Failed to deserialize json: {json}");
        }
        return deserialized;
    }
}
