using System.Reflection;
#if NET
using System.Runtime.Loader;
#endif
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using SelraRix.AutoCAD.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SelraRix.AutoCAD;

public class PluginApp : IExtensionApplication
{
    internal static SondeosPalette? Paleta;
    private static RibbonButton? _btnToolSpace;
    private static RibbonButton? _btnConnection;
    private static RibbonButton? _btnDraw;
    private static RibbonButton? _btnViewData;
    private static RibbonButton? _btnUpdate;
    private static RibbonButton? _btnStyle;
    private static RibbonButton? _btnConventions;
    private static RibbonButton? _btnNuevoSondeo;
    private static RibbonButton? _btnLocate;
    private static RibbonButton? _btnCoordTable;
    private static RibbonButton? _btnLineaSeccion;
    private static RibbonButton? _btnVistaSeccion;
    private static RibbonButton? _btnMultiVista;
    private static RibbonButton? _btnSeccionEditar;
    private static RibbonButton? _btnPuntoRef;
    private static RibbonButton? _btnCotaCurvas;
    private static RibbonButton? _btnActivar;
    private bool _ribbonCreado;

    // Una sola paleta compartida, que sigue al documento activo.
    private static SondeosPalette CrearPaleta()
    {
        var p = new SondeosPalette();
        // Mantiene sincronizado el resaltado del botón ToolSpace con la
        // visibilidad de la paleta.
        p.StateChanged += (_, e) =>
        {
            if (_btnToolSpace is null) return;
            if (e.NewState == StateEventIndex.Show)
                _btnToolSpace.IsChecked = true;
            else if (e.NewState == StateEventIndex.Hide)
                _btnToolSpace.IsChecked = false;
        };
        // Cuando cambia el proyecto hay que reconfigurar el estado de los
        // botones de la cinta.
        p.Control.ProyectoCambio += ActualizarEstadoBotones;
        ActualizarEstadoBotones();
        return p;
    }

    // Mantiene habilitados solo los botones que tienen sentido según la
    // licencia y según si hay un Excel cargado o sondeos para trabajar.
    private static void ActualizarEstadoBotones()
    {
        bool lic = PluginState.LicenciaActiva;
        bool excelCargado = lic && !string.IsNullOrEmpty(PluginState.RutaExcelActual);
        bool hayTrabajo = excelCargado && PluginState.Sondeos.Count > 0;

        if (_btnToolSpace is not null)     _btnToolSpace.IsEnabled     = lic;
        if (_btnConnection is not null)    _btnConnection.IsEnabled    = lic;
        if (_btnUpdate is not null)        _btnUpdate.IsEnabled        = excelCargado;
        if (_btnViewData is not null)      _btnViewData.IsEnabled      = excelCargado;
        if (_btnNuevoSondeo is not null)   _btnNuevoSondeo.IsEnabled   = excelCargado;
        if (_btnDraw is not null)          _btnDraw.IsEnabled          = hayTrabajo;
        if (_btnStyle is not null)         _btnStyle.IsEnabled         = hayTrabajo;
        if (_btnConventions is not null)   _btnConventions.IsEnabled   = hayTrabajo;
        if (_btnLocate is not null)        _btnLocate.IsEnabled        = hayTrabajo;
        if (_btnCoordTable is not null)    _btnCoordTable.IsEnabled    = hayTrabajo;
        if (_btnLineaSeccion is not null)  _btnLineaSeccion.IsEnabled  = excelCargado;
        if (_btnVistaSeccion is not null)  _btnVistaSeccion.IsEnabled  = excelCargado;
        if (_btnMultiVista is not null)    _btnMultiVista.IsEnabled    = excelCargado;
        if (_btnSeccionEditar is not null) _btnSeccionEditar.IsEnabled = excelCargado;
        if (_btnPuntoRef is not null)      _btnPuntoRef.IsEnabled      = excelCargado;
        if (_btnCotaCurvas is not null)    _btnCotaCurvas.IsEnabled    = excelCargado;

        if (_btnActivar is not null)
        {
            // Una licencia de prueba sigue siendo una licencia activa (el
            // plugin funciona), pero el botón cambia de texto y tooltip para
            // invitar a poner la clave definitiva cuando se compre.
            bool esPrueba = PluginState.LicenciaEsPrueba;
            _btnActivar.IsEnabled = !lic || esPrueba;
            _btnActivar.Text = !lic ? "Activar" : esPrueba ? "En prueba" : "Activado";
            _btnActivar.ToolTip = !lic
                ? "Activar el plugin con el correo y la clave de tu compra"
                : esPrueba
                    ? $"Prueba a nombre de {PluginState.CorreoLicencia}, hasta el {Licencia.FechaLegible(PluginState.LicenciaVence!.Value)}. " +
                      "Usá este botón para poner la clave definitiva cuando compres."
                    : $"Plugin activado a nombre de {PluginState.CorreoLicencia}";
        }
    }

