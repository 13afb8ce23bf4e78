/*
 * Renders a text string as a 256x256 QR code, saves it as JPEG bytes and passes them to the
 * database function SetQRCode over an ASA connection, returning that function's integer result.
 * Any exception is logged through _logs and 0 is returned; _dbg appends loaded assembly names and
 * code bases to a separate log.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using ZXing;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using ZXing.Common;
using Dapper;
using iAnywhere.Data.AsaClient;
using System.Data.Common;

namespace qrlib
{
	public class QRLib
	{
		public static void _dbg ()
		{
			var logfile = @"c:\GALTEDOR\Logs\qrlib_assm.log";

			using (var fs = File.Open ( logfile, FileMode.OpenOrCreate )) {
				// Seeking to the end makes OpenOrCreate append to earlier entries instead of
				// overwriting them.
				fs.Seek ( 0, SeekOrigin.End );

				var sb = new StringBuilder ();
				sb.Append ( @" *" + Environment.NewLine + Environment.NewLine + @" ----------------------- * " + Environment.NewLine );

				var assemblies = (from asm in AppDomain.CurrentDomain.GetAssemblies () orderby asm.GetName().Name select asm);

				foreach ( var assembly in assemblies ) {
					sb.Append ( assembly.GetName().Name + "  " + assembly.GetName().CodeBase + "  " + Environment.NewLine );
				};

				sb.Append ( @" * ----------------------- * " + Environment.NewLine );

				// Log text is written as code page 1251 bytes, which keeps Cyrillic messages
				// readable.
				var info = Encoding.GetEncoding ( 1251 ).GetBytes ( sb.ToString () );
				fs.Write ( info, 0, info.Length );
			}
		}

		static void _logs (string info)
		{
			var logfile = @"c:\GALTEDOR\Logs\qrlib.log";

			using (var fs = File.Open ( logfile, FileMode.OpenOrCreate )) {
				fs.Seek ( 0, SeekOrigin.End );

				var recinfo = info + Environment.NewLine;
				var bbuff = Encoding.GetEncoding ( 1251 ).GetBytes ( recinfo );
				fs.Write ( bbuff, 0, bbuff.Length );
			}
		}

		public static int CreateQRCode (string dsn, string data)
		{
			int retcode = 0;
			try {

				// A connection string lacking "Password" is only logged, and execution continues
				// either way.
				var passwordIndex = dsn.IndexOf ( "Password" );
				if ( passwordIndex >= 0 ) {
				} else {
					_logs ( @"Получена некорректная строка подключения!" );
				}

				// Null or blank data skips encoding and the database call, so 0 is returned.
				if ( string.IsNullOrWhiteSpace ( data ) ) {
				} else {
					var utf8 = Encoding.GetEncoding ( @"UTF-8" );
					var win1251 = Encoding.GetEncoding ( "Windows-1251" );

					// The round trip through Windows-1251 replaces characters that code page
					// cannot represent before the text is encoded as UTF-8.
					byte[] win1251Bytes = win1251.GetBytes ( data );
					byte[] utf8Bytes = Encoding.Convert ( win1251, utf8, win1251Bytes );
					String stemp = utf8.GetString ( utf8Bytes );

					var qrwriter = new BarcodeWriter
					{
						Options = new QrCodeEncodingOptions
						{
							DisableECI = true,
							CharacterSet = "UTF-8",
							Width = 256,
							Height = 256
						},
						Format = BarcodeFormat.QR_CODE
					};

					Bitmap bitmap;
					// The writer's bitmap is copied and disposed at once, and the copy is disposed
					// after saving.
					using (var written = qrwriter.Write ( stemp ))
						bitmap = new Bitmap ( written );

					// преобразование изображения в байт-массив
					byte[] qrbyte = null;
					using (bitmap)
					using (var stream = new MemoryStream()) {
						bitmap.Save ( stream, System.Drawing.Imaging.ImageFormat.Jpeg );
						qrbyte = stream.ToArray ();
					}

					// сохранение штрихкода в БД
					using (AsaConnection connection = new AsaConnection ( dsn )) {
						// The byte array fills the single ? placeholder, and the scalar result
						// becomes the return code.
						retcode = connection.ExecuteScalar<int> ( @"select SetQRCode( ? )", new { qrbyte }, null, null, CommandType.Text );
					}
				}

			}
			catch ( Exception ee ) {
				_logs ( ee.Message );
			};

			return retcode;
		}


	}

}
