/*
 * Holds two groups of tests. The first checks rules that need no project: block naming, projecting
 * boreholes onto a section line, laying out views in rows or columns, and grouping boreholes.
 * These call static helpers with hand-built inputs and compare exact results. The second starts
 * the host, writes settings and styles into the drawing through DocumentStore and the style
 * stores, then reads them back with the matching readers. Only the second class joins the AutoCAD
 * collection.
 */
using Autodesk.AutoCAD.Geometry;
using SelraRix.AutoCAD;
using SelraRix.AutoCAD.Drawing;
using SelraRix.AutoCAD.Models;

namespace SelraRix.Tests
{
    /// <summary>Reglas del plug-in que no dependen de un proyecto: nombres de bloque, proyección, disposición.</summary>
    public class ReglasTests
    {
        [Fact]
        public void NombreBloque_SinSoporteConservaTipoYRestoYLaGeneracion()
        {
            // A section name parses into type "section" and rest "2F_3", without the unsupported
            // mark.
            var p = NombreBloque.Analizar(NombreBloque.Seccion("2F", 3));
            Assert.Equal(("section", "2F_3", false), (p.Tipo, p.Resto, p.SinSoporte));

            // Marking as unsupported keeps type and rest and inserts a two-digit generation, so
            // generation 2 becomes "NA02".
            string marcado = NombreBloque.SinSoporte(p, 2);
            var m = NombreBloque.Analizar(marcado);
            Assert.Equal("SelraRix_NA02_section_2F_3", marcado);
            Assert.Equal(("section", "2F_3", 2), (m.Tipo, m.Resto, m.Generacion.Value));

            // A prefixed name with an unknown type parses as null.
            Assert.Null(NombreBloque.Analizar("SelraRix_otro_x"));
            // The slash in a borehole name becomes a hyphen in its block name.
            Assert.Equal("SelraRix_profile_A-B", NombreBloque.Perfil("A/B"));
        }

        [Fact]
        public void ProyeccionSeccion_AbscisaOffsetYFajilla()
        {
            var dentro = new Sondeo { Nombre = "S1", Easting = 30, Northing = 4 };
            var fuera = new Sondeo { Nombre = "S2", Easting = 30, Northing = -6 };
            var sinCoord = new Sondeo { Nombre = "S3" };
            // Line from (0,0) to (100,0) with width 10: S1 at (30,4) has abscissa 30 and offset 4
            // and is inside, S2 at offset -6 is outside, and S3, which has no coordinates, is
            // dropped.
            var r = ProyeccionSeccion.Proyectar(new Point2d(0, 0), new Point2d(100, 0), 10, new[] { dentro, fuera, sinCoord });

            Assert.Equal(2, r.Count);
            Assert.Equal((30d, 4d, true), (r[0].Abscisa, r[0].Offset, r[0].Dentro));
            Assert.Equal((-6d, false), (r[1].Offset, r[1].Dentro));
            // A zero-length line gives no projections.
            Assert.Empty(ProyeccionSeccion.Proyectar(new Point2d(1, 1), new Point2d(1, 1), 10, new[] { dentro }));
        }

        [Fact]
        public void DisposicionVistas_LlenaFilasOColumnas()
        {
            var tamanos = new List<(double d, double p)> { (10, 4), (20, 6), (5, 2) };
            var filas = new DisposicionVistas { MaximoPorLinea = 2, SeparacionEnLinea = 1, SeparacionEntreLineas = 3, Sentido = SentidoApilado.Horizontal };
            // Rows of at most 2: the first row is 6 high (the taller item), so both items sit at Y
            // = -6 and the second starts at X = 10 + 1 = 11; the next row starts 3 lower and is 2
            // high, giving Y = -6 - 3 - 2 = -11.
            Assert.Equal(new[] { new Point2d(0, -6), new Point2d(11, -6), new Point2d(0, -11) }, filas.Colocar(tamanos));

            var columnas = new DisposicionVistas { MaximoPorLinea = 2, SeparacionEnLinea = 1, SeparacionEntreLineas = 3, Sentido = SentidoApilado.Vertical };
            // Columns of at most 2: the first item sits at Y = -4 and the second at -4 - 1 - 6 =
            // -11; the column is 20 wide, so the next one starts at X = 20 + 3 = 23 with Y = -2.
            Assert.Equal(new[] { new Point2d(0, -4), new Point2d(0, -11), new Point2d(23, -2) }, columnas.Colocar(tamanos));
        }

