/*
 * Subclasses choose the file through GetRequestedFileInfo, and ProcessRequest serves it. Only the
 * first range of a Range header is read, as inclusive start and end offsets; it gets 206 with
 * Content-Range, or 416 when empty. The slice is streamed unbuffered with TransmitFile.
 */
using System;
using System.IO;
using System.Web;

namespace TivoPublisher
{
	/// <summary>
	/// Serves the file that GetRequestedFileInfo names, whole or, for a Range request such as
	/// "bytes=100-199", the asked bytes with 206; 404 when it names none.
	/// </summary>
	public abstract class RangeRequestHandlerBase : IHttpHandler
	{
		public abstract FileInfo GetRequestedFileInfo(HttpContext context);

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			FileInfo file = GetRequestedFileInfo(context);
			if (file == null || !file.Exists)
			{
				context.Response.StatusCode = 404;
				return;
			}
			long length = file.Length;
			long start = 0;
			// An empty file gives end -1, so a ranged request gets 416 and a plain one sends zero
			// bytes.
			long end = length - 1;
			string range = context.Request.Headers["Range"];
			if (!String.IsNullOrEmpty(range) && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
			{
				string[] bounds = range.Substring("bytes=".Length).Split(',')[0].Split('-');
				long from, to;
				// Suffix form: "bytes=-300" on 1000 bytes gives 700-999, and a suffix longer than
				// the file starts at 0.
				if (bounds[0].Length == 0 && long.TryParse(bounds[1], out to))
				{
					start = Math.Max(0, length - to);
				}
				else if (long.TryParse(bounds[0], out from))
				{
					start = from;
					if (bounds.Length > 1 && long.TryParse(bounds[1], out to))
					{
						// An end past the file is clipped: "bytes=100-5000" on 1000 bytes gives
						// 100-999, and "bytes=100-" keeps end 999.
						end = Math.Min(to, length - 1);
					}
				}
				// Also catches a start at or beyond the length, such as "bytes=1000-" on 1000
				// bytes (start 1000, end 999).
				if (start > end)
				{
					context.Response.StatusCode = 416;
					context.Response.AddHeader("Content-Range", "bytes */" + length);
					return;
				}
				context.Response.StatusCode = 206;
				context.Response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + length);
			}
			context.Response.ContentType = TivoConnect.MIME_TIVO_MPEG2;
			context.Response.AddHeader("Accept-Ranges", "bytes");
			context.Response.AddHeader("Content-Length", (end - start + 1).ToString());
			context.Response.BufferOutput = false;
			context.Response.TransmitFile(file.FullName, start, end - start + 1);
		}
	}
}
