using System;
using System.Collections.Generic;

namespace Dal.Password
{
    /// <summary>
    /// Gestión de las politicas de contraseñas.
    /// </summary>
  public class PassPolicy
  {

    private int minChars = 6;
    private int maxChars = 50; 
    private bool requireDigits = true; 
    private bool requireLowercase = false; 
    private bool requireUppercase = true;
    private bool requireSymbols = false; 
    private bool caseSensitive = true;
    private bool notAllowSymbols = false; 
    private int failsBeforeWait = 3;
    private int baseWaitSeconds = 30; 
    private int expireYears = 0;
    private int expireMonths = 0;
    private int expireDays = 0;
    private bool notAllowEqualOld = false;
    private bool useCheckSum = true;
    private string defaultPass = "Quaroro";
    private int resetHours = int.MaxValue;
    private string separator = System.Environment.NewLine;
    private List<string> invalidPasswords;
    private string policyString = string.Empty;
    public string strAccesoInvalid = "Autenticación incorrecta.";
    private string lastInvalidAccess = string.Empty;
    private readonly string symbols = "¡¿?$&%;()_=-{}+[]!·~@|#€¬,./:;'";
    private static Dictionary<string, object> attempts;

    /// <summary>
    /// Constructor.
    /// </summary>
    public PassPolicy()
    {
      Initialize();
    }


    /// <summary>
    /// Constructor de la clase que permite establecer la politica mediante el string correspondiente.
    /// </summary>
    /// <param name="ConfigStringKey">Clave del appsetting que define la política.</param>
    public PassPolicy(string ConfigStringKey)
    {
      Initialize();
      string ConfigString = System.Configuration.ConfigurationManager.AppSettings[ConfigStringKey].ToString();
      LoadPolicity(ConfigString);
    }


    /// <summary>
    /// Cadena que define la política cargada.
    /// </summary>
    public string StringPolicity
    {
      get { return policyString; }
    }


    /// <summary>
    /// Carga la política mediante el string correspondiente.
    /// </summary>
    /// <param name="StringPolicity">String que define las politicas.</param>
    public void LoadPolicity(string StringPolicity)
    {
      this.policyString = StringPolicity;
      System.Collections.Generic.Dictionary<string, string> list = new System.Collections.Generic.Dictionary<string, string>();
      foreach (string par in StringPolicity.Split(','))
        list.Add(par.Split('=')[0].Trim(), par.Split('=')[1].Trim());
      minChars = GetSetting("MinChars", minChars, list);
      maxChars = GetSetting("MaxChars", maxChars, list);
      requireDigits = GetSetting("RequiereDigitos", requireDigits, list);
      requireLowercase = GetSetting("RequiereMinusculas", requireLowercase, list);
      requireUppercase = GetSetting("RequiereMayusculas", requireUppercase, list);
      requireSymbols = GetSetting("RequiereSimbolos", requireSymbols, list);
      caseSensitive = GetSetting("CaseSensitive", caseSensitive, list);
      notAllowSymbols = GetSetting("NotAllowSimbolos", notAllowSymbols, list);
      failsBeforeWait = GetSetting("FallosPasoEspera", failsBeforeWait, list);
      baseWaitSeconds = GetSetting("TiempoEsperaBase", baseWaitSeconds, list);
      expireYears = GetSetting("ExpirarAños", expireYears, list);
      expireMonths = GetSetting("ExpirarMeses", expireMonths, list);
      expireDays = GetSetting("ExpirarDias", expireDays, list);
      notAllowEqualOld = GetSetting("NotAllowEqualOld", notAllowEqualOld, list);
      useCheckSum = GetSetting("UseCheckSum", useCheckSum, list);
      this.defaultPass = GetSetting("DefaultPass", this.defaultPass, list);
      this.resetHours = GetSetting("MinutosReinicio", resetHours, list);
      separator = GetSetting("Separador", separator, list);
      Initialize();
    }


