using System;
using System.Threading.Tasks;
using VelneMex.Controles;

namespace VelneMex.Alumnos
{
    /// <summary>
    /// Pestaña "Detalles" de la ficha: los datos personales del alumno (tabla Clientes).
    /// </summary>
    public partial class DatosPersonales : BaseDetalle
    {
        /// <summary>
        /// Lo registra quien abre un alta (lectura de DNI por cámara o desde Android); se lanza una
        /// sola vez, con esta pantalla como sender, cuando el alumno nuevo ya existe.
        /// </summary>
        public static EventHandler EventoTrasAlta;

        public DatosPersonales()
        {
            InitializeComponent();
            PanelCampos = MainPanel;
            Tabla = "Clientes";
        }

        protected override async Task<bool> NuevosDatos()
        {
            bool res = await base.NuevosDatos();
            EventHandler Evento = EventoTrasAlta;
            EventoTrasAlta = null;
            if (res && Evento != null)
                Evento(this, EventArgs.Empty);
            return res;
        }

        protected override async Task CargaCombos()
        {
            ComboUtils.CargaComboAsync(ComboSeccion, DbCore.getComboSeccionesAsync(true, true, true), null, true, null, true);
            ComboUtils.CargaComboAsync(ComboTipo, DbCore.getComboClienteTiposPTi(true), null, true, null, true);
        }

        /// <summary>
        /// Un alumno nuevo toma el siguiente número de su tipo y sección (CliNumeracion), el que la
        /// baja desde el listado devuelve si es el último dado.
        /// </summary>
        protected override void PreGrabaDatos()
        {
            if (EsNuevo && DrBase["CliNumeracion"] == DBNull.Value && DrBase["CliTipId"] is Guid TipId && DrBase["CliSecId"] is Guid SecId)
                DrBase["CliNumeracion"] = DbCore.setNumeraciones(TipId, SecId);
        }

        /// <summary>
        /// Rellena el alumno con la zona MRZ del documento leído y guarda la foto recortada.
        /// El sexo MRZ (M/F) pasa a V/M y la nacionalidad se busca por su código de tres letras.
        /// </summary>
        public async void CargaMrz(iMRZ mMrz, byte[] aFoto)
        {
            if (DrBase == null || mMrz == null || mMrz.HayError)
                return;
            DrBase["CliNombre"] = mMrz.Nombre;
            DrBase["CliApellido1"] = mMrz.Apellido1;
            DrBase["CliApellido2"] = mMrz.Apellido2;
            DrBase["CliDni"] = mMrz.DNI;
            DrBase["CliFNaci"] = mMrz.DateNacimiento;
            if (mMrz.Sexo == "M" || mMrz.Sexo == "F")
                DrBase["CliSexCode"] = mMrz.Sexo == "F" ? "M" : "V";
            object PaiCode = DbCore.GetCampoNoAsync("Fijas.Paises", "PaiCode", mMrz.Nacionalidad, "PaiChar3");
            if (PaiCode != null && PaiCode != DBNull.Value)
                DrBase["CliNacionalidadPaiCode"] = PaiCode;
            if (aFoto != null && aFoto.Length > 0)
            {
                await DbCore.SetImagen("Clientes", DbCore.IdSeleccionado, aFoto);
                CargaFoto(DbCore.IdSeleccionado);
            }
        }
    }
}
