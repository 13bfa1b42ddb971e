/*
 * Runs the built Notificador under mono and checks what it prints: the toast's parts for a title
 * and message, only the usage line when the message is missing, and how a simulated click set
 * through TOAST_CLICK is reported.
 */
using System.IO;
using Xunit;

public class NotificadorTests
{
    static readonly string Exe = Path.Combine(Ejecutar.Raiz, "001_part/bin/Debug/net48/Notificador.exe");

    [Fact]
    public void Muestra_el_toast_y_lo_escribe()
    {
        string salida = Ejecutar.Hasta("mono", $"{Exe} Actualizacion \"Se ha actualizado la tasa a: 36.55.Bs\"");

        Assert.Contains("text: Actualizacion", salida);
        Assert.Contains("text: Se ha actualizado la tasa a: 36.55.Bs", salida);
        Assert.Contains("Logo/notificador.png (crop: Circle)", salida);
        Assert.Contains("button: Aceptar (argument: dismiss, activation: dismiss)", salida);
        Assert.Contains("Notification shown: Actualizacion - Se ha actualizado la tasa a: 36.55.Bs", salida);
    }

    [Fact]
    public void Sin_mensaje_muestra_el_uso_y_ningun_toast()
    {
        string salida = Ejecutar.Hasta("mono", $"{Exe} Actualizacion");

        Assert.Equal("Usage: NotificationApp <title> <message>", salida.Trim());
    }

    [Fact]
    public void Un_clic_en_el_toast_activa_el_programa_y_Aceptar_solo_lo_descarta()
    {
        string toast = Ejecutar.Hasta("env", $"TOAST_CLICK=toast mono {Exe} a b");
        string aceptar = Ejecutar.Hasta("env", $"TOAST_CLICK=Aceptar mono {Exe} a b");

        // A click on the body activates with an empty argument, so the line ends right after the
        // colon, and carriage returns are removed so this holds for either line ending.
        Assert.Contains("Notification activated: \n", toast.Replace("\r", ""));
        Assert.Contains("Notification dismissed via other part.", toast);
        Assert.DoesNotContain("Notification activated", aceptar);
        Assert.Contains("Notification shown: a - b", aceptar);
    }
}