    /// <summary>
    /// Método que inicializa los atributos de clase.
    /// </summary>
    private void Initialize()
    {
      ClearListNoValid();
      if(attempts == null) 
      {
        attempts = new Dictionary<string, object>();
      }
    }


    /// <summary>
    /// Devuelve la cadena de contraseña por defecto definida.
    /// </summary>
    /// <param name="CheckSum">Indica si se desea devolver la cadena por defecto encriptada cuando el valor esta habilitado.</param>
    public string GetDefaultPass(bool CheckSum)
    {
      if (CheckSum && this.useCheckSum)
        return GetCheckSum(this.defaultPass);
      else
        return this.defaultPass;
    }


    /// <summary>
    /// Reinicializa la lista de cadenas de contraseñas no válidas.
    /// </summary>
    public void ClearListNoValid()
    {
      invalidPasswords = new List<string>() { defaultPass };
    }


    /// <summary>
    /// Añade la cadena a la lista de contraseñas que no se admiten.
    /// </summary>
    /// <param name="Pass">Cadena de contraseña.</param>
    public void AddListNoValid(string Pass)
    {
      invalidPasswords.Add(Pass);
    }


    /// <summary>
    /// Añade al datatable a la lista de contraseñas que no se admiten, en principio la primera columna,
    /// pero se puede especificar el campo a añadir.
    /// </summary>
    /// <param name="dt">Datatable que contiene las contraseñas no válidas.</param>
    /// <param name="Field">Nombre de la columna a tener en cuenta.</param>
    public void AddListNoValid(System.Data.DataTable dt, string Field = "")
    {
      foreach (System.Data.DataRow dr in dt.Rows)
        if (Field == string.Empty)
          AddListNoValid(dr[0].ToString());
        else
          AddListNoValid(dr[Field].ToString());
    }


    /// <summary>
    /// Texto del último error.
    /// </summary>
    public string LastInvalidAccess
    {
      get
      {
        return lastInvalidAccess;
      }
    }

    /// <summary>
    /// Retorna la correción de la contraseña.
    /// </summary>
    /// <param name="Password">Contraseña a tratar.</param>
    /// <param name="PasswordDB">Contraseña almacenada en la base de datos.</param>
    /// <param name="ValidityDate">Fecha de expiración.</param>
    /// <param name="IdCliente">Identificador sobre el que se controlan los intentos fallidos.</param>
    /// <returns></returns>
    public bool CorrectPass(string Password, string PasswordDB, object ValidityDate, string IdCliente = "Local")
    {
      lastInvalidAccess = strAccesoInvalid;
      // Primero comprobamos si puede seguir metiendo la contraseña.
      // Después si no es correcta la contraseña de la base de datos, comprobamos la contraseña por defecto.
      if (Locked(IdCliente) && !isDefaultPassword(Password))
      {
        lastInvalidAccess = LockedText(IdCliente);
        return false;
      }

      if (!caseSensitive)
        Password = Password.ToUpper();
      
      if (GetCheckSum(Password) == PasswordDB)
      {
        Valid(IdCliente);
        return CheckActivation(Password, ValidityDate);
      }

      if (!this.useCheckSum || Password == (caseSensitive == false ? GetDefaultPass(false).ToUpper() : GetDefaultPass(false)))
      {
        if (!caseSensitive)
          PasswordDB = PasswordDB.ToUpper();
        if (Password == PasswordDB)
        {
          Valid(IdCliente);
          return CheckActivation(Password, ValidityDate);
        }
      }
      // Registramos el fallo.
      RegisterFail(IdCliente);
      return false;
    }

