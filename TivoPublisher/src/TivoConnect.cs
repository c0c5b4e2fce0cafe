/*
 * Answers the query commands that clients send to browse this server. ProcessRequest reads the
 * Command parameter, dispatches to a builder method that returns an XmlDocument, and saves that
 * document to the response as uncached text/xml. A null document from a builder becomes a 500
 * response with an error message. Container queries fetch the show list through the shared remote
 * interface, page it with the anchor and count parameters, and turn each show into an Item
 * element. Each Item links back to the download and video-details handlers on port 8090 of the
 * host the client used. Format queries are answered from three lists filled once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using HPCommon;
using System.Web;
using System.Xml;
using System.Collections;
using System.IO;
using TivoCommon;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;

namespace TivoPublisher
{
	/// <summary>
	/// IsReusable is true, so one instance may serve many requests; the format lists are only read
	/// after the constructor fills them.
	/// </summary>
	public class TivoConnect : IHttpHandler
	{
		public const string ServerVersion = "1.0";

        /// <summary>
        /// Created once when the type initializes and shared by every instance. It supplies the
        /// show list, and also the output directory when this process has none of its own.
        /// </summary>
        private static readonly RemoteInterface ri = TivoCommon.TivoCommon.GetTivoRemoteControl();

		/// <summary>
		/// Used as the ContentType and SourceFormat of every show item and as the only supported
		/// video format.
		/// </summary>
		public static string MIME_TIVO_MPEG2 = "video/x-tivo-mpeg"; 

		/// <summary>
		/// Container types are formed by appending one of the suffixes below to this prefix, e.g.
		/// x-tivo-container/ + tivo-videos.
		/// </summary>
		private const string CONTAINER_MIME_TYPE = "x-tivo-container/";
		private const string CONTAINER_MIME_SERVER = "tivo-server";
		private const string CONTAINER_MIME_FOLDER = "folder";
		private const string CONTAINER_MIME_PLAYLIST = "playlist";
		private const string CONTAINER_MIME_TIVO_VIDEOS = "tivo-videos";
		private const string CONTAINER_MIME_TIVO_MUSIC = "tivo-music";
		private const string CONTAINER_MIME_TIVO_PHOTOS = "tivo-photos";

		private const string TIVO_GREEN_ICON = "urn:tivo:image:save-until-i-delete-recording";

		/// <summary>
		/// Command names are matched against the Command parameter ignoring case.
		/// </summary>
		public const string QUERY_CONTAINER = "QueryContainer";
		public const string QUERY_ITEM = "QueryItem";
		public const string QUERY_FORMATS = "QueryFormats";
		public const string QUERY_SERVER = "QueryServer";
		public const string FLUSH_SERVER = "FlushServer";
		public const string RESET_SERVER = "ResetServer";

		/// <summary>
		/// These two command values only redirect the client to fixed external pages.
		/// </summary>
		public const string IOWA = "Iowa";
        public const string WVU = "WVU";

		/// <summary>
		/// Each list gets one entry in the constructor. GetRequestedFormats returns a whole list
		/// for a wildcard request, or searches it for one exact type.
		/// </summary>
		private List<TivoPublishHelper.FormatStruct> supportedAudioTypes = new List<TivoPublishHelper.FormatStruct>();
		private List<TivoPublishHelper.FormatStruct> supportedImageTypes = new List<TivoPublishHelper.FormatStruct>();
		private List<TivoPublishHelper.FormatStruct> supportedVideoTypes = new List<TivoPublishHelper.FormatStruct>();

		HpAppLog log = new HpAppLog("Tivo Web Service");

		public TivoConnect()
		{
			TivoPublishHelper.FormatStruct mpegAudio = new TivoPublishHelper.FormatStruct("audio/mpeg", "MPEG Audio");
			TivoPublishHelper.FormatStruct jpegImage = new TivoPublishHelper.FormatStruct("image/jpeg", "JPEG Image");
			TivoPublishHelper.FormatStruct tivoMpeg2 = new TivoPublishHelper.FormatStruct(TivoConnect.MIME_TIVO_MPEG2, "TiVo MPEG2");

			supportedAudioTypes.Add(mpegAudio);
			supportedImageTypes.Add(jpegImage);
			supportedVideoTypes.Add(tivoMpeg2);
		}

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			XmlDocument resultDoc = null;
			// A missing parameter collection ends the request with 500 and no body.
			if (context.Request.Params == null)
			{
				context.Response.StatusCode = 500;
				log.Error("No parameters passed to TivoConnect");
				return;
			}

			string command = context.Request.Params["Command"];
			// A missing Command sets 500 and leaves the document null, so the internal-error text
			// below is written as well.
			if (String.IsNullOrEmpty(command))
			{
				context.Response.StatusCode = 500;
				log.Warn("No Command parameter passed to TivoConnect");
			}
			else if (command.Equals(QUERY_CONTAINER, StringComparison.InvariantCultureIgnoreCase))
			{
				resultDoc = QueryContainer(context);
			}
			else if (command.Equals(QUERY_ITEM, StringComparison.InvariantCultureIgnoreCase))
			{
				// QueryItem is answered with 404 and no body; the QueryItem methods below are not
				// called from this dispatcher.
				context.Response.StatusCode = 404;
				return;
			}
			else if (command.Equals(QUERY_FORMATS, StringComparison.InvariantCultureIgnoreCase))
			{
				resultDoc = QueryFormats(context.Request.Params);
			}
			else if (command.Equals(QUERY_SERVER, StringComparison.InvariantCultureIgnoreCase))
			{
				resultDoc = QueryServer();
			}
			else if (command.Equals(FLUSH_SERVER, StringComparison.InvariantCultureIgnoreCase))
			{
				resultDoc = FlushServer();
			}
			else if (command.Equals(RESET_SERVER, StringComparison.InvariantCultureIgnoreCase))
			{
				resultDoc = ResetServer();
			}
			else if (command.Equals(IOWA, StringComparison.InvariantCultureIgnoreCase))
			{
				// Response.Redirect with one argument ends the response, so the null-document
				// check below does not run for these two commands.
				context.Response.Redirect("http://www.youtube.com/watch?v=7p9xT-7-UkU");
			}
            else if(command.Equals(WVU, StringComparison.InvariantCultureIgnoreCase))
            {
                context.Response.Redirect("http://www.youtube.com/watch?v=59QCHyyIFc4 ");
            }
			else
			{
				// An unknown command writes this message and then reaches the null-document
				// branch, which appends the internal-error text after it.
				context.Response.StatusCode = 500;
				context.Response.Write("Unknown Command parameter");
			}

			if (resultDoc == null)
			{
				context.Response.StatusCode = 500;
				// The command is HTML-encoded before being echoed back in the message.
				context.Response.Write("Internal error when parsing " + HttpUtility.HtmlEncode(command) + ".  Other parameters may be wrong in the request.");
				return;
			}

			// all commands return text/xml
			context.Response.ContentType = "text/xml";
			context.Response.Cache.SetCacheability(HttpCacheability.NoCache);

			XmlElement el = resultDoc.DocumentElement;
			XmlComment comment = resultDoc.CreateComment("Copyright © 2009 Velvito-Calmelix Development Company, L.P.");
			// Placed after the root element, if any, so the comment sits at document level and the
			// root's content is unchanged.
			resultDoc.AppendChild(comment);

			// Saving writes the whole document, including the trailing comment, straight to the
			// response stream.
			resultDoc.Save(context.Response.OutputStream);
		}

		#region private utility methods

		/// <summary>
		/// Turns the AnchorItem parameter into the index where listing starts. That is the position
		/// just after the matched show, or 0 when the parameter is empty or matches nothing. E.g. a
		/// match at index 4 returns 5.
		/// </summary>
		private int GetAnchorIndexFromAnchorItem(string anchorItem, ArrayList shows)
		{
			if (string.IsNullOrEmpty(anchorItem))
			{
				return 0;
			}
			else
			{
				int found = -1;
				LocalFile l = TivoPublishHelper.GetShowFromUrlParam(anchorItem, shows, out found);
				// Either a null show or an index of -1 counts as no match.
				if (l == null || found == -1)
				{
                    log.Warn("No match for anchor = " + anchorItem);
					return 0;
				}
				else
				{
					return found + 1;
				}
			}
		}

		/// <summary>
		/// Appends one Item per show in the requested window to the document's root. It reports how
		/// many were added and where the window began, and the caller writes these into ItemCount
		/// and ItemStart.
		/// </summary>
		private XmlDocument GetShowsFromQuery(ArrayList shows, XmlDocument doc, string anchorItem, int anchorOffset, int requestedItemCount, HttpContext context, out int returnedShowCount, out int startIndex)
		{
			XmlElement el=doc.DocumentElement;
			int finish = requestedItemCount;
			startIndex = this.GetAnchorIndexFromAnchorItem(anchorItem, shows);

			// The anchor offset is added to the anchor index, and a negative sum is clamped to 0.
			// E.g. an anchor matched at index 4 gives 5, and an offset of -1 then gives 4.
			int start = startIndex + anchorOffset;

			startIndex = startIndex + anchorOffset;
			if(start < 0)
			{
				startIndex = 0;
			}
			else 
			{
				startIndex = start;
			}

			// With a limited count, finish becomes an exclusive end index. Start 4 and count 3
			// give finish 7, so items 4, 5 and 6 are added.
			if (requestedItemCount != TivoPublishHelper.ITEM_COUNT_UNLIMITED)
			{
				finish = finish + startIndex;
			}

			returnedShowCount = 0;
			int i;
			// The loop also stops at the end of the list. With 5 shows and start 4 only one item
			// is added, and a start past the end adds none.
			for (i = startIndex; i < shows.Count && (i < finish || requestedItemCount == TivoPublishHelper.ITEM_COUNT_UNLIMITED); i++)
			{
				el.AppendChild(GetTivoItemXml(shows[i] as LocalFile, doc, context));
			}
			// Taken from where the loop stopped rather than from the request, so this is the
			// number of Items actually appended.
			returnedShowCount = i - startIndex;
			return doc;
		}

		/// <summary>
		/// Returns the output directory's last write time as epoch text; where this process has no
		/// output directory, the running service's is used. If the directory is missing or reading
		/// it throws, the current time is used so the element is never empty.
		/// </summary>
		private string GetTivoOutputLastChangeDate()
		{
			string lastChangeDate=string.Empty;
			try
			{
				string outputDir = TivoCommon.TivoCommon.outputDir ?? ri.GetOutputDir();
				if (Directory.Exists(outputDir))
				{
					DirectoryInfo dir = new DirectoryInfo(outputDir);

					// The directory's last write time moves when entries are added to or removed
					// from it, so the value follows changes to the listing.
					lastChangeDate=TivoPublishHelper.DateTimeToEpochTime(dir.LastWriteTimeUtc);
				}
				else
				{
					lastChangeDate=TivoPublishHelper.DateTimeToEpochTime(DateTime.UtcNow);
				}
			}
			catch(Exception e)
			{
				log.Error("Error when creating LastChangeDate element: " + e.Message);
				lastChangeDate = TivoPublishHelper.DateTimeToEpochTime(DateTime.UtcNow);
			}
			return lastChangeDate;
		}

		/// <summary>
		/// Builds the fixed answer to a root container query: a single item, named after this
		/// machine, that stands for the video folder. The item links to a QueryContainer request
		/// for /NowPlaying on port 8090 of the host the request was sent to. ItemStart 0 and
		/// ItemCount 1 are fixed because this one item is the whole listing.
		/// </summary>
		private XmlDocument TopLevelContainer(string host)
		{
			XmlDocument doc = TivoPublishHelper.CreateStandardXmlDocument();
			XmlElement containerNode = doc.CreateElement("TiVoContainer");
			doc.AppendChild(containerNode);

			// insert Item element
			XmlElement itemStart = doc.CreateElement("ItemStart");
			itemStart.InnerText = "0";
			containerNode.AppendChild(itemStart);

			// insert ItemCount
			XmlElement itemCount = doc.CreateElement("ItemCount");
			itemCount.InnerText = "1";
			containerNode.AppendChild(itemCount);

			// insert Details element
			XmlElement subDetails = doc.CreateElement("Details");
			containerNode.AppendChild(subDetails);

			// Title
			XmlElement title1 = doc.CreateElement("Title");
			title1.InnerText = Environment.MachineName;
			subDetails.AppendChild(title1);

			// ContentType
			XmlElement realContentType1 = doc.CreateElement("ContentType");
			realContentType1.InnerText = CONTAINER_MIME_TYPE + CONTAINER_MIME_TIVO_VIDEOS;
			subDetails.AppendChild(realContentType1);

			// SourceFormat
			XmlElement realSourceFormat1 = doc.CreateElement("SourceFormat");
			realSourceFormat1.InnerText = CONTAINER_MIME_TYPE + CONTAINER_MIME_FOLDER;
			subDetails.AppendChild(realSourceFormat1);

			XmlElement item = doc.CreateElement("Item");
			containerNode.AppendChild(item);

			XmlElement details = doc.CreateElement("Details");
			item.AppendChild(details);

			XmlElement title = doc.CreateElement("Title");
			title.InnerText = Environment.MachineName;
			details.AppendChild(title);

			XmlElement contentType = doc.CreateElement("ContentType");
			contentType.InnerText = CONTAINER_MIME_TYPE + CONTAINER_MIME_TIVO_VIDEOS;
			details.AppendChild(contentType);

			XmlElement sourceFormat = doc.CreateElement("SourceFormat");
			sourceFormat.InnerText = CONTAINER_MIME_TYPE + CONTAINER_MIME_FOLDER;
			details.AppendChild(sourceFormat);

			XmlElement lastChangeDate = doc.CreateElement("LastChangeDate");
			lastChangeDate.InnerText = GetTivoOutputLastChangeDate();
			details.AppendChild(lastChangeDate);

			XmlElement links = doc.CreateElement("Links");
			item.AppendChild(links);

			XmlElement content = doc.CreateElement("Content");
			links.AppendChild(content);

			XmlElement url = doc.CreateElement("Url");
			// The Container value %2F is an encoded slash, so the linked request asks for
			// /NowPlaying. The port is fixed rather than taken from the request.
			url.InnerText = "http://" + host + ":" + 8090 + "/TivoConnect?Command=" + QUERY_CONTAINER + "&Container=%2FNowPlaying";
			content.AppendChild(url);

			XmlElement subContentType = doc.CreateElement("ContentType");
			subContentType.InnerText = CONTAINER_MIME_TYPE + CONTAINER_MIME_TIVO_VIDEOS;
			content.AppendChild(subContentType);

			return doc;
		}

		/// <summary>
		/// Handles QueryContainer requests. The root container gets the fixed top-level document.
		/// Any other Container value, or none, gets the whole show list, paged by AnchorItem,
		/// AnchorOffset and ItemCount.
		/// </summary>
		private XmlDocument RealQueryContainer(HttpContext context, ArrayList shows)
		{
			NameValueCollection reqParams = context.Request.Params;
			string container = string.Empty;
			int itemCount = TivoPublishHelper.ITEM_COUNT_UNLIMITED;
			string anchorItem = string.Empty;
			int anchorOffset = TivoPublishHelper.ANCHOR_OFFSET_DEFAULT;

			int returnedShowCount = 0;
			int startIndex = 0;

			TivoPublishHelper.Details details=TivoPublishHelper.Details.Basic;
			bool recurse=false;

			// Each parameter is read in its own try block. One that throws while being parsed
			// keeps its own default, and the remaining parameters are still read.
			try
			{
				container = reqParams["Container"];
			}
			catch {}
			try
			{
				details = TivoPublishHelper.GetDetails(reqParams["Details"]);
			}
			catch {}
			try
			{
				recurse = TivoPublishHelper.GetRecurseFlag(reqParams["Recurse"]);
			}
			catch {}
			try
			{
				itemCount = TivoPublishHelper.GetItemCount(reqParams["ItemCount"]);
			}
			catch {}
			try
			{
				anchorOffset = TivoPublishHelper.GetAnchorOffset(reqParams["AnchorOffset"]);
			}
			catch {}
			try
			{
				anchorItem= reqParams["AnchorItem"];
			}
			catch{}


			if (container != null)
			{
				// Both the plain slash and its encoded form, in either letter case, select the top
				// level. A null Container skips this check and lists shows.
				if (container.Equals("/") || container.Equals("%2F", StringComparison.InvariantCultureIgnoreCase))
				{
					return TopLevelContainer(context.Request.Url.Host);
				}
			}

			XmlDocument doc = TivoPublishHelper.CreateStandardXmlDocument();
			XmlElement containerNode = doc.CreateElement("TiVoContainer");
			doc.AppendChild(containerNode);

			// insert Item element
			XmlElement itemStart = doc.CreateElement("ItemStart");
			// ItemStart and ItemCount are added empty so they sit ahead of Details and the Items.
			// They are filled in after the shows have been appended.
			containerNode.AppendChild(itemStart);

			// insert ItemCount
			XmlElement itemCountEl = doc.CreateElement("ItemCount");
			containerNode.AppendChild(itemCountEl);

			// insert Details element
			XmlElement subDetails = doc.CreateElement("Details");
			containerNode.AppendChild(subDetails);

			// Title
			XmlElement title1 = doc.CreateElement("Title");
			title1.InnerText = Environment.MachineName;
			subDetails.AppendChild(title1);

			// ContentType
			XmlElement realContentType1 = doc.CreateElement("ContentType");
			realContentType1.InnerText = CONTAINER_MIME_TYPE + CONTAINER_MIME_TIVO_VIDEOS;
			subDetails.AppendChild(realContentType1);

			// SourceFormat
			XmlElement realSourceFormat1 = doc.CreateElement("SourceFormat");
			realSourceFormat1.InnerText = CONTAINER_MIME_TYPE + CONTAINER_MIME_FOLDER;
			subDetails.AppendChild(realSourceFormat1);

			XmlElement lastChangeDate = doc.CreateElement("LastChangeDate");
			lastChangeDate.InnerText = GetTivoOutputLastChangeDate();
			subDetails.AppendChild(lastChangeDate);

			XmlElement totalItems = doc.CreateElement("TotalItems");
			// TotalItems is the size of the full list, not of the page reported in ItemCount.
			totalItems.InnerText = shows.Count.ToString();
			subDetails.AppendChild(totalItems);

			doc = GetShowsFromQuery(shows, doc, anchorItem, anchorOffset, itemCount, context, out returnedShowCount, out startIndex);

			itemCountEl.InnerText = returnedShowCount.ToString();
			itemStart.InnerText = startIndex.ToString();

			return doc;
		}

		#endregion private utility methods

		/// <summary>
		/// Fetches the show list from the remote interface on every call; the overload below uses a
		/// list supplied by the caller instead.
		/// </summary>
		public XmlDocument QueryContainer(HttpContext context)
		{
			return RealQueryContainer(context, TivoPublishHelper.GetShows(ri));
		}

		public XmlDocument QueryContainer(HttpContext context, ArrayList shows)
		{
			return RealQueryContainer(context, shows);
		}

		/// <summary>
		/// Builds one Item element for a show: a Details block of metadata, and a Links block
		/// holding the download URL, a fixed icon and the video-details URL. The element is created
		/// by doc but not attached; the caller appends it.
		/// </summary>
		private XmlElement GetTivoItemXml(LocalFile show, XmlDocument doc, HttpContext context)
		{
			XmlElement item = doc.CreateElement("Item");
			XmlElement details = doc.CreateElement("Details");
			item.AppendChild(details);

			XmlElement title = doc.CreateElement("Title");
			title.InnerText = show.Title;
			details.AppendChild(title);

			XmlElement contentType = doc.CreateElement("ContentType");
			contentType.InnerText = MIME_TIVO_MPEG2;
			details.AppendChild(contentType);

			XmlElement sourceFormat = doc.CreateElement("SourceFormat");
			sourceFormat.InnerText = MIME_TIVO_MPEG2;
			details.AppendChild(sourceFormat);

			// DateTime.MinValue marks an unknown capture date, and the element is then left out.
			if (show.CaptureDate != DateTime.MinValue)
			{
				XmlElement captureDate = doc.CreateElement("CaptureDate");
				captureDate.InnerText = TivoPublishHelper.DateTimeToEpochTime(show.CaptureDate);
				details.AppendChild(captureDate);
			}

			// The three file-time elements are appended here to fix their place in Details. They
			// get their text after the file has been read below.
			XmlElement creationDate = doc.CreateElement("CreationDate");
			details.AppendChild(creationDate);

			if (!String.IsNullOrEmpty(show.Description))
			{
				XmlElement description = doc.CreateElement("Description");
				description.InnerText = show.Description;
				details.AppendChild(description);
			}

			XmlElement duration = doc.CreateElement("Duration");
			// Written as milliseconds from the TimeSpan, e.g. 30 minutes gives 1800000.
			duration.InnerText = show.Duration.TotalMilliseconds.ToString();
			details.AppendChild(duration);

			if (!String.IsNullOrEmpty(show.EpisodeTitle))
			{
				XmlElement episodeTitle = doc.CreateElement("EpisodeTitle");
				episodeTitle.InnerText = show.EpisodeTitle;
				details.AppendChild(episodeTitle);
			}

			XmlElement fileName = doc.CreateElement("FileName");
			fileName.InnerText = show.FileName; // no URI encoding needed
			details.AppendChild(fileName);

			// Both size elements carry the same value and are left out when the size is 0 or less.
			if (show.Size > 0)
			{
				XmlElement sourceSize = doc.CreateElement("SourceSize");
				sourceSize.InnerText = show.Size.ToString();
				details.AppendChild(sourceSize);

				XmlElement contentSize = doc.CreateElement("ContentSize");
				contentSize.InnerText = show.Size.ToString();
				details.AppendChild(contentSize);
			}

			XmlElement hd = doc.CreateElement("HighDefinition");
			details.AppendChild(hd);
			if (show.HighDefinition)
				hd.InnerText = "Yes";
			else
				hd.InnerText = "No";

			XmlElement lastAccessDate = doc.CreateElement("LastAccessDate");
			details.AppendChild(lastAccessDate);

			XmlElement lastChangeDate = doc.CreateElement("LastChangeDate");
			details.AppendChild(lastChangeDate);

			string accessTime = string.Empty;
			string lastTime = string.Empty;
			string creationTime = string.Empty;

			FileInfo fi;
			try
			{
				// If the local file is missing, or reading its times throws, all three dates fall
				// back to the current time so none is left empty.
				if (File.Exists(show.LocalPath))
				{
					fi = new FileInfo(show.LocalPath);

					accessTime = TivoPublishHelper.DateTimeToEpochTime(fi.LastAccessTimeUtc);
					lastTime = TivoPublishHelper.DateTimeToEpochTime(fi.LastWriteTimeUtc);
					creationTime = TivoPublishHelper.DateTimeToEpochTime(fi.CreationTimeUtc);
				}
				else
				{
					accessTime = TivoPublishHelper.DateTimeToEpochTime(DateTime.UtcNow);
					lastTime = TivoPublishHelper.DateTimeToEpochTime(DateTime.UtcNow);
					creationTime = TivoPublishHelper.DateTimeToEpochTime(DateTime.UtcNow);
				}
			}
			catch (Exception ex)
			{
				accessTime = TivoPublishHelper.DateTimeToEpochTime(DateTime.UtcNow);
				lastTime = TivoPublishHelper.DateTimeToEpochTime(DateTime.UtcNow);
				creationTime = TivoPublishHelper.DateTimeToEpochTime(DateTime.UtcNow);

				log.Error("Exception when trying to get access/change: " + ex.Message);
			}
			lastAccessDate.InnerText = accessTime;
			lastChangeDate.InnerText = lastTime;
			creationDate.InnerText = creationTime;

			XmlElement links = doc.CreateElement("Links");
			item.AppendChild(links);

			XmlElement content = doc.CreateElement("Content");
			links.AppendChild(content);


			XmlElement contType = doc.CreateElement("ContentType");
			contType.InnerText = MIME_TIVO_MPEG2;
			content.AppendChild(contType);

			XmlElement url = doc.CreateElement("Url");
			url.InnerText = BuildDownloadUrl(show, context.Request.Url.Host); // need Url encoding here
			content.AppendChild(url);

			XmlElement customIcon = doc.CreateElement("CustomIcon");
			links.AppendChild(customIcon);

			XmlElement customContentType = doc.CreateElement("ContentType");
			customContentType.InnerText = "image/*";
			customIcon.AppendChild(customContentType);

			XmlElement acceptsParams = doc.CreateElement("AcceptsParams");
			acceptsParams.InnerText = "No";
			customIcon.AppendChild(acceptsParams);

			XmlElement urlIcon = doc.CreateElement("Url");
			// Every show gets the same fixed icon URN.
			urlIcon.InnerText = TIVO_GREEN_ICON;
			customIcon.AppendChild(urlIcon);

			XmlElement tivoDetail = doc.CreateElement("TiVoVideoDetails");
			links.AppendChild(tivoDetail);

			XmlElement tivoUrl = doc.CreateElement("Url");
			tivoUrl.InnerText = BuildVideoDetailsUrl(show, context.Request.Url.Host); // need Url encoding here
			tivoDetail.AppendChild(tivoUrl);

			XmlElement tivoType = doc.CreateElement("ContentType");
			tivoType.InnerText = "text/xml";
			tivoDetail.AppendChild(tivoType);

			XmlElement acceptsParamsTivo = doc.CreateElement("AcceptsParams");
			acceptsParamsTivo.InnerText = "No";
			tivoDetail.AppendChild(acceptsParamsTivo);

			return item;
		}

		/// <summary>
		/// Both URL builders point at handlers on fixed port 8090 of the host the client used. The
		/// file name is passed through EncodingHelper.EncodeUrl before being placed in the path.
		/// </summary>
		[SuppressMessage("Microsoft.Security", "CA2102:CatchNonClsCompliantExceptionsInGeneralHandlers")]
		public string BuildDownloadUrl(LocalFile l, string host)
		{
			string newUrl = "http://" + host + ":" + 8090 + "/Download/" + EncodingHelper.EncodeUrl(l.FileName);

			return newUrl;
		}
		[SuppressMessage("Microsoft.Security", "CA2102:CatchNonClsCompliantExceptionsInGeneralHandlers")]
		public string BuildVideoDetailsUrl(LocalFile l, string host)
		{
			string newUrl = "http://" + host + ":" + 8090 + "/TivoVideoDetails/"
				+ EncodingHelper.EncodeUrl(l.FileName);

			return newUrl;
		}

		/// <summary>
		/// Wraps a single show's Item in a TiVoItem root element.
		/// </summary>
		private XmlDocument RealQueryItem(HttpContext context, LocalFile show)
		{
			TivoPublishHelper.GetDetails(context.Request.Params["Details"]);

			XmlDocument doc = TivoPublishHelper.CreateStandardXmlDocument();
			XmlElement el = doc.CreateElement("TiVoItem");
			doc.AppendChild(el);
			el.AppendChild(GetTivoItemXml(show, doc, context));

			return doc;
		}

		/// <summary>
		/// A null show gives a null document.
		/// </summary>
		public XmlDocument QueryItem(HttpContext context, LocalFile show)
		{
			if (show == null)
				return null;

			return RealQueryItem(context, show);
		}

		/// <summary>
		/// Finds the show named by the Url query parameter, parsed from the original request URL,
		/// and returns null when nothing matches.
		/// </summary>
		public XmlDocument QueryItem(HttpContext context)
		{
            string orig = context.Request.Url.OriginalString;
            NameValueCollection reqParams = HttpUtility.ParseQueryString(orig);

            LocalFile show = TivoPublishHelper.GetShowFromUrlParam(reqParams["Url"], TivoPublishHelper.GetShows(ri));
			if (show == null)
			{
                log.Error("Did not find item to match QueryItem request, URL was (no show found): " + context.Request.Url.OriginalString);
				return null;
			}

			return RealQueryItem(context, show);
		}

		/// <summary>
		/// Writes one Format element, holding ContentType and Description, for each list entry in
		/// list order. An empty list gives a TiVoFormats root with no children.
		/// </summary>
		private XmlDocument BuildFormatDoc(List<TivoPublishHelper.FormatStruct> formats)
		{
			XmlDocument format_doc = TivoPublishHelper.CreateStandardXmlDocument();

			XmlElement root = format_doc.CreateElement("TiVoFormats");
			format_doc.AppendChild(root);

			foreach (TivoPublishHelper.FormatStruct format_type in formats)
			{
				XmlElement tiVoFormatEl = format_doc.CreateElement("Format");
				root.AppendChild(tiVoFormatEl);

				XmlElement contentTypeEl = format_doc.CreateElement("ContentType");
				contentTypeEl.InnerText = format_type.contentType;
				tiVoFormatEl.AppendChild(contentTypeEl);

				XmlElement descriptionEl = format_doc.CreateElement("Description");
				descriptionEl.InnerText = format_type.description;
				tiVoFormatEl.AppendChild(descriptionEl);
			}
			return format_doc;
		}

		private XmlDocument GetRequestedFormats(string requestedFormat)
		{
			if (requestedFormat.StartsWith("audio", StringComparison.InvariantCultureIgnoreCase))
			{
				if (requestedFormat.Equals("audio/*", StringComparison.InvariantCultureIgnoreCase))
				{
					return BuildFormatDoc(supportedAudioTypes);
				}
				else
				{
					List<TivoPublishHelper.FormatStruct> format_list = new List<TivoPublishHelper.FormatStruct>();
					string format_sub = TivoPublishHelper.RemoveLeadingSubstr(requestedFormat, "audio/");
					// Only mpeg is accepted after the audio/ prefix; a null remainder counts as no
					// match.
					if ((format_sub != null) && format_sub.Equals("mpeg", StringComparison.InvariantCultureIgnoreCase))
					{
						TivoPublishHelper.FormatStruct type = supportedAudioTypes.Find(
							delegate(TivoPublishHelper.FormatStruct fs)
							{
								// Find compares exactly and case-sensitively against the stored
								// content type, which the constructor sets to this same literal.
								return fs.contentType == "audio/mpeg";
							});
						format_list.Add(type);
						return BuildFormatDoc(format_list);
					}
				}
				return null;
			}
			else if (requestedFormat.StartsWith("image", StringComparison.InvariantCultureIgnoreCase))
			{
				if (requestedFormat.Equals("image/*", StringComparison.InvariantCultureIgnoreCase))
				{
					return BuildFormatDoc(supportedImageTypes);
				}
				else
				{
					List<TivoPublishHelper.FormatStruct> format_list = new List<TivoPublishHelper.FormatStruct>();
					string format_sub = TivoPublishHelper.RemoveLeadingSubstr(requestedFormat, "image/");
					if ((format_sub != null) && format_sub.Equals("jpeg", StringComparison.InvariantCultureIgnoreCase))
					{
						TivoPublishHelper.FormatStruct type = supportedImageTypes.Find(
							delegate(TivoPublishHelper.FormatStruct fs)
							{
								return fs.contentType == "image/jpeg";
							});
						format_list.Add(type);
						return BuildFormatDoc(format_list);
					}
				}
				return null;
			}
			else if (requestedFormat.StartsWith("video", StringComparison.InvariantCultureIgnoreCase))
			{
				if (requestedFormat.Equals("video/*", StringComparison.InvariantCultureIgnoreCase))
				{
					return BuildFormatDoc(supportedVideoTypes);
				}
				else
				{
					List<TivoPublishHelper.FormatStruct> format_list = new List<TivoPublishHelper.FormatStruct>();
					// No prefix is stripped for video: the whole string must equal the single
					// supported MIME type, ignoring case.
					if (requestedFormat.Equals(TivoConnect.MIME_TIVO_MPEG2, StringComparison.InvariantCultureIgnoreCase))
					{
						TivoPublishHelper.FormatStruct type = supportedVideoTypes.Find(
							delegate(TivoPublishHelper.FormatStruct fs)
							{
								return fs.contentType == TivoConnect.MIME_TIVO_MPEG2;
							});
						format_list.Add(type);
						return BuildFormatDoc(format_list);
					}
				}
				return null;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Reads and decodes SourceFormat. A null or empty value, or one that does not start with
		/// audio, image or video, returns null, which ProcessRequest turns into a 500.
		/// </summary>
		public XmlDocument QueryFormats(NameValueCollection reqParams)
		{
			string requestedFormat = reqParams["SourceFormat"];
			requestedFormat = EncodingHelper.DecodeUrl(requestedFormat);

			if ((requestedFormat == null) ||
		 (requestedFormat.Length <= 0) ||
		 (!requestedFormat.StartsWith("audio", StringComparison.InvariantCultureIgnoreCase) &&
		  !requestedFormat.StartsWith("image", StringComparison.InvariantCultureIgnoreCase) &&
		  !requestedFormat.StartsWith("video", StringComparison.InvariantCultureIgnoreCase)))
			{
				return null;
			}
			else
			{
				return GetRequestedFormats(requestedFormat);
			}
		}

		/// <summary>
		/// Returns the standard empty document; nothing on the server is reset here.
		/// </summary>
		public XmlDocument ResetServer()
		{
			XmlDocument doc = TivoPublishHelper.CreateStandardXmlDocument();
			return doc;
		}

		/// <summary>
		/// Describes this server. Version and InternalVersion both carry ServerVersion, and Comment
		/// holds the add-in name from TivoCommon.
		/// </summary>
		public XmlDocument QueryServer()
		{
			XmlDocument doc = TivoPublishHelper.CreateStandardXmlDocument();

			XmlElement root = doc.CreateElement("TiVoServer");
			doc.AppendChild(root);

			XmlElement version = doc.CreateElement("Version");
			version.InnerText = ServerVersion;
			root.AppendChild(version);

			XmlElement internalName = doc.CreateElement("InternalName");
			internalName.InnerText = "Example MediaSmart Server";
			root.AppendChild(internalName);

			XmlElement internalVersion = doc.CreateElement("InternalVersion");
			internalVersion.InnerText = ServerVersion;
			root.AppendChild(internalVersion);

			XmlElement organization = doc.CreateElement("Organization");
			organization.InnerText = "Velvito Calmelix";
			root.AppendChild(organization);

			XmlElement comment = doc.CreateElement("Comment");
			comment.InnerText = TivoCommon.TivoCommon.GetAddInName();
			root.AppendChild(comment);

			return doc;
		}

		/// <summary>
		/// As with ResetServer, only the standard empty document is returned, and nothing is
		/// cleared here.
		/// </summary>
		public XmlDocument FlushServer()
		{
			XmlDocument doc = TivoPublishHelper.CreateStandardXmlDocument();
			return doc;
		}
	}
}
