using System;

namespace TivoPublisher
{
	/// <summary>
	/// Escapes a file name for a URL path and reads it back.
	/// </summary>
	public static class EncodingHelper
	{
		public static string EncodeUrl(string text)
		{
			return text == null ? null : Uri.EscapeDataString(text);
		}

		/// <summary>
		/// Returns null for null; a '+' stays a '+'.
		/// </summary>
		public static string DecodeUrl(string text)
		{
			return text == null ? null : Uri.UnescapeDataString(text);
		}
	}
}
