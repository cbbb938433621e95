/*
 * Holds one printer's name and the status shown for it, with Mark setting the state text, detail,
 * rank and matching colour together.
 */
using System.Management;

namespace Galvebex {
  public sealed class PrinterDestination {
    public string Name { get; set; }
    public string State { get; set; }
    public string Color { get; set; }
    public string Detail { get; set; }
    public int Rank { get; set; }
    public bool Installed { get; set; }
    public string Host { get; set; }
    public PrinterDestination(string name) { Name = name; Installed = true; Mark("Comprobando\u2026", "Consultando el estado de este destino.", 3); }
    /// <summary>
    /// Ranks 0, 1, 2 and 4 have their own colours, while 3 and any other value share the default.
    /// </summary>
    internal void Mark(string state, string detail, int rank) { State = state; Detail = detail; Rank = rank; Color = rank == 4 ? "#506583" : rank == 2 ? "#944635" : rank == 1 ? "#9A4C24" : rank == 0 ? "#147054" : "#52645B"; }
    public override string ToString() => Name;
  }
}
