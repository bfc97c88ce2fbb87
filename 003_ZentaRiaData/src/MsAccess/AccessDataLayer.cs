using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Configuration;
using System.Text.RegularExpressions;

namespace ZentaRia.Data.MsAccess
{
  /// <summary>
  /// Clase para conectarse y ejecutar scripts para access
  /// </summary>
  public class AccessDataLayer : DataLayerBase
  {
    /// <summary>
    /// Constructor de la conexion
    /// </summary>
    public AccessDataLayer()
      : this(ConfigurationManager.AppSettings["MdbFile"],
      ConfigurationManager.AppSettings["MdbUser"],
      ConfigurationManager.AppSettings["MdbPassword"],
      ConfigurationManager.AppSettings["MdbProvider"])
    {
    }
    /// <summary>
    /// Constructor de la conexion
    /// </summary>
    /// <param name="mdbFile"></param>
    public AccessDataLayer(string mdbFile)
      : this(mdbFile,
      ConfigurationManager.AppSettings["MdbUser"],
      ConfigurationManager.AppSettings["MdbPassword"],
      ConfigurationManager.AppSettings["MdbProvider"])
    {
    }
    /// <summary>
    /// Constructor de la conexion
    /// </summary>
    /// <param name="mdbFile"></param>
    /// <param name="mdbProvider"></param>
    public AccessDataLayer(string mdbFile, string mdbProvider)
      : this(mdbFile,
      ConfigurationManager.AppSettings["MdbUser"],
      ConfigurationManager.AppSettings["MdbPassword"],
      mdbProvider)
    {
    }
    /// <summary>
    /// Constructor de la conexion
    /// </summary>
    /// <param name="mdbFile"></param>
    /// <param name="mdbUser"></param>
    /// <param name="mdbPassword"></param>
    /// <param name="mdbProvider"></param>
    public AccessDataLayer(string mdbFile, string mdbUser, string mdbPassword, string mdbProvider)
    {
      MdbFile = mdbFile;
      MdbUser = mdbUser;
      MdbPassword = mdbPassword;
      // A null provider falls back to ACE 12.0. An empty string is kept as it is.
      MdbProvider = mdbProvider ?? "Microsoft.ACE.OLEDB.12.0";
    }
    #region Propieties

    /// <summary>
    /// Cadena de conexion
    /// </summary>
    public string ConnectionString
    {
      get
      {
        // The file path is quoted so spaces are allowed. Values are inserted unescaped.
        string connectionString = string.Format("Provider={1};Data Source=\"{0}\";Persist Security Info=True", MdbFile, MdbProvider);
        // With a user, the password is a user password. Without one, it is the database password.
        if (!string.IsNullOrEmpty(MdbUser))
        {
          connectionString += string.Format(";User Id = {0}", MdbUser);
          if (!string.IsNullOrEmpty(MdbPassword))
            connectionString += string.Format(";Password = {0}", MdbPassword);
        }
        else if (!string.IsNullOrEmpty(MdbPassword))
          connectionString += string.Format(";Jet OLEDB:Database Password={0}", MdbPassword);

        return connectionString;
      }
    }

    /// <summary>
    /// Obtiene el archivo Mdb con el que se conecta
    /// </summary>
    public string MdbFile
    {
      get;
      private set;
    }

    /// <summary>
    /// Obtiene la contraseña con la que se conecta
    /// </summary>
    public string MdbPassword
    {
      get;
      private set;
    }
    /// <summary>
    /// Obtiene el proveedor para conectarse
    /// </summary>
    public string MdbProvider
    {
      get;
      private set;
    }

    /// <summary>
    /// Obtiene el usuario con el que se conecta
    /// </summary>
    public string MdbUser
    {
      get;
      private set;
    }
    #endregion

    #region SQL Commands
    /// <summary>
    /// Ejecuta un query y retorna el resultado del mismo
    /// </summary>
    /// <param name="commandText">Query a ejecutar</param>
    /// <param name="parameters">Valores de los parámetros en orden</param>
    /// <returns></returns>
    public override DataSet GetDataSet(string commandText, params object[] parameters)
    {
      using (var cnn = new OleDbConnection(ConnectionString))
      {
        OleDbDataAdapter adapter = new OleDbDataAdapter(PrepareCommand(cnn, null, commandText, parameters));
        DataSet ds = new DataSet();
        adapter.Fill(ds);
        // The using block also disposes the connection. The adapter opens and closes it as needed.
        if (cnn.State != ConnectionState.Closed)
          cnn.Close();
        return ds;
      }
    }