        [Fact]
        public void GruposSondeo_EstadosEnOrdenLuegoNombresYSinGrupoAlFinal()
        {
            // With no explicit group, the group comes from the status string.
            string G(string grupo, string estado) => GruposSondeo.Resolver(grupo != null, grupo, estado);
            var sondeos = new[]
            {
                new Sondeo { Nombre = "a", Grupo = G(null, "completed") },
                new Sondeo { Nombre = "b", Grupo = G(null, "raro") },
                new Sondeo { Nombre = "c", Grupo = G(null, "IN_PROGRESS") },
                new Sondeo { Nombre = "d", Grupo = "Zona B" },
                new Sondeo { Nombre = "e", Grupo = "Zona A" },
                new Sondeo { Nombre = "f", Grupo = G(null, "completed") },
            };
            var grupos = GruposSondeo.Agrupar(sondeos).ToList();
            // Status groups come first, in progress before completed, then named groups by name,
            // then SinGrupo last; "raro" maps to no known status and so ends up in SinGrupo with
            // nothing else there.
            Assert.Equal(new[] { "En progreso", "Completados", "Zona A", "Zona B", GruposSondeo.SinGrupo }, grupos.Select(g => g.Nombre));
            Assert.Equal(new[] { "a", "f" }, grupos[1].Miembros.Select(s => s.Nombre));
            // A group flagged as present but blank falls back to SinGrupo rather than using the
            // status.
            Assert.Equal(GruposSondeo.SinGrupo, G("  ", "completed"));
        }
    }

    /// <summary>Lo que el plug-in guarda en el dibujo vuelve igual.</summary>
    [Collection("AutoCAD")]
    public class GuardadoEnDibujoTests
    {
        [Fact]
        public void DocumentStore_RutaOpcionesLayoutUbicacionYExcluidos()
        {
            var doc = Soporte.Arrancar();
            // A fresh drawing holds nothing, so both readers return null.
            Assert.Null(DocumentStore.LeerRutaExcel(doc.Database));
            Assert.Null(DocumentStore.LeerOpciones(doc.Database));

            DocumentStore.GuardarRutaExcel(doc, "/tmp/p.xlsx");
            DocumentStore.GuardarOpciones(doc, new PerfilOpciones { DibujarEje = false, CampoGrafica1 = "spt", EscalaMaxGrafica2 = 7.5 });
            DocumentStore.GuardarConfig(doc, new PerfilLayout { AnchoColumnaEstratigrafica = 9 });
            DocumentStore.GuardarUbicacionConfig(doc, new UbicacionConfig { RadioPunto = 2.5, MostrarCoordenadasEnEtiqueta = true });
            DocumentStore.GuardarExcluidos(doc, new[] { "S-1", "S-2" });

            var o = DocumentStore.LeerOpciones(doc.Database);
            Assert.Equal("/tmp/p.xlsx", DocumentStore.LeerRutaExcel(doc.Database));
            // EscalaMaxGrafica1 was never set and reads back as null, so unset values survive the
            // round trip.
            Assert.Equal((false, "spt", null, 7.5), (o.DibujarEje, o.CampoGrafica1, o.EscalaMaxGrafica1, o.EscalaMaxGrafica2));
            Assert.Equal(9, DocumentStore.LeerConfig(doc.Database).AnchoColumnaEstratigrafica);
            var u = DocumentStore.LeerUbicacionConfig(doc.Database);
            Assert.Equal((2.5, true), (u.RadioPunto, u.MostrarCoordenadasEnEtiqueta));
            // Sorted before comparing, so the order in which excluded names come back does not
            // matter.
            Assert.Equal(new[] { "S-1", "S-2" }, DocumentStore.LeerExcluidos(doc.Database).OrderBy(n => n));
        }

        [Fact]
        public void Estilos_DeVistaYDeGrupoVuelvenDelDibujo()
        {
            var doc = Soporte.Arrancar();
            // A fresh drawing is seeded with three default view styles.
            Assert.Equal(3, EstilosStore.AsegurarPredeterminados(doc).Count);
            var propio = EstiloVista.Derivar("Mío", 0.5, 4, 8, 0.5, 2);
            propio.MostrarMaterial = false;
            EstilosStore.Guardar(doc, new[] { propio });
            // Saving a list replaces the stored styles, so only the one saved comes back.
            var leido = EstilosStore.Leer(doc.Database).Single();
            Assert.Equal(("Mío", 4d, 8d, 2d, false), (leido.Nombre, leido.SeparacionY, leido.SeparacionX, leido.AnchoColumna, leido.MostrarMaterial));

            EstilosGrupoStore.GuardarUno(doc, new EstiloGrupo { Grupo = "Zona A", ColorPorDefecto = false, R = 200, G = 10, B = 5, Simbolo = SimboloPunto.Cuadrado });
            EstilosGrupoStore.GuardarUno(doc, new EstiloGrupo { Grupo = "Zona B", Simbolo = SimboloPunto.Circulo });
            // Group styles are found regardless of case: "zona a" finds Zona A.
            var a = GruposSondeo.Estilo(EstilosGrupoStore.Leer(doc.Database), "zona a");
            Assert.Equal((false, (byte)200, (byte)10, (byte)5, SimboloPunto.Cuadrado), (a.ColorPorDefecto, a.R, a.G, a.B, a.Simbolo));
            Assert.True(GruposSondeo.Estilo(EstilosGrupoStore.Leer(doc.Database), "Zona B").ColorPorDefecto);
            // A group with no stored style gets the circle-with-cross symbol.
            Assert.Equal(SimboloPunto.CirculoCruz, GruposSondeo.Estilo(EstilosGrupoStore.Leer(doc.Database), "otro").Simbolo);
        }
    }
}