    private bool CheckActivation(string Password, object ValidityDate)
    {
      if (ValidityDate != null)
        if ((DateTime)ValidityDate < DateTime.MaxValue)
          if (Password == defaultPass)
            if (resetHours < int.MaxValue)
              if (((DateTime)ValidityDate).AddHours(resetHours) < DateTime.Now)
              {
                lastInvalidAccess = "Activación de la contraseña expirada, debe contactar con el administrador del sistema especificando que se trata de la contraseña de activación y debe especificar el " +
            "mensaje de error, el administrador del sistema pondrá en su conocimiento en breve la nueva contraseña por defecto. " +
            "Las contraseñas de activación duran " + resetHours.ToString() + " horas.";
                return false;
              }
      // Todo ha ido bien supongo, no?
      return true;
    }


    /// <summary>
    /// Obtenemos el checksum de la cadena de texto.
    /// </summary>
    /// <param name="input">Texto a devolver en uppercase y calcular su checksum.</param>
    /// <param name="PreCheckSum">Cadena con la que se modifica el resultado final aumentando la seguridad para que no pueda ser
    /// detectada por contraejemplos.</param>
    public static string GetCheckSum(string input, string PreCheckSum = "PreH5Dal")
    {
      using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
      {
        return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(PreCheckSum + input))).Replace("-", string.Empty).ToUpper();
      }
    }


    private string GetSetting(string val, string defval, System.Collections.Generic.Dictionary<string, string> list)
    {
      if (list.ContainsKey(val))
        return list[val];
      else
        return defval;
    }
    private int GetSetting(string val, int defval, System.Collections.Generic.Dictionary<string, string> list)
    {
      if (!list.ContainsKey(val))
        return defval;
      else
        return int.Parse(list[val]);
    }
    private bool GetSetting(string val, bool defval, System.Collections.Generic.Dictionary<string, string> list)
    {
      if (!list.ContainsKey(val))
        return defval;
      else
        return bool.Parse(list[val]);
    }


    /// <summary>
    /// Actualizamos la tabla con la contraseña establecida.
    /// Implementa la lógica para establecer la misma.
    /// Devuelve el resultado de la validación o string empty si ha ido correcto.
    /// </summary>
    /// <param name="MySql">Objeto de acceso a la base datos que se utilizará.</param>
    /// <param name="Table">Tabla sobre la que se realizará el cambio de contraseña.</param>
    /// <param name="Field">Campo de la tabla sobre el que se actualizará.</param>
    /// <param name="FieldDate">Campo de fecha sobre el que se actualizará. Pasar string.empty en caso de que no se desee.</param>
    /// <param name="Where">Condición del where para determinar la fila sobre la que se actualiza, en caso de solo poner:
    /// Where, se le añade la palabra where, en caso de que no contenga la palabra where se considera una condición complexa.</param>
    /// <param name="Password">Contraseña a establecer.</param>
    /// <param name="Validate">Especifica si se desea validar contra la política establecida.</param>
    /// <returns>Retorna la validación de la contraseña o string empty si todo ha ido correctamente.</returns>
    public string SetPass(Dal.IDbAccess MySql, string Table, string Field, string FieldDate, string Where, string Password, bool Validate, string IdCliente = "Local")
    {
      return SetPass(MySql, Table, Field, FieldDate, Where, Password, null, null, Validate, IdCliente);
    }

    /// <summary>
    /// Realiza el cambio de la contraseña.
    /// </summary>
    /// <param name="MySql">Objeto de acceso a la base datos que se utilizará.</param>
    /// <param name="Table">Tabla sobre la que se realizará el cambio de contraseña.</param>
    /// <param name="Field">Campo de la tabla sobre el que se actualizará.</param>
    /// <param name="FieldDate">Campo de fecha sobre el que se actualizará. Pasar string.empty en caso de que no se desee.</param>
    /// <param name="Where">Condición del where para determinar la fila sobre la que se actualiza, en caso de solo poner:
    /// Where, se le añade la palabra where, en caso de que no contenga la palabra where se considera una condición complexa.</param>
    /// <param name="Password">Contraseña a establecer.</param>
    /// <param name="Password2">Contraseña de confirmación.</param>
    /// <param name="OldPassword">Contraseña antigua, en caso se especifique se validará y retornaran los mensajes de error correspondientes.
    /// En caso de no especificarlo no se realiza la validación de la contraseña.</param>
    /// <param name="Validate">Especifica si se desea validar contra la política establecida.</param>
    /// <returns>Retorna la validación de la contraseña o string empty si todo ha ido correctamente.</returns>
    public string SetPass(Dal.IDbAccess MySql, string Table, string Field, string FieldDate, string Where, string Password, string Password2,
      string OldPassword, bool Validate = true, string IdCliente = "Local")
    {
      if (Where.Trim() == string.Empty)
        throw new Exception(@"El valor del where no se debe encontrar vacio.");

      // Comprobamos igualdad case sensitive o no de las contraseñas.
      if (caseSensitive == false)
      {
        Password = Password.ToUpper();
        if (Password2 != null)
          Password2 = Password2.ToUpper();
        if (OldPassword != null)
          OldPassword = OldPassword.ToUpper();
      }


      // Comprobamos que la contraseña anterior es correcta si se ha indicado.
      if (OldPassword != null)
      {
        if (Password == OldPassword)
          return "La nueva contraseña debe ser distinta de la anterior.";
        string PassDb = MySql.SqlOneField(string.Format("select {0} from {1} {2}", Field, Table, Where)).ToString();
        if (string.IsNullOrEmpty(PassDb))
          throw new Exception(@"No se ha encontrado la contraseña.");
        if (CorrectPass(OldPassword, PassDb, DateTime.MaxValue, IdCliente) == false)
          return "La contraseña actual es incorrecta.";
      }

      // Comprobamos que es válida la comparación.
      if (Validate)
        if (!isValidPass(Password, Password2))
          return ValidatePass(Password, Password2);


      // En caso de ser necesario aplicamos el checksum.
      if (useCheckSum)
        Password = GetCheckSum(Password);


      // Actualizamos la tabla si todo ha ido bien.
      MySql.AddParam(Field, Password);
      if (FieldDate != string.Empty)
        MySql.AddParam(FieldDate, MySql.GetDbCurrentTime());
      MySql.BeginTransaction();
      try
      {
        if (MySql.SqlUpdate(Table, Where) != 1)
          throw new Exception(@"No ha sido posible actualizar la contraseña.");
      }
      catch (Exception err)
      {
        MySql.AbortTransaction();
        throw err;
      }
      MySql.EndTransaction();
      return string.Empty;
    }

    /// <summary>
    /// Reestablece la contraseña a la por defecto.
    /// </summary>
    /// <param name="MySql">Objeto de acceso a la base datos que se utilizará.</param>
    /// <param name="Table">Tabla sobre la que se realizará el cambio de contraseña.</param>
    /// <param name="Field">Campo de la tabla sobre el que se actualizará.</param>
    /// <param name="FieldDate">Campo de fecha sobre el que se actualizará. Pasar string.empty en caso de que no se desee.</param>
    /// <param name="Where">Condición del where para determinar la fila sobre la que se actualiza, en caso de solo poner:
    /// Where, se le añade la palabra where, en caso de que no contenga la palabra where se considera una condición complexa.</param>
    public void SetDefaultPass(Dal.IDbAccess MySql, string Table, string Field, string FieldDate, string Where)
    {
      string Password = this.defaultPass;

      // En caso de ser necesario aplicamos el checksum.
      if (useCheckSum)
        Password = GetCheckSum(Password);

      // Actualizamos la tabla si todo ha ido bien.
      MySql.AddParam(Field, Password);
      if (FieldDate != string.Empty)
        MySql.AddParam(FieldDate, MySql.GetDbCurrentTime());
      MySql.BeginTransaction();
      try
      {
        if (MySql.SqlUpdate(Table, Where) != 1)
          throw new Exception(@"No ha sido posible actualizar la contraseña.");
      }
      catch (Exception err)
      {
        MySql.AbortTransaction();
        throw err;
      }
      MySql.EndTransaction();
    }


    /// <summary>
    /// Indica que la contraseña ha expirado.
    /// </summary>
    /// <param name="MySql">Objeto de acceso a la base datos que se utilizará.</param>
    /// <param name="Table">Tabla sobre la que se realizará el cambio de contraseña.</param>
    /// <param name="FieldDate">Campo de fecha sobre el que se actualizará. Pasar string.empty en caso de que no se desee.</param>
    /// <param name="Where">Fila sobre la que se realizará la actualización.</param>
    /// <param name="Valor">Valor a indicar en el campo, si se indica null se indica que es nulo el valor del campo.</param>
    public void SetPassExpired(Dal.IDbAccess MySql, string Table, string FieldDate, string Where, object Valor = null)
    {
      if (Where.Trim() == string.Empty)
        throw new Exception(@"El valor del where no se debe encontrar vacio.");
      if (Valor == null)
        Valor = DBNull.Value;

      MySql.AddParam(FieldDate, Valor);
      try
      {
        if (MySql.SqlUpdate(Table, Where) != 1)
          throw new Exception("No se ha encontrado la contraseña.");
      }
      catch (Exception err)
      {
        MySql.AbortTransaction();
        throw err;
      }
      MySql.EndTransaction();
    }

    public bool isValidPass(object DatePass, string Password)
    {
      return ValidatePass(DatePass, Password) == string.Empty;
    }

    public bool isValidPass(string Password, string Password2 = null)
    {
      return ValidatePass(Password, Password2) == string.Empty;
    }

    /// <summary>
    /// Valida considerando la fecha y la contraseña.
    /// </summary>
    /// <param name="DatePass">Fecha establecida en la contraseña.</param>
    /// <param name="Password">Contraseña a validar.</param>
    /// <returns>Devuelve la explicación, en caso de éxito devuelve string.empty.</returns>
    public string ValidatePass(object DatePass, string Password)
    {
      if (ExpiredPass)
      {
        if (Password == defaultPass)
          return @"La contraseña activada ha expirado." + separator + @"Debe establecer una contraseña nueva.";


        if (DatePass == null || DatePass == DBNull.Value)
          return @"La contraseña activada ha expirado." + separator + @"No dispone de fecha de vencimiento.";

        DateTime Now = DateTime.Now;
        DateTime PassTime = (DateTime)DatePass;

        PassTime = PassTime.AddYears(expireYears);
        PassTime = PassTime.AddMonths(expireMonths);
        if (Now > PassTime.AddDays(expireDays))
          return @"La contraseña activada ha expirado." + separator + @"No dispone de fecha de vencimiento.";
      }
      return ValidatePass(Password);
    }

    /// <summary>
    /// Valida la contraseña y su confirmación.
    /// </summary>
    /// <param name="Password">Contraseña.</param>
    /// <param name="Password2">Contraseña de confirmación, en caso de no especificarse se considera igual a la anterior.</param>
    /// <returns>Devuelve la explicación, en caso de éxito devuelve string.empty.</returns>
    public string ValidatePass(string Password, string Password2 = null)
    {
      if (Password2 == null)
        Password2 = Password;

      // Comprobamos igualdad case sensitive o no.
      if (caseSensitive == false)
      {
        Password = Password.ToUpper();
        Password2 = Password2.ToUpper();
      }

      if (Password == defaultPass)
        return "La contraseña no puede coincidir con la establecida por defecto.";

      string ErrorDescription = string.Empty;
      if (Password.Length == 0)
        ErrorDescription += "La contraseña no puede estar vacía." + separator;
      if (Password != Password2)
        ErrorDescription += "La contraseña y su confirmación deben ser iguales." + separator;
      if (invalidPasswords.Contains(Password))
        ErrorDescription += "La contraseña no es válida." + separator;
      if (Password.Length < this.minChars)
        ErrorDescription += string.Format("La contraseña debe constar como mínimo de {0} caracteres.", this.minChars) + separator;
      if (Password.Length >= maxChars)
        ErrorDescription += string.Format("La contraseña debe constar como máximo de {0} caracteres.", maxChars) + separator;
      if (this.requireDigits && !System.Text.RegularExpressions.Regex.IsMatch(Password, @"[0-9]"))
        ErrorDescription += string.Format("La contraseña debe contener al menos un dígito.") + separator;
      if (this.requireUppercase && !System.Text.RegularExpressions.Regex.IsMatch(Password, @"[A-Z]"))
        ErrorDescription += string.Format("La contraseña debe contener al menos una mayúscula") + separator;
      if (requireLowercase)
        if (!System.Text.RegularExpressions.Regex.IsMatch(Password, @"[a-z]") ||
          !System.Text.RegularExpressions.Regex.IsMatch(Password, @"[A-Z]"))
          ErrorDescription += string.Format("La contraseña debe contener al menos una minúscula y una mayúscula") + separator;
      if (requireSymbols && Password.IndexOfAny(symbols.ToCharArray()) < 0)
        ErrorDescription += string.Format("La contraseña debe contener al menos un simbolo (Recomendados:\r\n: {0}", symbols) + separator;
      if (notAllowSymbols && Password.IndexOfAny((symbols + " ").ToCharArray()) >= 0)
        ErrorDescription += string.Format("La contraseña debe contener al menos un repertorio de símbolos") + separator;
      return ErrorDescription;
    }




    /// <summary>
    /// Devuelve la descripción de la política.
    /// </summary>
    public string Descripcion
    {
      get
      {
        string TextPrincipal = "Reglas de contraseña:" + separator + "La contraseña debe:" + separator;
        if (ExpiredPass)
          TextPrincipal += "Expira cada: " + ExpiredText + separator;
        if (!this.caseSensitive)
          TextPrincipal += "No hay distinción entrea mayúsculas y minúsculas." + separator;
        if (notAllowSymbols)
          TextPrincipal += "No está bién visto el uso de símbolos secretos, es recomendable utilizar otra contraseña menos sorprendente." + separator;
        TextPrincipal += ValidatePass(string.Empty, string.Empty);
        return TextPrincipal;
      }
    }

    public string DescripcionReinicio
    {
      get
      {
        if (resetHours != 0)
          return "La contraseña de relleno es: " + defaultPass + " válida durante " + resetHours.ToString() + " horas.";
        else
          return string.Empty;
      }
    }


    public bool ExpiredPass
    {
      get
      {
        return this.expireYears > 0 || this.expireMonths > 0 || this.expireDays > 0;
      }
    }

    public string ExpiredText
    {
      get
      {
        string Etiqueta = string.Empty;
        if (this.expireYears > 0)
          Etiqueta += " " + this.expireYears.ToString() + (this.expireYears > 1 ? " años" : " año");
        if (this.expireMonths > 0)
          Etiqueta += " " + this.expireMonths.ToString() + (this.expireMonths > 1 ? " meses" : " mes");
        if (this.expireDays > 0)
          Etiqueta += " " + this.expireDays.ToString() + (this.expireDays > 1 ? " días" : " día");
        return Etiqueta;
      }
    }

    /// <summary>
    /// Retorna si se encuentra el identificador bloqueado.
    /// </summary>
    /// <param name="Id">Identificador a evaluar.</param>
    public bool Locked(string Id)
    {
      return LockedText(Id) != string.Empty;
    }



    /// <summary>
    /// Retorna la descripción de si se encuentra el identificador bloqueado.
    /// </summary>
    /// <param name="IdCliente">Identificador a evaluar.</param>
    /// <returns></returns>
    public string LockedText(string IdCliente)
    {
      if (string.IsNullOrEmpty(IdCliente))
        return string.Empty;
      lock (attempts)
      {
      if (attempts.ContainsKey(GetCacheKey(IdCliente) + "_LOCKED"))
      {
        TimeSpan CalculoTiempo = ((DateTime)attempts[GetCacheKey(IdCliente) + "_LOCKED"]) - DateTime.Now;
        if (CalculoTiempo > TimeSpan.Zero)
        {
          CalculoTiempo += TimeSpan.FromSeconds(1); // Para el redondeo.
          if (CalculoTiempo < TimeSpan.FromMinutes(1))
            return string.Format("Se ha sobrepasado el número máximo de intentos, espere {0} segundo(s).", CalculoTiempo.Seconds);
          else
            return string.Format("Se ha sobrepasado el número máximo de intentos, espere {0} minuto(s) y {1} segundo(s).",
              CalculoTiempo.Minutes,
              CalculoTiempo.Seconds,
              CalculoTiempo.Minutes > 1 ? "s" : string.Empty);
        }
      }
      // Nos aseguramos si no se ha desbloqueado por timer.
      attempts.Remove(GetCacheKey(IdCliente) + "_LOCKED");
      }
      return string.Empty;
    }


    /// <summary>
    /// Indica que el intento ha sido válido.
    /// </summary>
    /// <param name="IdCliente">Identificador a atender.</param>
    public void Valid(string IdCliente)
    {
      if (string.IsNullOrEmpty(IdCliente))
        return;
      // Indicamos que es correcto el acceso.
      lastInvalidAccess = string.Empty;
      lock (attempts)
      {
        attempts.Remove(GetCacheKey(IdCliente) + "FallosPasoEspera");
        attempts.Remove(GetCacheKey(IdCliente) + "_LOCKED");
        attempts.Remove(GetCacheKey(IdCliente) + "_FALLOS");
      }
    }


    /// <summary>
    /// Indica que el intento ha tenido un fallo y no se puede acceder.
    /// </summary>
    public void Fail(string IdCliente = "Local")
    {
      // En caso de estar bloqueado no nos permite ni tan siguiera actualizar un solo fallo.
      if(Locked(IdCliente))
      {
        lastInvalidAccess = LockedText(IdCliente);
        return;
      }
      RegisterFail(IdCliente);
    }

    #region Private

    private void RegisterFail(string IdCliente)
    {
      if (string.IsNullOrEmpty(IdCliente))
        return;

      lock (attempts)
      {
        int IntentosFallo = 0;
        if (attempts.ContainsKey(GetCacheKey(IdCliente) + "_FALLOS"))
        {
          IntentosFallo = (int)attempts[GetCacheKey(IdCliente) + "_FALLOS"];
        }
        else
          attempts.Add(GetCacheKey(IdCliente) + "_FALLOS", 0);
        IntentosFallo++;
        if (IntentosFallo > this.failsBeforeWait)
        {
          int Segundos = IntentosFallo - 1 - this.failsBeforeWait;
          Segundos = (int)Math.Pow(2, Segundos);
          Segundos *= this.baseWaitSeconds;
          if (attempts.ContainsKey(GetCacheKey(IdCliente) + "_LOCKED"))
            attempts[GetCacheKey(IdCliente) + "_LOCKED"] = DateTime.Now.AddSeconds(Segundos);
          else
            attempts.Add(GetCacheKey(IdCliente) + "_LOCKED", DateTime.Now.AddSeconds(Segundos));
        }
        attempts[GetCacheKey(IdCliente) + "_FALLOS"] = IntentosFallo;
      }
      if(Locked(IdCliente))
        lastInvalidAccess = strAccesoInvalid + separator + LockedText(IdCliente);
      else
        lastInvalidAccess = strAccesoInvalid;
    }

    private string GetCacheKey(string IdCliente)
    {
      return "JV_DAL_PASSPOLITY_" + IdCliente;
    }

    #endregion Private


    /// <summary>
    /// Indica si la contraseña proporcionada es la contraseña por defecto.
    /// </summary>
    /// <param name="Password">Contraseña a validar.</param>
    public bool isDefaultPassword(string Password)
    {
      if (caseSensitive == false)
        Password = Password.ToUpper();
      return GetDefaultPass(false) == Password;
    }

    

  }
}
