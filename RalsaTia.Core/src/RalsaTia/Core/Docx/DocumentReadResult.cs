using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using RalsaTia.Core.Model;

namespace RalsaTia.Core.Docx
{
    /// <summary>
    /// Ergebnis des Öffnens einer Datei: das erzeugte <see cref="FlowDocument"/> und die
    /// aus der Datei lesbaren <see cref="DocumentSettings"/>. Zusätzlich listet
    /// <see cref="Warnings"/>, soweit Inhalt oder Formatierung beim Öffnen geändert
    /// werden mussten.
    /// </summary>
    public sealed class DocumentReadResult
    {
        /// <summary>
        /// required with init forces every object initializer to set document and settings, and
        /// neither can be replaced afterwards. Warnings stays open for appending.
        /// </summary>
        public required FlowDocument Document { get; init; }
        public required DocumentSettings Settings { get; init; }

        /// <summary>
        /// Geordnet nach Reihenfolge des Auftretens. Leer = keine Änderung nötig.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
    }
}
