// Stand-in for the DVR maker's COM helper (Interop.TivoPublicUtils), a Windows-only component.
// It keeps the shared media access key in the registry and reads the public XML chunk of a
// .tivo file: a 16-byte header ("TiVo", 2 bytes, 2 bytes of flags, 2 bytes, a 4-byte big-endian
// offset of the MPEG data, a 2-byte chunk count), then the chunks, each a 4-byte chunk size, a
// 4-byte data size, a 2-byte id, a 2-byte type (0 plain XML, 1 encrypted) and the data.
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Interop.TivoPublicUtils
{
    public class TivoPublicUtils
    {
        public const string SHARED_MAK_KEY = "Software\\TivoPublicUtils";

        public void SetSharedMAK(string mak)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SHARED_MAK_KEY))
            {
                key.SetValue("MediaAccessKey", mak ?? string.Empty);
            }
        }

        /// <summary>
        /// Returns the first plain XML chunk of the file; throws when the file is no .tivo file or
        /// has no plain chunk.
        /// </summary>
        public string ExtractPublicXML(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "TiVo")
                {
                    throw new InvalidDataException(path + " is not a .tivo file");
                }
                reader.ReadBytes(10);
                int chunkCount = ReadBigEndian(reader, 2);
                for (int i = 0; i < chunkCount; i++)
                {
                    int chunkSize = ReadBigEndian(reader, 4);
                    int dataSize = ReadBigEndian(reader, 4);
                    ReadBigEndian(reader, 2);
                    int type = ReadBigEndian(reader, 2);
                    byte[] data = reader.ReadBytes(dataSize);
                    reader.ReadBytes(chunkSize - 12 - dataSize);
                    if (type == 0)
                    {
                        return Encoding.UTF8.GetString(data).TrimEnd('\0');
                    }
                }
            }
            throw new InvalidDataException(path + " holds no public XML");
        }

        private static int ReadBigEndian(BinaryReader reader, int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new EndOfStreamException();
            }
            int value = 0;
            foreach (byte b in bytes)
            {
                value = (value << 8) | b;
            }
            return value;
        }
    }

    public class TivoPublicUtilsClass : TivoPublicUtils
    {
    }
}