    /// <summary>
    /// Ejecuta un query a traves de una conexion específica
    /// </summary>
    /// <param name="connection">Conexion abierta de base de datos</param>
    /// <param name="transaction">Transaccion abierta</param>
    /// <param name="commandText">Query a ejecutar</param>
    /// <param name="retValue">Indica si retorna un valor o no</param>
    /// <param name="parameters">Valores de los parametros en orden</param>
    /// <returns></returns>
    internal object RunCommand(OleDbConnection connection, OleDbTransaction transaction, string commandText, bool retValue, params object[] parameters)
    {
      // The caller owns the connection and any transaction. The connection is opened here if
      // needed but left open.
      OleDbCommand cmd = PrepareCommand(connection, transaction, commandText, parameters);
      if (connection.State != ConnectionState.Open)
        connection.Open();
      if (retValue)
        return cmd.ExecuteScalar();
      return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Ejecuta un query
    /// </summary>
    /// <param name="commandText">Query a ejecutar</param>
    /// <param name="retValue">Indica si retorna un valor o no</param>
    /// <param name="parameters">Valores de los parámetros en orden</param>
    /// <returns></returns>
    protected override object RunCommand(string commandText, bool retValue, params object[] parameters)
    {
      object returnValue;
      using (var cnn = new OleDbConnection(ConnectionString))
      {
        returnValue = RunCommand(cnn, commandText, retValue, parameters);
        if (cnn.State != ConnectionState.Closed)
          cnn.Close();
      }

      return returnValue;
    }
    #endregion

    #region Methods

    protected override IDataParameter[] GetParameters(string commandText)
    {
      return GetParametersInternal(commandText);
    }
    /// <summary>
    /// Obtiene los parámetros a partir de un query
    /// </summary>
    /// <param name="commandText"></param>
    /// <returns></returns>
    private static OleDbParameter[] GetParametersInternal(string commandText)
    {
      string escapedAt = Regex.Escape("@");
      // Parameters are the distinct "@name" tokens in order of first appearance. For example, "@a,
      // @b, @a" gives [@a, @b].
      Regex rx = new Regex(escapedAt + @"\w+");
      List<string> uniqueParameters = new List<string>();
      foreach (Match match in rx.Matches(commandText))
      {
        if (!uniqueParameters.Contains(match.Value))
          uniqueParameters.Add(match.Value);
      }
      List<OleDbParameter> parameters = new List<OleDbParameter>();
      foreach (string parameter in uniqueParameters)
      {
        // Each parameter starts as DBNull until PrepareCommand assigns a value.
        parameters.Add(new OleDbParameter(parameter, DBNull.Value));
      }
      return parameters.ToArray();
    }
    /// <summary>
    /// Coloca los valores a los parámetros a utilizar
    /// </summary>
    /// <param name="connection">Conexión a la que pertenece el comando</param>
    /// <param name="transaction">Transacción abierta a la que pertenece el comanda</param>
    /// <param name="commandText">Query a ejecutar</param>
    /// <param name="parameters">Valores de parámetros</param>
    /// <returns></returns>
    private static OleDbCommand PrepareCommand(OleDbConnection connection, OleDbTransaction transaction, string commandText, params object[] parameters)
    {
      OleDbCommand command = new OleDbCommand(commandText, connection, transaction);
      // OLE DB binds by position, so values map to the distinct names in order of first
      // appearance. A repeated name takes a single value.
      if (parameters != null && parameters.Length > 0)
      {
        OleDbParameter[] qParams = GetParametersInternal(commandText);
        // The number of values must equal the number of distinct names, otherwise the call throws.
        if (qParams.Length != parameters.Length)
          throw new ArgumentOutOfRangeException("parameters");

        for (int i = 0; i < parameters.Length; i++)
        {
          object value = parameters[i];
          // Null becomes DBNull so the provider sends a database NULL.
          if (value == null)
            value = DBNull.Value;
          qParams[i].Value = value;
          command.Parameters.Add(qParams[i]);
        }
      }
      return command;
    }
    /// <summary>
    /// Ejecuta un query con un ConnectionManager activo
    /// </summary>
    /// <param name="connection">Conexión a la que pertenece el comando</param>
    /// <param name="commandText">Query a ejecutar</param>
    /// <param name="retValue">Indica si retorna un valor o no</param>
    /// <param name="parameters">Valores de parámetros</param>
    /// <returns></returns>
    private object RunCommand(OleDbConnection connection, string commandText, bool retValue, params object[] parameters)
    {
      return RunCommand(connection, null, commandText, retValue, parameters);
    }
    #endregion
  }
}
