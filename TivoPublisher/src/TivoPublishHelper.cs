/*
 * Static helpers that turn request parameter strings into typed values with logged fallbacks,
 * build an XML document carrying a declaration, fetch the transferred shows from a
 * RemoteInterface, convert dates to hex epoch strings, and map a request URL to one of those
 * shows. GetShowFromUrlParam calls FileNameFromUrl to strip known URL prefixes and a Format
 * suffix, then compares the result with each show's file name, ignoring case, and reports the
 * match's position through an out parameter. Failures return defaults, empty lists or null rather
 * than throwing, and are written to a shared static log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using TivoCommon;
using System.IO;

namespace TivoPublisher
{
	/// <summary>
	/// Description: Common functions used by the TivoPublisher library
	/// </summary>
	public static class TivoPublishHelper
	{
		/// <summary>
		/// Special constant for a PagedQueryFlag object where the caller requests all of the items.
		/// </summary>
		public const int ITEM_COUNT_UNLIMITED = -1;

		/// <summary>
		/// Special constant for a PagedQueryFlag object where the caller does not specify an offset
		/// </summary>
		public const int ANCHOR_OFFSET_DEFAULT = 0;


		private static HPCommon.HpAppLog log = new HPCommon.HpAppLog("Tivo Web Service");

		public struct FormatStruct
		{
			public readonly string contentType;
			public readonly string description;

			public FormatStruct(string type, string desc)
			{
				contentType = type;
				description = desc;
			}
		}

		public enum Details
		{
			Basic,
			Optimal,
			All
		};

		public enum SortOrder
		{
			Type,
			Title,
			CaptureDate,
			CreationDate,
			LastChangeDate,
			Random,
		};
		
		/// <summary>
		/// Null, empty or unrecognised strings all give Basic; matching ignores case, so "optimal"
		/// gives Optimal.
		/// </summary>
		public static Details GetDetails(string detailsString)
		{
			if(string.IsNullOrEmpty(detailsString))
			{
				return Details.Basic;
			}

			if(detailsString.Equals("Basic", StringComparison.InvariantCultureIgnoreCase))
			{
				return Details.Basic;
			}
			else if(detailsString.Equals("Optimal", StringComparison.InvariantCultureIgnoreCase))
			{
				return Details.Optimal;
			}
			else if(detailsString.Equals("All", StringComparison.InvariantCultureIgnoreCase))
			{
				return Details.All;
			}
			else
			{
				log.Warn("Unknown Details parameter = " + detailsString + " -- Defaulting to Basic");
				return Details.Basic;
			}
		}

		/// <summary>
		/// The returned document holds only an XML 1.0 declaration with ISO-8859-1 encoding, so
		/// callers append the root element after it.
		/// </summary>
		public static XmlDocument CreateStandardXmlDocument()
		{
			XmlDocument xml = new XmlDocument();

			XmlDeclaration xmldecl;
			xmldecl = xml.CreateXmlDeclaration("1.0", "ISO-8859-1", null);
			xml.AppendChild(xmldecl);

			return xml;
		}

		/// <summary>
		/// Both an error code from the remote interface and a thrown exception produce an empty
		/// list, so an empty result alone does not distinguish no shows from a failure.
		/// </summary>
		public static ArrayList GetShows(RemoteInterface ri)
		{
			List<LocalFile> shows = null;
			try
			{
				TivoError err;
				shows = ri.GetTransferredShows(out err);

				if(err != TivoError.NoError)
				{
					return new ArrayList();
				}

				return new ArrayList(shows);
			}
			catch(Exception e)
			{
				log.Error("Exception when getting list of transferred shows.\n" + e.Message);
				return new ArrayList();
			}
		}

		/// <summary>
		/// Returns the text after the first case-insensitive occurrence of substr, e.g. ("Key=abc",
		/// "key=") gives "abc"; null comes back when mainStr is null, substr is absent, or nothing
		/// follows it.
		/// </summary>
		public static string RemoveLeadingSubstr(string mainStr, string substr)
		{
			if(mainStr == null)
			{
				return null;
			}

			int keyPos = mainStr.IndexOf(substr, StringComparison.InvariantCultureIgnoreCase);
			if(keyPos < 0)
			{
				return null;
			}

			keyPos += substr.Length;
			if(keyPos >= mainStr.Length)
			{
				return null;
			}

			return mainStr.Substring(keyPos);
		}



		#region Parameter Helpers

		/// <summary>
		/// Unparseable input falls back to 0 with a warning, while negative numbers pass through
		/// unchanged.
		/// </summary>
		public static int GetAnchorOffset(string anchorOffset)
		{
			if(string.IsNullOrEmpty(anchorOffset))
			{
				return ANCHOR_OFFSET_DEFAULT;
			}

			try
			{
				return Int32.Parse(anchorOffset);
			}
			catch(Exception e)
			{
				log.Warn("Couldn't parse AnchorOffset parameter (" + anchorOffset + "): " + e.Message);
				return ANCHOR_OFFSET_DEFAULT;
			}
		}

		/// <summary>
		/// Empty or unparseable input gives ITEM_COUNT_UNLIMITED (-1), the same value an explicit
		/// "-1" produces.
		/// </summary>
		public static int GetItemCount(string itemCount)
		{
			if(string.IsNullOrEmpty(itemCount))
			{
				return ITEM_COUNT_UNLIMITED;
			}

			try
			{
				return Int32.Parse(itemCount);
			}
			catch(Exception e)
			{
				log.Warn("Couldn't parse ItemCount parameter (" + itemCount + "): " + e.Message);
				return ITEM_COUNT_UNLIMITED;
			}
		}

		/// <summary>
		/// Only "Yes", in any letter case, gives true.
		/// </summary>
		public static bool GetRecurseFlag(string recurse)
		{
			if(string.IsNullOrEmpty(recurse))
			{
				return false;
			}

			if(recurse.Equals("Yes", StringComparison.InvariantCultureIgnoreCase))
			{
				return true;
			}

			return false;
		}

		#endregion

		#region Conversion Methods

		/// <summary>
		/// Converts a Date/Time value to DVRC epoch time.  DVRC epoch / hex parameters begin with 0x (can be converted easily with windows calc)
		///  returns an empty string if unable to convert.
		/// </summary>
		/// <param name="d"></param>
		/// <returns></returns>
		public static string DateTimeToEpochTime(DateTime d)
		{
			// The subtraction ignores the DateTime Kind, so no time-zone conversion happens.
			TimeSpan ts = d - new DateTime(1970, 1, 1);

			double epoch = ts.TotalSeconds;
			if(epoch <= 0)
			{
				// this happens when recordings have never been watched
				return string.Empty;
			}
			// Example: 1000.6 seconds rounds to 1001, giving "0x3E9".
			ulong epochInt = (ulong)Math.Round(epoch, 0);
			return "0x" + epochInt.ToString("X");
		}

		#endregion

		#region Url helpers

		/// <summary>
		/// Overload for callers that don't need the show's position in the list.
		/// </summary>
		public static LocalFile GetShowFromUrlParam(string url, ArrayList shows)
		{
			int unusedIndex;
			return GetShowFromUrlParam(url, shows, out unusedIndex);
		}

		public static string FileNameFromUrl(string url)
		{
		string decodeUrl= EncodingHelper.DecodeUrl(url);
		
		// TivoWebPlus adds an extra URL prefix -- remove it.. and default to existing code below.
		if(decodeUrl.StartsWith("http://a/b?Container=/NowPlaying&id="))
			{ 
			// After this removal only the id value remains, and the steps below treat it like any
			// other path.
			decodeUrl= decodeUrl.Remove(0, ("http://a/b?Container=/NowPlaying&id=").Length );
			} 
			string strippedUrl = decodeUrl;
			// The test is pos > 0, so a marker at the very start is kept; otherwise everything
			// through the marker is dropped, e.g. "/x/Download/Show.TiVo" becomes "Show.TiVo".
			int pos = strippedUrl.IndexOf("/Download/");
			if(pos > 0)
			{
				strippedUrl = strippedUrl.Remove(0, pos + "/Download/".Length);
			}

			pos = strippedUrl.IndexOf("/TivoVideoDetails/");
			if(pos > 0)
			{
				strippedUrl = strippedUrl.Remove(0, pos + "/TivoVideoDetails/".Length);
			}

		     // Cuts from the first "?Format" to the end, so "Show.TiVo?Format=video/x-tivo-mpeg"
		     // becomes "Show.TiVo".
		     if(strippedUrl.Contains("?Format"))
			{
				strippedUrl = strippedUrl.Remove( strippedUrl.IndexOf("?Format"));
			}
     
		     return strippedUrl.Replace("%20", " "); // webkit browses don't decode back script

		}

		public static LocalFile GetShowFromUrlParam(string url, ArrayList shows, out int showIdx)
		{
			// showIdx stays -1 on every failure path, so it is meaningful only when a show is
			// returned.
			showIdx = -1;

			if(shows == null || shows.Count == 0 || url == null)
			{
				log.Error("Invalid argument to GetShowFromUrlParam, bailing");
				return null;
			}

			string file = FileNameFromUrl(url);

			if(string.IsNullOrEmpty(file))
			{
				log.Error("GetShowFromUrlParam: No File in query section in Url argument: " + url);
				return null;
			}

			showIdx = 0;
			foreach(LocalFile fileDesc in shows)
			{
				// Only the file-name part of LocalPath is compared, so shows with the same name in
				// different folders resolve to the earliest one in the list.
				var showFi= new FileInfo(fileDesc.LocalPath);
			 
				if(file.Equals(showFi.Name, StringComparison.InvariantCultureIgnoreCase))
				{
					log.Debug("Show Found.  Returning: " + fileDesc.LocalPath);
					return fileDesc;
				}
				// Incremented after each miss so that on a match showIdx equals the show's index
				// in the ArrayList.
				showIdx++;
			}
			showIdx = -1;
			log.Error("GetShowFromUrlParam: No matching show found. Url=" + url + "\nFile=" + file );
			return null;
		}
		#endregion 
	}
}
