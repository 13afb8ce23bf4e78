// Stand-in for the SQL Anywhere ADO.NET client, which no registry serves: AsaConnection hands
// each member on to a MariaDB connection of MySqlConnector, which binds "?" by position.
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace iAnywhere.Data.AsaClient
{
	public class AsaConnection : DbConnection
	{
		readonly MySqlConnection db;

		public AsaConnection ( string connectionString ) { db = new MySqlConnection ( connectionString ); }

		public override string ConnectionString { get => db.ConnectionString; set => db.ConnectionString = value; }
		public override string Database => db.Database;
		public override string DataSource => db.DataSource;
		public override string ServerVersion => db.ServerVersion;
		public override ConnectionState State => db.State;
		public override void ChangeDatabase ( string databaseName ) => db.ChangeDatabase ( databaseName );
		public override void Open () => db.Open ();
		public override void Close () => db.Close ();
		protected override DbTransaction BeginDbTransaction ( IsolationLevel isolationLevel ) => db.BeginTransaction ( isolationLevel );
		protected override DbCommand CreateDbCommand () => db.CreateCommand ();

		protected override void Dispose ( bool disposing )
		{
			if ( disposing )
				db.Dispose ();
			base.Dispose ( disposing );
		}
	}
}
