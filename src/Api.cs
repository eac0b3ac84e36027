/*
 * Static REST client that builds JSON requests against a configurable base address and returns
 * each response body as a detached JsonElement. Login stores the returned token and name in shared
 * static fields, and Req attaches that token to every later request. The extension helpers read
 * fields from responses without throwing, returning defaults such as false, null, 0 or "" when the
 * value is absent or not an object. A separate IP lookup gives an approximate location with a
 * fixed fallback.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace talbera;

/// <summary>Cliente REST del servidor.</summary>
public static class Api
{
    /// <summary>
    /// Read once when the type initializes; endpoints are appended after a "/", so the value should
    /// not end with one.
    /// </summary>
    public static readonly string Base = Environment.GetEnvironmentVariable("TALBERA_API") ?? "https://zalvitro.com/api";
    /// <summary>
    /// A single shared client serves every call; a timeout or network failure propagates as an
    /// exception from Send.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Static and shared across the whole app; until Login succeeds, requests carry no token
    /// header.
    /// </summary>
    public static string? Token;
    public static string? Nombre;

    private static HttpRequestMessage Req(HttpMethod m, string ep, object? body = null)
    {
        var r = new HttpRequestMessage(m, Base + "/" + ep);
        r.Headers.UserAgent.ParseAdd("Zalvitro-Win/1.0");
        if (Token != null) r.Headers.Add("X-Zalvitro-Token", Token);
        if (body != null) r.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return r;
    }

    /// <summary>
    /// The HTTP status code is ignored, so error bodies are parsed like any other, and a body that
    /// is not JSON throws.
    /// </summary>
    private static async Task<JsonElement> Send(HttpMethod m, string ep, object? body = null)
    {
        var resp = await _http.SendAsync(Req(m, ep, body));
        var txt = await resp.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(txt);
        // Clone is needed because the document is disposed on return and its root element would
        // otherwise become unusable.
        return doc.RootElement.Clone();
    }

    public static Task<JsonElement> Post(string ep, object body) => Send(HttpMethod.Post, ep, body);
    public static Task<JsonElement> Get(string ep) => Send(HttpMethod.Get, ep);

    public static async Task<JsonElement> Login(string email, string clave)
    {
        var j = await Post("login.php", new { email, clave });
        // The token is stored only when "ok" is JSON true; GetBoolean throws if "ok" holds a
        // non-boolean value.
        if (j.TryGetProperty("ok", out var o) && o.GetBoolean())
        {
            Token = j.GetProperty("token").GetString();
            // The name falls back to the email when the response has no "nombre" field.
            Nombre = j.TryGetProperty("nombre", out var n) ? n.GetString() : email;
        }
        return j;
    }

    public static Task<JsonElement> Registro(string email, string clave, string nombre) =>
        Post("registro.php", new { email, clave, nombre });

    public static Task<JsonElement> Perfil() => Get("perfil.php");
    public static Task<JsonElement> GuardarPerfil(object p) => Post("perfil.php", p);

    /// <summary>
    /// The duration travels under the key "dur_seg" because the server expects snake_case names.
    /// </summary>
    public static Task<JsonElement> Dosis(double lat, double lon, string actividad, int durSeg) =>
        Post("dosis.php", new { lat, lon, actividad, dur_seg = durSeg });

    public static Task<JsonElement> EstacionesCerca(double lat, double lon, int radioKm = 75) =>
        Post("estaciones_cerca.php", new { lat, lon, radio_km = radioKm });

    public static Task<JsonElement> Historial() => Get("historial.php");

    /// <summary>Ubicación por IP como aproximación.</summary>
    public static async Task<(double lat, double lon, string city)> UbicacionPorIp()
    {
        try
        {
            // Any failure, whether network, parsing, a missing field or a non-success status, ends
            // at the fallback below.
            var txt = await _http.GetStringAsync("http://ip-api.com/json/?fields=status,lat,lon,city");
            using var doc = JsonDocument.Parse(txt);
            var r = doc.RootElement;
            if (r.GetProperty("status").GetString() == "success")
                return (r.GetProperty("lat").GetDouble(), r.GetProperty("lon").GetDouble(),
                        r.TryGetProperty("city", out var c) ? c.GetString() ?? "" : "");
        }
        catch { }
        return (39.4699, -0.3763, "València");  // fallback por defecto
    }

    /// <summary>
    /// Only a literal true counts, so "ok": 1 or "ok": "true" yields false.
    /// </summary>
    public static bool Ok(this JsonElement? e) => e is { ValueKind: JsonValueKind.Object } j
        && j.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
    public static string? Err(this JsonElement? e) =>
        e is { ValueKind: JsonValueKind.Object } j && j.TryGetProperty("error", out var x) ? x.GetString() : null;
    public static JsonElement? Obj(this JsonElement? e, string k) =>
        e is { ValueKind: JsonValueKind.Object } j && j.TryGetProperty(k, out var v) ? v : null;
    /// <summary>
    /// For example, "3.5" as a string parses to 3.5, while a missing or unparseable value returns
    /// 0, which cannot be told apart from a real zero.
    /// </summary>
    public static double Num(this JsonElement? e, string k)
    {
        if (e is { ValueKind: JsonValueKind.Object } j && j.TryGetProperty(k, out var v))
        {
            if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
            if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        }
        return 0;
    }
    /// <summary>
    /// ToString returns raw text for non-string values, so the number 42 comes back as "42"; null
    /// or missing gives "".
    /// </summary>
    public static string Str(this JsonElement? e, string k) =>
        e is { ValueKind: JsonValueKind.Object } j && j.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null
        ? v.ToString() : "";
    // sobrecargas directas por JsonElement
    public static bool Ok(this JsonElement e) => Ok((JsonElement?)e);
    public static string? Err(this JsonElement e) => Err((JsonElement?)e);
    public static JsonElement? Obj(this JsonElement e, string k) => Obj((JsonElement?)e, k);
    public static double Num(this JsonElement e, string k) => Num((JsonElement?)e, k);
    public static string Str(this JsonElement e, string k) => Str((JsonElement?)e, k);
}