    // "Vence hoy", "queda 1 día" o "quedan N días" según cuánto falte; los
    // valores negativos se tratan como "vence hoy".
    private static string DiasRestantes(DateTime vence)
    {
        int dias = (vence.Date - DateTime.Today).Days;
        if (dias <= 0) return "vence hoy, " + Licencia.FechaLegible(vence);
        string cuenta = dias == 1 ? "queda 1 día" : $"quedan {dias} días";
        return cuenta + " (hasta el " + Licencia.FechaLegible(vence) + ")";
    }

    // Resuelve las dependencias del plugin (ClosedXML y las que arrastra)
    // desde la carpeta donde vive el ensamblado.
    private static void RegistrarResolutorDependencias()
    {
        Assembly asm = typeof(PluginApp).Assembly;
        string pluginDir = Path.GetDirectoryName(asm.Location) ?? "";
        if (string.IsNullOrEmpty(pluginDir)) return;

#if NET
        // Contexto de carga propio del plugin, si lo tiene, y el Default.
        AssemblyLoadContext? alcPlugin = AssemblyLoadContext.GetLoadContext(asm);
        if (alcPlugin is not null && !ReferenceEquals(alcPlugin, AssemblyLoadContext.Default))
            alcPlugin.Resolving += (ctx, name) => ResolverDesdeCarpeta(ctx, pluginDir, name);
        AssemblyLoadContext.Default.Resolving += (ctx, name) => ResolverDesdeCarpeta(ctx, pluginDir, name);
#endif

        // Fallback vía AppDomain para lo que no resuelvan los handlers de
        // arriba.
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
        {
            string simple = new AssemblyName(args.Name).Name ?? "";
            if (string.IsNullOrEmpty(simple)) return null;
            string dllPath = Path.Combine(pluginDir, $"{simple}.dll");
            if (!File.Exists(dllPath)) return null;
            return Assembly.LoadFrom(dllPath);
        };

#if NET
        // Precarga en el contexto Default las dependencias de ClosedXML
        // antes de que se carguen por su cuenta.
        foreach (string s in new[] { "DocumentFormat.OpenXml", "ExcelNumberFormat", "Irony", "XLParser", "SixLabors.Fonts", "ClosedXML" })
        {
            string path = Path.Combine(pluginDir, $"{s}.dll");
            if (File.Exists(path))
            {
                try { AssemblyLoadContext.Default.LoadFromAssemblyPath(path); }
                catch { }
            }
        }
#endif
    }

#if NET
    private static Assembly? ResolverDesdeCarpeta(AssemblyLoadContext ctx, string pluginDir, AssemblyName name)
    {
        if (string.IsNullOrEmpty(name.Name)) return null;
        string dllPath = Path.Combine(pluginDir, $"{name.Name}.dll");
        if (!File.Exists(dllPath)) return null;
        try { return ctx.LoadFromAssemblyPath(dllPath); }
        catch { return null; }
    }
#endif

