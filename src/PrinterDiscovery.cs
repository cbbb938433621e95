/*
 * Classifies installed Windows print queues by how reachable they are and returns them sorted.
 * Read starts each requested name at an unconfirmed status. It gathers TCP/IP port addresses and
 * queue states through WMI via Query. It then checks network queues with a timed TCP connect in
 * Reaches, and USB queues through the registry and cfgmgr32 in UsbPresent. ProbePort runs the same
 * connect test on its own and turns socket and argument errors into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Galvebex {
  internal static class PrinterDiscovery {
    // Si el puerto USB no tiene registro o la API falla, nunca se inventa conexión.
    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNodeW(out uint dev, string id, uint flags);
    [DllImport("cfgmgr32.dll")]
    private static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint dev, uint flags);

    /// <summary>
    /// Returns true only when the device node is found, has status bit 0x8 set and reports no
    /// problem code. It returns false when the node lookup answers 13. It returns null for a
    /// non-USB port name, a missing registry key or Device Id, or any other API error, so callers
    /// can tell absent from unknown.
    /// </summary>
    private static bool? UsbPresent(string port) {
      if (!Regex.IsMatch(port, @"^USB\d+$", RegexOptions.IgnoreCase)) return null;
      using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\Ports\" + port)) {
        string id = k == null ? null : k.GetValue("Device Id") as string;
        if (string.IsNullOrWhiteSpace(id)) return null;
        uint node, status, problem;
        uint r = CM_Locate_DevNodeW(out node, id, 0u);
        if (r == 13u) return false;                 // CR_NO_SUCH_DEVNODE
        if (r != 0u) return null;                   // evidencia incompleta
        if (CM_Get_DevNode_Status(out status, out problem, node, 0u) != 0u) return null;
        return ((status & 0x00000008u) != 0u) && problem == 0u;
      }
    }

    // Se intenta conectar de verdad al puerto de impresión. Si no contesta
    // en 850 ms, se considera que no respondió.
    private static bool Reaches(string host, int port) {
      using (var c = new TcpClient()) {
        IAsyncResult a = c.BeginConnect(host, port, null, null);
        using (System.Threading.WaitHandle w = a.AsyncWaitHandle) {
          // On timeout the method returns false and disposing the client abandons the pending
          // attempt. A refused or failed connection surfaces instead as an exception from
          // EndConnect, which callers catch.
          if (!w.WaitOne(850)) return false;
          c.EndConnect(a); return true;
        }
      }
    }

    internal static bool ProbePort(string host, int port) {
      try { return Reaches(host, port); }
      catch (SocketException) { return false; }
      catch (ArgumentException) { return false; }
    }

    public static List<PrinterDestination> Read(string[] names) {
      var result = names.Select(n => new PrinterDestination(n)).ToList();
      // Names with no matching Win32_Printer row keep this status with 3 as its last argument.
      foreach (var d in result) d.Mark("Sin confirmar", "Windows tiene instalada esta cola.", 3);

      // Los puertos TCP/IP identifican la dirección; la cola de Windows aporta WorkOffline.
      var ports = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
      // Query yields lazily, so a WMI failure partway through keeps the ports already added. If
      // the query fails at once the map stays empty, and every non-virtual queue then takes the
      // USB branch.
      try { foreach (var p in Query("Win32_TCPIPPrinterPort", "Name", "HostAddress", "PortNumber")) ports[Convert.ToString(p["Name"])] = p; }
      catch (ManagementException) { }
      catch (UnauthorizedAccessException) { }

      // Unlike the port query, failures here are not caught and reach the caller. Rows are matched
      // to names case-insensitively, and for duplicate names only the first entry is updated.
      foreach (var p in Query("Win32_Printer", "Name", "PortName", "WorkOffline", "PrinterStatus", "ExtendedPrinterStatus", "DetectedErrorState")) {
        var d = result.Find(v => string.Equals(v.Name, Convert.ToString(p["Name"]), StringComparison.OrdinalIgnoreCase));
        if (d == null) continue;
        string port = Convert.ToString(p["PortName"]);
        // Convert turns a null WMI value into false or 0, so a missing field never marks the queue
        // offline.
        bool offline = Convert.ToBoolean(p["WorkOffline"]) || Convert.ToInt32(p["PrinterStatus"]) == 7 || Convert.ToInt32(p["ExtendedPrinterStatus"]) == 7;
        if (port.Equals("PORTPROMPT:", StringComparison.OrdinalIgnoreCase) || port.Equals("nul:", StringComparison.OrdinalIgnoreCase) || port.Equals("FILE:", StringComparison.OrdinalIgnoreCase)) { d.Mark("Destino virtual", "Genera un archivo o lo envía a otra aplicación.", 4); continue; }
        Dictionary<string, object> tcp;
        // TryGetValue leaves tcp null when the port is not a TCP/IP port, which selects the USB
        // branch below.
        if (ports.TryGetValue(port, out tcp)) d.Host = Convert.ToString(tcp["HostAddress"]);
        int ext = Convert.ToInt32(p["ExtendedPrinterStatus"]), detected = Convert.ToInt32(p["DetectedErrorState"]);
        // For example, DetectedErrorState 5 alone does not flag the queue, while 4 or 6 does.
        if (ext == 8 || ext == 9 || ext == 11 || (detected >= 4 && detected <= 11 && detected != 5)) d.Mark("Requiere atención", "Windows informa de una incidencia en la cola " + port + ".", 1);
        else if (tcp != null) {
          bool r = false;
          try { r = Reaches(Convert.ToString(tcp["HostAddress"]), Convert.ToInt32(tcp["PortNumber"])); }
          catch (SocketException) { }
          catch (ArgumentException) { }
          if (r && !offline) d.Mark("Conectada por red", "El puerto de impresión configurado respondió.", 0);
          else if (offline) d.Mark("Cola sin conexión", r ? "Responde por red. Windows tiene la cola sin conexión." : "Windows informa que la cola está sin conexión.", 2);
          else d.Mark("Sin respuesta", "La cola está instalada. El puerto de impresión no respondió.", 2);
        } else {
          bool? usb = null;
          // Registry access can throw these exceptions, which leave usb null and so lead to the
          // unconfirmed status.
          try { usb = UsbPresent(port); } catch (SecurityException) { } catch (UnauthorizedAccessException) { }
          if (usb == true && !offline) d.Mark("Conectada por USB", port + " · Windows reconoce el dispositivo conectado.", 0);
          else if (offline || usb == false) d.Mark("Sin conexión", port + (usb == true ? " · Dispositivo presente; cola sin conexión." : " · Sin conexión confirmada por Windows."), 2);
          else d.Mark("Sin confirmar", port + " · La cola está instalada. Windows no confirmó el dispositivo.", 3);
        }
      }
      // Queues with equal Rank are ordered by Name using the default culture-aware string
      // comparison.
      return result.OrderBy(d => d.Rank).ThenBy(d => d.Name).ToList();
    }

    // Consulta WMI de solo lectura.
    private static IEnumerable<Dictionary<string, object>> Query(string table, params string[] fields) {
      // The query text is built by concatenating the table and field names, which here come only
      // from constant arguments in Read.
      using (var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT " + string.Join(",", fields) + " FROM " + table)) {
        s.Options.Timeout = TimeSpan.FromSeconds(4);
        using (ManagementObjectCollection objects = s.Get())
        using (ManagementObjectCollection.ManagementObjectEnumerator e = objects.GetEnumerator())
          while (e.MoveNext()) using (ManagementObject o = (ManagementObject)e.Current) yield return fields.ToDictionary(f => f, f => o[f]);
      }
    }
  }
}
