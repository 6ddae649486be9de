/*
 * Implements IMysqlService on one MySQL connection per service instance, built from the MySql
 * configuration section. The Connection property opens that connection on demand. Each public
 * method wraps its Adapter call in a using block, which disposes the connection when the call
 * ends. The finalizer closes the connection if it is still open.
 */
using Microsoft.Extensions.Configuration;
using MySql.Data.MySqlClient;
using Serilog;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using UsageReport.Modeli;

namespace UsageReport.Servisi
{
    public class MySqlService : IMysqlService
    {
        private MySqlConnection _connection;

        /// <summary>
        /// The connection string is built from MySql:Server, UserID, Password and Port; a missing
        /// Port setting reads as 0. No database is set here, since Adapter qualifies schemas or
        /// switches to them itself.
        /// </summary>
        public MySqlService(IConfiguration configuration)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            builder.Server = configuration["MySql:Server"];
            builder.UserID = configuration["MySql:UserID"];
            builder.Password = configuration["MySql:Password"];
            builder.Port = configuration.GetValue<uint>("MySql:Port");
            builder.CharacterSet = "utf8";
            _connection = new MySqlConnection(builder.ConnectionString);
            Log.Information(string.Format("TIMEOUT: {0}", _connection.ConnectionTimeout));
        }

        ~MySqlService()
        {
            CloseConnection();
        }
        
        private bool ConnectionOpen => _connection.State == System.Data.ConnectionState.Open;

        /// <summary>
        /// Every access opens the connection if it is not already open, so callers get either an
        /// open connection or an exception.
        /// </summary>
        public MySqlConnection Connection 
        { 
            get
            {
                OpenConnection();
                return _connection;
            }
        }

        /// <summary>
        /// Open failures are logged and then rethrown, so they reach the controller.
        /// </summary>
        private bool OpenConnection()
        {
            try
            {
                if (!ConnectionOpen)
                    _connection.Open();
                return ConnectionOpen;
            }
            catch (Exception e)
            {
                Log.Error("MySQL connection open error: " + e.Message);
                throw;
            }
        }
        
        private void CloseConnection()
        {
            if (_connection != null && ConnectionOpen)
                _connection.Close();
        }

        public async Task<List<License>> SveAktivacije()
        {
            // The getter runs once for the using and again for the argument; both return the same
            // instance, which is disposed when the awaited call completes.
            using (Connection)
            {
                return await Adapter.SveAktivacije(Connection);
            }
        }

        public async Task<List<Report>> KreirajReport()
        {
            using (Connection)
            {
                return await Adapter.KreirajReport(Connection);
            }
        }
    }
}