    public void Initialize()
    {
        RegistrarResolutorDependencias();
        Licencia.Cargar();

        // La cinta y la paleta se crean en el primer Idle, cuando el ribbon
        // ya existe.
        Application.Idle += OnIdle;
        // La paleta sigue al documento activo.
        Application.DocumentManager.DocumentActivated += OnDocumentActivated;
        // Al cerrar el último documento no queda paleta que seguir: la
        // ocultamos y soltamos los sondeos leídos.
        Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
        // Cambiar de workspace recrea la cinta con solo las tabs del
        // workspace activo, así que escuchamos la variable de sistema que lo
        // controla y recreamos nuestra tab en cuanto cambia.
        Application.SystemVariableChanged += OnSystemVariableChanged;
        // Grips de la línea de sección: se registran una sola vez por proceso.
        SelraRix.AutoCAD.Drawing.LineaSeccionGrips.Registrar();
        Overrule.AddOverrule(RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline)), SelraRix.AutoCAD.Drawing.EjeSeccionOverrule.Instancia, true);
    }

    public void Terminate()
    {
        Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
        Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
        Application.SystemVariableChanged -= OnSystemVariableChanged;
        SelraRix.AutoCAD.Drawing.LineaSeccionGrips.Desregistrar();
        Overrule.RemoveOverrule(RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline)), SelraRix.AutoCAD.Drawing.EjeSeccionOverrule.Instancia);
    }

    private static void OnSystemVariableChanged(object? sender, SystemVariableChangedEventArgs e)
    {
        if (e.Name != "WSCURRENT") return;
        // Sin interfaz gráfica no hay ribbon.
        if (ComponentManager.Ribbon is null) return;
        try { CrearRibbon(); }
        catch (Exception ex)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage($"\n[🚀 SelraRix] Error recreando el ribbon tras cambio de workspace: {ex.Message}\n");
        }
    }

    private static void OnDocumentActivated(object? sender, DocumentCollectionEventArgs e)
    {
        var ctrl = Paleta?.Control;
        if (ctrl is null || !ctrl.IsHandleCreated) return;
        ctrl.BeginInvoke(() => ctrl.RecargarDesdeDocumento(e.Document?.Database));
    }

    private static void OnDocumentToBeDestroyed(object? sender, DocumentCollectionEventArgs e)
    {
        if (Application.DocumentManager.Count > 1) return; // hay otro documento abierto
        if (Paleta is not null) Paleta.Visible = false;
        var ctrl = Paleta?.Control;
        if (ctrl is null || !ctrl.IsHandleCreated) return;
        // Diferido: al evento todavía podría no haberse cerrado el documento.
        ctrl.BeginInvoke(() => ctrl.RecargarDesdeDocumento(null));
    }

    private void OnIdle(object? sender, EventArgs e)
    {
        // Si el ribbon todavía no existe, seguimos escuchando Idle.
        if (_ribbonCreado) return;
        if (ComponentManager.Ribbon is null) return;
        try
        {
            CrearRibbon();
            Paleta = CrearPaleta();
            Paleta.Visible = false;                // arranca oculta

            if (PluginState.LicenciaActiva)
            {
                string leyenda = PluginState.LicenciaEsPrueba
                    ? $"Prueba: {PluginState.CorreoLicencia} — {DiasRestantes(PluginState.LicenciaVence!.Value)}"
                    : $"Licencia activa: {PluginState.CorreoLicencia}";
                var doc = Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage($"\n[SelraRix] {leyenda}\n");
            }
        }
        catch (Exception ex)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage($"\n[🚀 SelraRix] Error creando el ribbon/paleta: {ex.Message}\n");
        }
        finally
        {
            _ribbonCreado = true;
            Application.Idle -= OnIdle;
        }
    }



    private static void CrearRibbon()
    {
        var ribbon = ComponentManager.Ribbon;

        // Ya existe nuestro tab — no duplicar.
        foreach (RibbonTab existente in ribbon.Tabs)
            if (existente.Id == "SELRARIX_TAB") return;

        var tab = new RibbonTab { Title = "SelraRix", Id = "SELRARIX_TAB", IsActive = false };
        ribbon.Tabs.Add(tab);

        tab.Panels.Add(CrearPanelDatos());
        tab.Panels.Add(CrearPanelBorehole());
        tab.Panels.Add(CrearPanelSecciones());
        tab.Panels.Add(CrearPanelAnotaciones());
        tab.Panels.Add(CrearPanelAyuda());

        // El estado inicial de la cinta depende de la licencia (y de si hay
        // un Excel cargado).
        ActualizarEstadoBotones();
    }

    // Panel "Data": ToolSpace grande, y Connection / View Data / Update
    // apilados en filas compactas a su lado.
    private static RibbonPanel CrearPanelDatos()
    {
        var src = new RibbonPanelSource { Title = "SelraRix" };

        var btnToolSpace = new RibbonButton
        {
            Text = "Tool\nSpace",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = BrandIcons.Rasterizado(BrandIcons.Logo, 32) ?? RibbonIconFactory.Database(32),
            Image = BrandIcons.Rasterizado(BrandIcons.Logo, 16) ?? RibbonIconFactory.Database(16),
            ToolTip = "Mostrar/ocultar el panel de sondeos y secciones",
            IsCheckable = true,
        };
        btnToolSpace.CommandHandler = new RelayCommand(_ =>
        {
            if (Application.DocumentManager.MdiActiveDocument is null) return;
            if (Paleta is null) Paleta = CrearPaleta();
            Paleta.Visible = !Paleta.Visible;
            btnToolSpace.IsChecked = Paleta.Visible;
        });
        _btnToolSpace = btnToolSpace;

        src.Items.Add(btnToolSpace);
        src.Items.Add(new RibbonSeparator());

        var row = new RibbonRowPanel();

        var btnConnection = new RibbonButton
        {
            Text = "Connection",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Image = BrandIcons.Rasterizado(BrandIcons.Database, 16) ?? RibbonIconFactory.Database(16),
            ToolTip = "Conectar, ver o desconectar la base de datos de sondeos (Excel)",
        };
        btnConnection.CommandHandler = new RelayCommand(_ =>
        {
            if (Application.DocumentManager.MdiActiveDocument is null) return;
            if (Paleta is null) Paleta = CrearPaleta();
            using var dlg = new ConnectionDialog(Paleta.Control);
            dlg.ShowDialog();
        });
        _btnConnection = btnConnection;

        var btnViewData = new RibbonButton
        {
            Text = "View Data",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Image = BrandIcons.Rasterizado(BrandIcons.OpenFolder, 16) ?? RibbonIconFactory.Ojo(16),
            ToolTip = "Abrir el Excel cargado",
        };
        btnViewData.CommandHandler = new RelayCommand(_ =>
        {
            if (Paleta is null)
                Paleta = CrearPaleta();
            Paleta.Control.VerProyecto();
        });

        _btnViewData = btnViewData;

        var btnUpdate = new RibbonButton
        {
            Text = "Update",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Image = BrandIcons.Rasterizado(BrandIcons.Update, 16) ?? RibbonIconFactory.Refresh(16),
            ToolTip = "Releer el Excel y regenerar todos los perfiles del dibujo",
        };
        btnUpdate.CommandHandler = new RelayCommand(_ =>
        {
            if (Application.DocumentManager.MdiActiveDocument is null) return;
            if (Paleta is null) Paleta = CrearPaleta();
            Paleta.Control.ActualizarBloques();
        });
        _btnUpdate = btnUpdate;

        row.Items.Add(btnConnection);
        row.Items.Add(new RibbonRowBreak());
        row.Items.Add(btnViewData);
        row.Items.Add(new RibbonRowBreak());
        row.Items.Add(btnUpdate);

        src.Items.Add(row);

        return new RibbonPanel { Source = src };
    }

    // Panel "Borehole": todo lo que mira a los sondeos en general (crearlos,
    // ubicarlos en planta, dibujar sus perfiles y editar su estilo).
    private static RibbonPanel CrearPanelBorehole()
    {
        var src = new RibbonPanelSource { Title = "Borehole" };

        // Crear sondeos picándolos en planta, agregándolos también al Excel
        // conectado.
        var btnNuevoSondeo = new RibbonButton
        {
            Text = "New\nBorehole",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = BrandIcons.Rasterizado(BrandIcons.BoreholeNew, 32) ?? RibbonIconFactory.SondeoNuevo(32),
            Image = BrandIcons.Rasterizado(BrandIcons.BoreholeNew, 16) ?? RibbonIconFactory.SondeoNuevo(16),
            ToolTip = "Crear sondeos picándolos en planta: agrega su nombre, coordenada y cota al Excel conectado"
        };
        btnNuevoSondeo.CommandHandler = new RelayCommand(_ =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            PluginCommands.Encolar(doc, "TLSONDEONUEVO");
        });
        _btnNuevoSondeo = btnNuevoSondeo;

        src.Items.Add(btnNuevoSondeo);

        var btnLocate = new RibbonButton
        {
            Text = "Edit\nLocation",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = BrandIcons.Rasterizado(BrandIcons.BoreholeLoc, 32) ?? RibbonIconFactory.Ubicacion(32),
            Image = BrandIcons.Rasterizado(BrandIcons.BoreholeLoc, 16) ?? RibbonIconFactory.Ubicacion(16),
            ToolTip = "Ubicar los sondeos en planta según sus coordenadas"
        };
        btnLocate.CommandHandler = new RelayCommand(_ =>
        {
            if (Application.DocumentManager.MdiActiveDocument is null) return;
            using var dlg = new UbicacionDialog();
            dlg.ShowDialog();
        });
        _btnLocate = btnLocate;

        src.Items.Add(btnLocate);

        var btnDraw = new RibbonButton
        {
            Text = "Draw\nProfile",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = BrandIcons.Rasterizado(BrandIcons.Draw, 32) ?? RibbonIconFactory.Perfil(32),
            Image = BrandIcons.Rasterizado(BrandIcons.Draw, 16) ?? RibbonIconFactory.Perfil(16),
            ToolTip = "Dibujar perfiles (todos, por grupo, o elegidos a mano)"
        };
        btnDraw.CommandHandler = new RelayCommand(_ =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return;
            using var dlg = new DrawProfileScopeDialog(PluginState.Sondeos);
            dlg.ShowDialog();
            if (dlg.SondeosElegidos.Count == 0) return;
            PluginState.SondeosADibujar = dlg.SondeosElegidos;
            PluginCommands.Encolar(doc, "TLDIBUJARGRUPO");
        });
        _btnDraw = btnDraw;

        var btnStyle = new RibbonButton
        {
            Text = "Edit\nProfile",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = BrandIcons.Rasterizado(BrandIcons.Style, 32) ?? RibbonIconFactory.Estilo(32),
            Image = BrandIcons.Rasterizado(BrandIcons.Style, 16) ?? RibbonIconFactory.Estilo(16),
            ToolTip = "Editar componentes, gráficas y layout del perfil"
        };
        btnStyle.CommandHandler = new RelayCommand(_ =>
        {
            using var dlg = new StyleProfileDialog();
            dlg.ShowDialog();
        });
        _btnStyle = btnStyle;

        src.Items.Add(btnDraw);
        src.Items.Add(btnStyle);

        return new RibbonPanel { Source = src };
    }

    // Panel "Annotate": el cuadro de convenciones (leyenda de materiales) y
    // la tabla de coordenadas de los sondeos.
    private static RibbonPanel CrearPanelAnotaciones()
    {
        var src = new RibbonPanelSource { Title = "Annotate" };

        // Filas compactas (título al costado del ícono) para que el panel
        // quede igual de bajo que los vecinos.
        var row = new RibbonRowPanel();

        var btnConventions = new RibbonButton
        {
            Text = "Material Table",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Image = RibbonIconFactory.Tabla(16),
            ToolTip = "Dibujar el cuadro de convenciones (leyenda de materiales)"
        };
        btnConventions.CommandHandler = new RelayCommand(_ => PluginCommands.Encolar(Application.DocumentManager.MdiActiveDocument, "TLCONVENCIONES"));
        _btnConventions = btnConventions;

        row.Items.Add(btnConventions);
        row.Items.Add(new RibbonRowBreak());

        var btnCoordTable = new RibbonButton
        {
            Text = "Coord Table",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Image = RibbonIconFactory.Tabla(16),
            ToolTip = "Dibujar la tabla de coordenadas de los sondeos"
        };
        btnCoordTable.CommandHandler = new RelayCommand(_ => PluginCommands.Encolar(Application.DocumentManager.MdiActiveDocument, "TLTABLACOORD"));
        _btnCoordTable = btnCoordTable;

        row.Items.Add(btnCoordTable);
        row.Items.Add(new RibbonRowBreak());
        row.Items.Add(CrearBotonEspaciador());

        src.Items.Add(row);

        return new RibbonPanel { Source = src };
    }

    // Panel "Secciones": definir línea, generar vistas, editar, puntos de
    // referencia y cota de curvas.
    private static RibbonPanel CrearPanelSecciones()
    {
        var src = new RibbonPanelSource { Title = "Sections" };

        var btnLineaSeccion = new RibbonButton
        {
            Text = "Section\nLine",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = BrandIcons.Rasterizado(BrandIcons.SectionLine, 32) ?? RibbonIconFactory.SeccionNueva(32),
            Image = BrandIcons.Rasterizado(BrandIcons.SectionLine, 16) ?? RibbonIconFactory.SeccionNueva(16),
            ToolTip = "Definir una nueva línea de sección (nombre + 2 puntos)"
        };
        btnLineaSeccion.CommandHandler = new RelayCommand(_ => PluginCommands.Encolar(Application.DocumentManager.MdiActiveDocument, "TLLINEASECCION"));
        _btnLineaSeccion = btnLineaSeccion;

        var btnVistaSeccion = new RibbonButton
        {
            Text = "Section\nView",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = BrandIcons.Rasterizado(BrandIcons.SectionView, 32) ?? RibbonIconFactory.SeccionGenerar(32),
            Image = BrandIcons.Rasterizado(BrandIcons.SectionView, 16) ?? RibbonIconFactory.SeccionGenerar(16),
            ToolTip = "Elegir una línea de sección y colocar su vista"
        };
        btnVistaSeccion.CommandHandler = new RelayCommand(_ => PluginCommands.Encolar(Application.DocumentManager.MdiActiveDocument, "TLVISTASECCION"));
        _btnVistaSeccion = btnVistaSeccion;

        var btnMultiVista = new RibbonButton
        {
            Text = "Multi\nView",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = BrandIcons.Rasterizado(BrandIcons.SectionMultiView, 32) ?? RibbonIconFactory.SeccionGenerar(32),
            Image = BrandIcons.Rasterizado(BrandIcons.SectionMultiView, 16) ?? RibbonIconFactory.SeccionGenerar(16),
            ToolTip = "Generar una vista para varias líneas de sección a la vez, acomodadas en filas o columnas desde un solo punto"
        };
        btnMultiVista.CommandHandler = new RelayCommand(_ => PluginCommands.Encolar(Application.DocumentManager.MdiActiveDocument, "TLMULTIVISTA"));
        _btnMultiVista = btnMultiVista;

        var btnSeccionEditar = new RibbonButton
        {
            Text = "Edit\nSection",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = BrandIcons.Rasterizado(BrandIcons.SectionEdit, 32) ?? RibbonIconFactory.SeccionEditar(32),
            Image = BrandIcons.Rasterizado(BrandIcons.SectionEdit, 16) ?? RibbonIconFactory.SeccionEditar(16),
            ToolTip = "Editar nombre, buffer, delta de grilla y capas de curvas de una sección"
        };
        btnSeccionEditar.CommandHandler = new RelayCommand(_ => PluginCommands.Encolar(Application.DocumentManager.MdiActiveDocument, "TLSECCIONEDITAR"));
        _btnSeccionEditar = btnSeccionEditar;

        var btnPuntoRef = new RibbonButton
        {
            Text = "Reference\nPoint",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = BrandIcons.Rasterizado(BrandIcons.PointRef, 32) ?? RibbonIconFactory.PuntoReferencia(32),
            Image = BrandIcons.Rasterizado(BrandIcons.PointRef, 16) ?? RibbonIconFactory.PuntoReferencia(16),
            ToolTip = "Marcar puntos en planta (vía, cuneta, estructuras) para que se proyecten en las vistas de sección que los alcancen"
        };
        btnPuntoRef.CommandHandler = new RelayCommand(_ => PluginCommands.Encolar(Application.DocumentManager.MdiActiveDocument, "TLPUNTOREF"));
        _btnPuntoRef = btnPuntoRef;

        var btnCotaCurvas = new RibbonButton
        {
            Text = "Contour\nElevation",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = RibbonIconFactory.CotaCurvas(32),
            Image = RibbonIconFactory.CotaCurvas(16),
            ToolTip = "Asignar la cota a curvas de nivel planas, una por una: cota inicial, sentido y delta, y después clic en cada curva"
        };
        btnCotaCurvas.CommandHandler = new RelayCommand(_ => PluginCommands.Encolar(Application.DocumentManager.MdiActiveDocument, "TLCOTACURVAS"));
        _btnCotaCurvas = btnCotaCurvas;

        src.Items.Add(btnLineaSeccion);   // Section line
        src.Items.Add(btnVistaSeccion);   // Section view
        src.Items.Add(btnMultiVista);   // Multi view
        src.Items.Add(btnSeccionEditar);   // Edit section
        src.Items.Add(btnPuntoRef);   // Reference point
        src.Items.Add(btnCotaCurvas);   // Contour elevation

        return new RibbonPanel { Source = src };
    }

    // Botón invisible y deshabilitado que ocupa una fila vacía.
    internal static RibbonButton CrearBotonEspaciador()
    {
        return new RibbonButton
        {
            Size = RibbonItemSize.Standard,
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            ShowText = false,
            ShowImage = false,
            IsEnabled = false,
        };
    }

    // Panel "Help": activación de la licencia y datos del propio plugin,
    // fuera de los paneles de trabajo.
    private static RibbonPanel CrearPanelAyuda()
    {
        var src = new RibbonPanelSource { Title = "Help" };

        var btnActivar = new RibbonButton
        {
            Text = "Activar",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = RibbonIconFactory.Llave(32),
            Image = RibbonIconFactory.Llave(16),
            ToolTip = "Activar el plugin con el correo y la clave de tu compra"
        };
        btnActivar.CommandHandler = new RelayCommand(_ =>
        {
            using var dlg = new ActivacionDialog();
            dlg.ShowDialog();
            // Refleja el estado recién decidido (p. ej. de no activada a prueba,
            // o a activada de verdad) sin tener que reabrir el documento.
            ActualizarEstadoBotones();
        });
        _btnActivar = btnActivar;

        src.Items.Add(btnActivar);
        src.Items.Add(new RibbonSeparator());

        var btnAcercaDe = new RibbonButton
        {
            Text = "About",
            ShowText = true,
            ShowImage = true,
            Size = RibbonItemSize.Large,
            Orientation = System.Windows.Controls.Orientation.Vertical,
            LargeImage = RibbonIconFactory.Info(32),
            Image = RibbonIconFactory.Info(16),
            ToolTip = "Información del plugin (versión, etc.)"
        };

        btnAcercaDe.CommandHandler = new RelayCommand(_ =>
        {
            using var dlg = new AboutDialog();
            dlg.ShowDialog();
        });

        src.Items.Add(btnAcercaDe);

        return new RibbonPanel { Source = src };
    }
}
