using System;
using System.IO;

namespace TivoCommon
{
    /// <summary>
    /// A copied recording in the output folder; its details come from the file's public XML.
    /// </summary>
    [Serializable]
    public class LocalFile : TivoFile
    {
        private readonly string m_localPath;

        /// <summary>
        /// error is TIVO_NO_INFO when the file holds no readable public XML, and
        /// InvalidArgumentError when the file is missing.
        /// </summary>
        public LocalFile(string path, out TivoError error)
        {
            m_localPath = path;
            error = TivoError.NoError;
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists)
            {
                error = TivoError.InvalidArgumentError;
                return;
            }
            Size = (ulong)fi.Length;
            try
            {
                Interop.TivoPublicUtils.TivoPublicUtils tpu = new Interop.TivoPublicUtils.TivoPublicUtilsClass();
                TivoPublicXmlParser.ParsePublicXml(tpu.ExtractPublicXML(path), this);
            }
            catch (Exception)
            {
                error = TivoError.TIVO_NO_INFO;
            }
        }

        public string LocalPath
        {
            get { return m_localPath; }
        }

        public string FileName
        {
            get { return Path.GetFileName(m_localPath); }
        }

        public override string ToString()
        {
            return base.ToString() + "\nPath: " + LocalPath;
        }
    }
}
