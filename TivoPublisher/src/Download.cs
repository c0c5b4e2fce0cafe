using System.Collections;
using System.IO;
using System.Web;
using TivoCommon;

namespace TivoPublisher
{
	/// <summary>
	/// Handler to send a file
	/// </summary>
	public class Download : RangeRequestHandlerBase
	{
		private HPCommon.HpAppLog log = new HPCommon.HpAppLog("Tivo Web Service");
		private static readonly RemoteInterface ri = TivoCommon.TivoCommon.GetTivoRemoteControl(); 

		/// <summary>
		/// Ctor
		/// </summary>
		public Download()
		{
		}

		/// <summary>
		/// Returns null when no stored recording's file name matches the request URL. The show list
		/// is fetched again on every request, so new recordings become downloadable without a
		/// restart.
		/// </summary>
		public override FileInfo GetRequestedFileInfo(HttpContext context)
		{
			// new way of handling urls, linking back to files with ContentUrl:
			LocalFile showToPlay = null;
			ArrayList shows = TivoPublishHelper.GetShows(ri);
			int showIdx = 0;

			showToPlay = TivoPublishHelper.GetShowFromUrlParam(context.Request.Url.OriginalString, shows, out showIdx);

			if(showToPlay == null)
			{
				log.Error("(download) no match for show, url was= " + context.Request.Url.OriginalString);
				return null;
			}

			return new FileInfo(showToPlay.LocalPath);
		}
	}
}
