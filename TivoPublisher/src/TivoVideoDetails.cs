/*
 * Serves the video-details XML for one show. The request URL is matched against the show list from
 * the shared remote interface, and XML is extracted from the matched show's local file through an
 * interop component. That text is written back uncached as text/xml. No match, or an empty result,
 * ends the request with status 500.
 */
using System.Web;
using System.Collections;
using TivoCommon;

namespace TivoPublisher
{
	public class TivoVideoDetails : IHttpHandler
	{
        private static readonly RemoteInterface ri = TivoCommon.TivoCommon.GetTivoRemoteControl();

		HPCommon.HpAppLog log = new HPCommon.HpAppLog("Tivo Web Service");
		public TivoVideoDetails()
		{
		}

		public string GetRequestedFileInfo(HttpContext context)
		{
			LocalFile show = null;
            ArrayList shows = TivoPublishHelper.GetShows(ri);
			int found = 0;
			// The whole original request URL is passed for matching; the index returned through
			// found is not used here.
			show = TivoPublishHelper.GetShowFromUrlParam(context.Request.Url.OriginalString, shows, out found);
			if (show == null)
			{
                log.Error("(video details) no match for show, url was= " + context.Request.Url.OriginalString);
				return null;
			}
            Interop.TivoPublicUtils.TivoPublicUtils tpu = new Interop.TivoPublicUtils.TivoPublicUtilsClass();
            return tpu.ExtractPublicXML(show.LocalPath);
		}

		#region IHttpHandler Members
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			string xmlReturnString = GetRequestedFileInfo(context);
			if (string.IsNullOrEmpty(xmlReturnString))
			{
				log.Error("Could not get the XML for the requested file");
				context.Response.StatusCode = 500;
				return;
			}

			context.Response.ContentType = "text/xml";
			context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("ISO-8859-1");
			context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
			context.Response.StatusCode = 200;

			context.Response.Write(xmlReturnString);
		}

		#endregion
	}
}
