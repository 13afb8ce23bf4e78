/*
 * Tests run QRLib against a live database reached through AsaConnection. Each test calls a QRLib
 * method, then checks the result in one of two places: the stored row, read with Dapper, or the
 * log file QRLib writes. LogOf deletes the log before the call, so only that call's output is read
 * back, decoded as code page 1251.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;
using iAnywhere.Data.AsaClient;
using qrlib;
using Xunit;
using ZXing;

public class QRLibTests
{
	// The database and user that .ci/run creates.
	const string Dsn = "Server=127.0.0.1;User ID=qrlib;Password=qrlib;Database=qrlib";

	static string LogOf ( string logfile, Action call )
	{
		File.Delete ( logfile );
		call ();
		// A call that writes no log gives an empty string, so a Contains check fails and a
		// DoesNotContain check passes.
		return File.Exists ( logfile ) ? File.ReadAllText ( logfile, Encoding.GetEncoding ( 1251 ) ) : "";
	}

	static string LogOf ( Action call ) => LogOf ( @"c:\GALTEDOR\Logs\qrlib.log", call );

	static T Query<T> ( string sql, object param = null )
	{
		using ( var db = new AsaConnection ( Dsn ) )
			return db.ExecuteScalar<T> ( sql, param );
	}

	[Fact]
	public void Dbg_AppendsABlockNamingQRLibEachCall ()
	{
		var log = LogOf ( @"c:\GALTEDOR\Logs\qrlib_assm.log", () => { QRLib._dbg (); QRLib._dbg (); } );

		var blocks = log.Split ( new[] { " * ----------------------- * " }, StringSplitOptions.None );
		// Three pieces means exactly two separators, one per call; only the first two pieces are
		// checked for the QRLib header.
		Assert.Equal ( 3, blocks.Length );
		Assert.All ( blocks.Take ( 2 ), block => Assert.Contains ( "QRLib  file:", block ) );
	}

	[Fact]
	public void CreateQRCode_StoresEachTextAsAReadableCode ()
	{
		var last = 0;
		// The third case expects 日 to read back as "?" while № survives.
		foreach ( var (text, read) in new[] { ("qrlib 1", "qrlib 1"), ("Привет, мир", "Привет, мир"), ("日 №", "? №") } ) {
			var id = QRLib.CreateQRCode ( Dsn, text );
			// Ids must rise strictly across the successive inserts.
			Assert.True ( id > last );
			last = id;

			var jpeg = Query<byte[]> ( "select image from qrcode where id = ?", new { id } );
			Assert.Equal ( read, new BarcodeReader ().Decode ( new Bitmap ( new MemoryStream ( jpeg ) ) ).Text );
		}
	}

	[Fact]
	public void CreateQRCode_WarnsOfAConnectionStringWithoutPasswordAndStoresAnyway ()
	{
		const string warning = "Получена некорректная строка подключения!";
		var id = 0;

		// The test expects the warning for a string using Pwd, and none when Password comes first;
		// both calls must still store a row.
		Assert.Contains ( warning, LogOf ( () => id = QRLib.CreateQRCode ( "Server=127.0.0.1;User ID=qrlib;Pwd=qrlib;Database=qrlib", "pwd" ) ) );
		Assert.True ( id > 0 );

		Assert.DoesNotContain ( warning, LogOf ( () => id = QRLib.CreateQRCode ( "Password=qrlib;Server=127.0.0.1;User ID=qrlib;Database=qrlib", "password first" ) ) );
		Assert.True ( id > 0 );
	}

	[Fact]
	public void CreateQRCode_ReturnsZeroForBlankDataOrAnError ()
	{
		var rows = Query<long> ( "select count(*) from qrcode" );
		Assert.Equal ( 0, QRLib.CreateQRCode ( Dsn, " \t " ) );
		// Blank data must return 0 and leave the row count unchanged.
		Assert.Equal ( rows, Query<long> ( "select count(*) from qrcode" ) );

		// Nothing listens on port 1.
		var unreachable = Dsn + ";Port=1";
		// The driver's own error text for the unreachable port is captured, so QRLib is expected
		// to log that same message and return 0.
		var message = Assert.ThrowsAny<Exception> ( () => new AsaConnection ( unreachable ).Open () ).Message;
		var id = -1;
		Assert.Contains ( message, LogOf ( () => id = QRLib.CreateQRCode ( unreachable, "x" ) ) );
		Assert.Equal ( 0, id );
	}
}
