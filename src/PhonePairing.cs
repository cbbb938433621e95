/*
 * Shows a modal pairing window whose list holds the computer's local addresses and whose image is
 * a QR code for the selected address. Picking an address asks the receiver for a fresh QR payload,
 * encodes it as a PNG and shows it in the image. The selection handler is attached before the
 * first item is selected, so the code for the first address appears as soon as the window opens.
 * Closing the window always calls CloseQr on the receiver.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QRCoder;
namespace Galvebex
{
    internal static class PhonePairing
    {
        /// <summary>
        /// Opens a modal window with the pairing QR code for the chosen local address. The code is
        /// closed with the window, so it cannot pair a phone afterwards.
        /// </summary>
        public static void Show(Window owner, LocalReceiver receiver)
        {
            var addresses = LocalReceiver.Addresses();
            // With no local address there is nothing to encode, so the window is never built and
            // CloseQr is never called.
            if (addresses.Length == 0) { MessageBox.Show(owner, "La computadora no tiene una dirección de red local. Conéctala a la misma red Wi-Fi que el móvil.", "Vincular móvil", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var window = new Window { Title = "Vincular móvil", Owner = owner, Width = 420, Height = 560, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Artwork.Ink("#FAF9F5") };
            var choice = new ComboBox { ItemsSource = addresses, Margin = new Thickness(0, 0, 0, 12) };
            var code = new Image { Width = 320, Height = 320 };
            // Nearest neighbour keeps the modules sharp when the code is scaled.
            RenderOptions.SetBitmapScalingMode(code, BitmapScalingMode.NearestNeighbor);
            var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
            choice.SelectionChanged += (s, e) =>
            {
                // QRCoder encodes the payload at error-correction level M, with 8 pixels per
                // module and a quiet zone drawn around it. Each selection requests a new payload
                // from OpenQr.
                try { code.Source = Art.Load(PngByteQRCodeHelper.GetQRCode(receiver.OpenQr((IPAddress)choice.SelectedItem), QRCodeGenerator.ECCLevel.M, 8, true)).Image; note.Text = "El código caduca en 3 minutos y vincula un solo móvil."; }
                catch (Exception ex) { code.Source = null; note.Text = ex.Message; }
            };
            window.Closed += (s, e) => receiver.CloseQr();
            window.Content = new StackPanel { Margin = new Thickness(22), Children = { new TextBlock { Text = "Escanea el código con la app del móvil. Elige la dirección de la red que comparte con el móvil.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) }, choice, code, note } };
            // Setting the index raises SelectionChanged, which renders the first code. This only
            // works because the handler was subscribed above.
            choice.SelectedIndex = 0;
            // ShowDialog blocks until the window closes, and the Closed handler then runs CloseQr.
            window.ShowDialog();
        }
    }
}
