using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dal;

namespace TorleLio
{
	public partial class dbAccess
	{
		private sealed partial class DebtSettlementContext
		{
			public List<Guid> PendingIds;
			public dbAccess Owner;
			/// <summary>Recibe el progreso (0..1) como sender.</summary>
			public EventHandler Notified;

			public Task RunAsync()
			{
				DebtSettlementStateMachine sm = new DebtSettlementStateMachine();
				sm.Context = this;
				sm.Builder = AsyncTaskMethodBuilder.Create();
				sm.State = -1;
				sm.Builder.Start(ref sm);
				return sm.Builder.Task;
			}

			internal partial struct DebtSettlementStateMachine
			{
				public int State;
				public AsyncTaskMethodBuilder Builder;
				public DebtSettlementContext Context;
				private int outerIndex;
				private int innerIndex;
				private List<Guid>.Enumerator clientEnumerator;
				private Guid clientId;
				private TaskAwaiter<DataTable> awaiter;
				private DataTable debtTable;
				private DataTable sourceTable;
				private DataTable invoiceTable;
				private DataRow invoiceRow;
				private Guid invoiceId;
			}
		}

		private partial struct SqlDataTableAsync
		{
			public int State;
			public AsyncTaskMethodBuilder<DataTable> Builder;
			public dbAccess Owner;
			public int FirstArg;
			public int SecondArg;
			public string TextArg;
			public object ObjectArg;
			private TaskAwaiter<DataTable> Awaiter;
		}
		// Máquinas sin uso: su paso asíncrono no está en el código, solo se completan para compilar.
		private partial struct GuidDataTableAsyncRunner
		{
			void IAsyncStateMachine.MoveNext() { State = -2; Builder.SetException(new NotSupportedException(nameof(GuidDataTableAsyncRunner))); }
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}

		private partial struct DateTaskStateMachine
		{
			void IAsyncStateMachine.MoveNext() { ObjectRunState = -2; Builder.SetException(new NotSupportedException(nameof(DateTaskStateMachine))); }
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) { Builder.SetStateMachine(stateMachine); }
		}

		/// <summary>
		/// Comprueba usuario y contraseña (o huella, que no pide contraseña) en la base de datos
		/// BBDD para la sección SecId; SecIdDefecto es la sección por defecto del usuario.
		/// </summary>
		public async Task<AccesoUsuarioRespuesta> AccesoUsuario(string Usuario, string Password, string BBDD, Guid SecId, Guid SecIdDefecto, bool AccesoHuella = false)
		{
			AccessCheckResolver resolver = new AccessCheckResolver
			{
				Owner = this,
				UserName = BBDD,
				Login = Usuario,
				Password = Password,
				SkipPassword = AccesoHuella,
				AccessType = UsuarioTiposAccessos.AccesoPrograma,
				UserId = SecId,
				ExpectedUserId = SecIdDefecto
			};
			try
			{
				return await Task.Run(new Func<AccesoUsuarioRespuesta>(resolver.ResolveAccess));
			}
			catch (Exception ex)
			{
				ExcepcionesDespachador.Despacha(ex);
				throw new Exception(string.Empty);
			}
		}

		/// <summary>
		/// La versión del cliente es correcta si es la de la base de datos; una versión anterior
		/// solo se admite dentro del margen desde la última sincronización de la base de datos.
		/// </summary>
		private bool EsVersionCorrecta(string sVersionCliente, TimeSpan tsMargen)
		{
			InfoVersionBBDD info = GetInfoVersionBBDD(BBDD);
			Version cliente, bbdd;
			if (!Version.TryParse(sVersionCliente, out cliente) || !Version.TryParse(info.dbVersion, out bbdd))
				return false;
			if (cliente == bbdd)
				return true;
			return cliente < bbdd && Ahora.Now - info.FechaSincronizado <= tsMargen;
		}
		/// <summary>Asigna el valor a la columna de la fila (null se guarda como DBNull).</summary>
		internal void SetColumnValue(DataRow Fila, string Columna, object Valor)
		{
			Fila[Columna] = Valor ?? DBNull.Value;
		}

		/// <summary>Importe redondeado a céntimos.</summary>
		internal decimal RoundAmount(decimal Importe)
		{
			return Math.Round(Importe, 2, MidpointRounding.AwayFromZero);
		}

		/// <summary>Importe de un campo; nulo o DBNull cuenta como cero.</summary>
		internal decimal ToAmount(object Valor)
		{
			return Valor == null || Valor == DBNull.Value ? decimal.Zero : Convert.ToDecimal(Valor);
		}
	}

	/// <summary>Clave del servicio web SQL: la contraseña de la cadena de conexión configurada.</summary>
	internal static class ad
	{
		internal static string ajp()
		{
			DbConnectionStringBuilder cnn = new DbConnectionStringBuilder { ConnectionString = ConfigLocal.AdminCadenaConexion + ConfigLocal.AdminUsuarioConexion };
			object clave;
			return cnn.TryGetValue("Password", out clave) ? Convert.ToString(clave) : string.Empty;
		}
	}
}
