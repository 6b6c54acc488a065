/*
 * Opens a SQLite database file named after the given application code, creates a thirteen-column
 * table Data if it is missing, and makes sure it holds at least one row. The connection then stays
 * open for callers to share. GetValue, GetReader and ExecuteSQL run caller-supplied SQL on it,
 * show SQLite errors in a message box, and return null or false. The connection closes through
 * Dispose, or through the finalizer if Dispose is never called.
 */
using System;
using System.Windows.Forms;
using Mono.Data.Sqlite;

 
namespace BrileRex
{
	internal class CDatabase : IDisposable
	{
		string strDB ;
		SqliteConnection db;
		public CDatabase(string sApplicationCode)
		{
			try
			{
				// An application code of App gives the connection string data source="App.db".
				strDB = "data source=\"" + sApplicationCode + ".db\"";
				db = new SqliteConnection(strDB);
				db.Open();
				string s = "create table if not exists Data (HHJD4091 varchar(20), WW952DDN varchar(20), SD9917HH varchar(20), BA9923H7 varchar(20), BEBAX90S varchar(50), BBGB9877 varchar(20), HA76BK01 varchar(20), CT771X88 varchar(20), HG18HG19 varchar(50), AFG173I7 varchar(50), MMBD8899 varchar(50), ID173P5D varchar(50), R190TTJ1 varchar(1024))";
				SqliteCommand q = new SqliteCommand(s, db);
				q.ExecuteNonQuery();
				q.Dispose();
				s = "SELECT Count(*) FROM Data";
				q =new SqliteCommand(s, db);
				short iRowCount = Convert.ToInt16(q.ExecuteScalar());
				q.Dispose();
				// A new or empty table gets one row of thirteen empty strings, and a table that
				// already has rows is left unchanged.
				if (iRowCount == 0)
				{
					s = "INSERT INTO Data VALUES (\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\")";
					q = new SqliteCommand(s, db);
					q.ExecuteNonQuery();
					q.Dispose();
				}
			}
			catch(Exception oEx)
			{
				// Errors are shown to the user, then passed on, so no object is left without an open
				// connection.
				MessageBox.Show(oEx.Message);
				throw;
			}
		}

		~CDatabase()
		{
			// Any error is ignored here, including a null connection when the constructor threw
			// before assigning it.
			try 
			{
				db.Close();
				db = null;
			}
			catch
			{
			}
		}
		public void Dispose()
		{
			db.Close();
			GC.SuppressFinalize(this);
		}
		public SqliteConnection Connection
		{
			get{ return db ; }
		}
		public string DBName()
		{
			return(db.Database);
		}
		public object GetValue(string sSelect)
		{
			object value;
			try 
			{
				// Only SQLite errors are caught and turned into null, and other exceptions reach
				// the caller.
				using (SqliteCommand q =new SqliteCommand(sSelect, Connection))
					value = q.ExecuteScalar();
			}
			catch(SqliteException oEx)
			{
				MessageBox.Show(oEx.Message,"CDatabase::GetValue",MessageBoxButtons.OK,MessageBoxIcon.Error);
				value = null;
			}

			return value;
		}
		public SqliteDataReader GetReader(string sSelect)
		{
			SqliteDataReader dr;
			try 
			{
				using (SqliteCommand q =new SqliteCommand(sSelect, Connection))
					dr = q.ExecuteReader();

			}
			catch(SqliteException oEx)
			{
				MessageBox.Show(oEx.Message,"CDatabase::GetValue",MessageBoxButtons.OK,MessageBoxIcon.Error);
				dr = null ;
			}
			return dr;
		}
		public bool ExecuteSQL(string sSQL)
		{
			try 
			{
				using (SqliteCommand q =new SqliteCommand(sSQL, Connection))
				{
					// This is true only when rows changed, so a successful statement that changes
					// none also returns false.
					if(q.ExecuteNonQuery() > 0)	return true;
					else	  return false;
				}
			}
			catch(SqliteException oEx)
			{
				MessageBox.Show(oEx.Message,"CDatabase::ExecuteSQL",MessageBoxButtons.OK,MessageBoxIcon.Error);
				return false;
			}
		}
	}
}
