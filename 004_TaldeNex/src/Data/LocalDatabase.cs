using System;
using System.Data.SQLite;
using System.Threading;
using TaldeNex.Config;

namespace TaldeNex.Data
{
    /// <summary>
    /// Base SQLite local (local.db en la carpeta de datos): abre la conexión y crea el esquema
    /// que usa LocalFloorStore.
    /// </summary>
    public sealed class LocalDatabase : IDisposable
    {
        // Ids and table numbers are TEXT: a numeric affinity would turn "12" into an integer and
        // the store's GetString calls would then throw. Every table keeps its rowid, because
        // session items are read back in rowid order.
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS idempotency (
  restaurant_id TEXT NOT NULL, client_mutation_id TEXT NOT NULL, response_json TEXT, created_at TEXT,
  PRIMARY KEY (restaurant_id, client_mutation_id));
CREATE TABLE IF NOT EXISTS sync_outbox (
  id TEXT PRIMARY KEY, entity_type TEXT NOT NULL, payload_json TEXT NOT NULL, status TEXT NOT NULL,
  error TEXT, created_at TEXT);
CREATE TABLE IF NOT EXISTS sync_id_map (local_id TEXT PRIMARY KEY, cloud_id TEXT, entity_type TEXT);
CREATE INDEX IF NOT EXISTS ix_sync_id_map_cloud ON sync_id_map (cloud_id);
CREATE TABLE IF NOT EXISTS table_areas (id TEXT PRIMARY KEY, restaurant_id TEXT, name TEXT, sort_order INTEGER);
CREATE TABLE IF NOT EXISTS tables (
  id TEXT PRIMARY KEY, restaurant_id TEXT, area_id TEXT, number TEXT, capacity INTEGER, status TEXT,
  pos_x REAL, pos_y REAL);
CREATE TABLE IF NOT EXISTS table_sessions (
  id TEXT PRIMARY KEY, restaurant_id TEXT, table_id TEXT, status TEXT, guest_count INTEGER, waiter_name TEXT,
  session_number TEXT, subtotal NUMERIC, discount NUMERIC, total NUMERIC, comanda_round INTEGER, opened_at TEXT);
CREATE TABLE IF NOT EXISTS session_items (
  id TEXT PRIMARY KEY, session_id TEXT, dish_id TEXT, name TEXT, quantity INTEGER, unit_price NUMERIC,
  subtotal NUMERIC, kitchen_status TEXT, notes TEXT, paid_in_order_id TEXT, modifiers_json TEXT);
CREATE INDEX IF NOT EXISTS ix_session_items_session ON session_items (session_id);
CREATE TABLE IF NOT EXISTS menu_categories (id TEXT PRIMARY KEY, restaurant_id TEXT, name TEXT, sort_order INTEGER);
CREATE TABLE IF NOT EXISTS menu_dishes (
  id TEXT PRIMARY KEY, restaurant_id TEXT, category_id TEXT, name TEXT, price NUMERIC, salon_price NUMERIC,
  is_available_in_salon INTEGER, image TEXT);
CREATE TABLE IF NOT EXISTS cash_register_sessions (
  id TEXT PRIMARY KEY, restaurant_id TEXT, status TEXT, opened_by_name TEXT, opening_float INTEGER,
  expected_cash INTEGER, counted_cash INTEGER, difference INTEGER, opened_at TEXT, notes TEXT,
  terminal_id TEXT, terminal_name TEXT);
CREATE TABLE IF NOT EXISTS restaurant_terminals (
  id TEXT PRIMARY KEY, restaurant_id TEXT, name TEXT, is_active INTEGER, last_ping_at TEXT);
CREATE TABLE IF NOT EXISTS local_settings (key TEXT PRIMARY KEY, value TEXT);";

        // One connection per thread: an ADO.NET connection is not safe to share between the HTTP
        // threads and the sync timer.
        private readonly ThreadLocal<SQLiteConnection> _connections =
            new ThreadLocal<SQLiteConnection>(Open, true);

        public LocalDatabase()
        {
            LocalServerPaths.EnsureDirectories();
            // WAL (kept in the file) and each connection's busy timeout let the threads share the file.
            Execute("PRAGMA journal_mode=WAL;");
            Execute(Schema);
        }

        private static SQLiteConnection Open()
        {
            var connection = new SQLiteConnection("Data Source=" + LocalServerPaths.DatabasePath + ";Version=3;");
            connection.Open();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA busy_timeout=5000;";
                cmd.ExecuteNonQuery();
            }
            return connection;
        }

        /// <summary>Conexión abierta del hilo que llama.</summary>
        public SQLiteConnection Connection
        {
            get { return _connections.Value; }
        }

        public int Execute(string sql, params SQLiteParameter[] parameters)
        {
            using (var cmd = CreateCommand(sql, parameters))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>Primera columna de la primera fila; null si no hay fila o el valor es NULL.</summary>
        public object Scalar(string sql, params SQLiteParameter[] parameters)
        {
            using (var cmd = CreateCommand(sql, parameters))
            {
                var value = cmd.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        private SQLiteCommand CreateCommand(string sql, SQLiteParameter[] parameters)
        {
            var cmd = Connection.CreateCommand();
            cmd.CommandText = sql;
            if (parameters != null)
                cmd.Parameters.AddRange(parameters);
            return cmd;
        }

        public void Dispose()
        {
            foreach (var connection in _connections.Values)
                connection.Dispose();
            _connections.Dispose();
        }
    }
}
