using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace talbera;

public partial class MainWindow : Window
{
    private (double lat, double lon, string city) _ubicacion;

    public MainWindow()
    {
        InitializeComponent();
        Opened += async (_, _) =>
        {
            _ubicacion = await Api.UbicacionPorIp();
            Ubicacion.Text = $"Ubicación: {_ubicacion.city} ({_ubicacion.lat}, {_ubicacion.lon})";
        };
    }

    /// <summary>Llama y muestra el resultado, el error de la respuesta o el mensaje de la excepción.</summary>
    private async void Mostrar(Func<Task<JsonElement>> llamada, Func<JsonElement, string> resultado)
    {
        try
        {
            var j = await llamada();
            Salida.Text = j.Ok() ? resultado(j) : j.Err();
        }
        catch (Exception ex) { Salida.Text = ex.Message; }
    }

    private static string Lineas(JsonElement? lista, Func<JsonElement, string> linea) =>
        string.Join("\n", lista!.Value.EnumerateArray().Select(linea));

    private void Entrar(object? s, RoutedEventArgs e) =>
        Mostrar(() => Api.Login(Email.Text ?? "", Clave.Text ?? ""), _ => "Hola, " + Api.Nombre);
    private void Registrarse(object? s, RoutedEventArgs e) =>
        Mostrar(() => Api.Registro(Email.Text ?? "", Clave.Text ?? "", Nombre.Text ?? ""), _ => "Cuenta creada");
    private void VerPerfil(object? s, RoutedEventArgs e) =>
        Mostrar(Api.Perfil, j => $"Email: {j.Obj("perfil").Str("email")}\nNombre: {j.Obj("perfil").Str("nombre")}");
    private void GuardarPerfil(object? s, RoutedEventArgs e) =>
        Mostrar(() => Api.GuardarPerfil(new { nombre = Nombre.Text ?? "" }), _ => "Perfil guardado");
    private void CalcularDosis(object? s, RoutedEventArgs e) =>
        Mostrar(() => Api.Dosis(_ubicacion.lat, _ubicacion.lon, Actividad.SelectedItem as string ?? "", (int)(Minutos.Value ?? 0) * 60),
            j => $"Dosis: {j.Num("dosis"):0.###} {j.Str("unidad")} (estación {j.Str("estacion")})");
    private void Estaciones(object? s, RoutedEventArgs e) =>
        Mostrar(() => Api.EstacionesCerca(_ubicacion.lat, _ubicacion.lon),
            j => Lineas(j.Obj("estaciones"), x => $"{x.Str("nombre")}: {x.Num("dist_km"):0.0} km, {x.Num("nivel")} µg/m³"));
    private void VerHistorial(object? s, RoutedEventArgs e) =>
        Mostrar(Api.Historial, j => Lineas(j.Obj("historial"),
            x => $"{x.Str("fecha")} {x.Str("actividad")} {x.Num("dur_seg") / 60} min: {x.Num("dosis")} {x.Str("unidad")}"));
}
