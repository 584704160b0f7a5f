// Replacement of the Syncfusion API, written from the code's calls (Syncfusion.XlsIO): the password to open
// a workbook. NPOI 2.7.2 cannot write encrypted workbooks, so the files NPOI writes are encrypted here,
// following Microsoft's published [MS-OFFCRYPTO] and [MS-XLS] specifications: .xlsx with ECMA-376 Standard
// encryption (AES-128), .xls with RC4 encryption of the BIFF8 record stream; NPOI's compound-file code
// writes the containers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NPOI.POIFS.FileSystem;

namespace Syncfusion.XlsIO.Implementation
{
    internal static class WorkbookEncryption
    {
        /// <summary>Writes an .xlsx package encrypted with the password (ECMA-376 Standard encryption).</summary>
        public static void WriteEncryptedPackage(byte[] package, string password, Stream output)
        {
            byte[] salt = Random(16);
            byte[] key = StandardKey(password, salt);
            byte[] verifier = Random(16);
            byte[] verifierHash = new byte[32];
            using (SHA1 sha1 = SHA1.Create())
            {
                Array.Copy(sha1.ComputeHash(verifier), verifierHash, 20);
            }

            MemoryStream info = new MemoryStream();
            BinaryWriter w = new BinaryWriter(info);
            byte[] csp = Encoding.Unicode.GetBytes("Microsoft Enhanced RSA and AES Cryptographic Provider\0");
            w.Write((ushort)3);
            w.Write((ushort)2);
            w.Write(0x24u);                 // fCryptoAPI | fAES
            w.Write((uint)(32 + csp.Length));
            w.Write(0x24u);
            w.Write(0u);                    // SizeExtra
            w.Write(0x660Eu);               // AES-128
            w.Write(0x8004u);               // SHA-1
            w.Write(128u);
            w.Write(0x18u);                 // PROV_RSA_AES
            w.Write(0u);
            w.Write(0u);
            w.Write(csp);
            w.Write(16u);
            w.Write(salt);
            w.Write(AesEcb(key, verifier));
            w.Write(20u);
            w.Write(AesEcb(key, verifierHash));
            w.Flush();

            MemoryStream encrypted = new MemoryStream();
            BinaryWriter ew = new BinaryWriter(encrypted);
            ew.Write((ulong)package.Length);
            byte[] padded = new byte[(package.Length + 15) / 16 * 16];
            Array.Copy(package, padded, package.Length);
            ew.Write(AesEcb(key, padded));
            ew.Flush();

            POIFSFileSystem fs = new POIFSFileSystem();
            fs.CreateDocument(new MemoryStream(info.ToArray()), "EncryptionInfo");
            fs.CreateDocument(new MemoryStream(encrypted.ToArray()), "EncryptedPackage");
            WriteDataSpaces(fs);
            fs.WriteFileSystem(output);
        }

        /// <summary>The \006DataSpaces storage that names the encryption transform of the package.</summary>
        private static void WriteDataSpaces(POIFSFileSystem fs)
        {
            DirectoryEntry dataSpaces = fs.CreateDirectory("\u0006DataSpaces");

            MemoryStream version = new MemoryStream();
            BinaryWriter v = new BinaryWriter(version);
            WriteUnicodeLP(v, "Microsoft.Container.DataSpaces");
            for (int i = 0; i < 3; i++)
            {
                v.Write((ushort)1);
                v.Write((ushort)0);
            }
            v.Flush();
            dataSpaces.CreateDocument("Version", new MemoryStream(version.ToArray()));

            MemoryStream entry = new MemoryStream();
            BinaryWriter e = new BinaryWriter(entry);
            e.Write(1u);                    // one reference component
            e.Write(0u);                    // a stream
            WriteUnicodeLP(e, "EncryptedPackage");
            WriteUnicodeLP(e, "StrongEncryptionDataSpace");
            e.Flush();
            MemoryStream map = new MemoryStream();
            BinaryWriter m = new BinaryWriter(map);
            m.Write(8u);
            m.Write(1u);
            m.Write((uint)(entry.Length + 4));
            m.Write(entry.ToArray());
            m.Flush();
            dataSpaces.CreateDocument("DataSpaceMap", new MemoryStream(map.ToArray()));

            MemoryStream definition = new MemoryStream();
            BinaryWriter d = new BinaryWriter(definition);
            d.Write(8u);
            d.Write(1u);
            WriteUnicodeLP(d, "StrongEncryptionTransform");
            d.Flush();
            dataSpaces.CreateDirectory("DataSpaceInfo").CreateDocument("StrongEncryptionDataSpace", new MemoryStream(definition.ToArray()));

            MemoryStream primary = new MemoryStream();
            BinaryWriter p = new BinaryWriter(primary);
            string transformId = "{FF9A3F03-56EF-4613-BDD5-5A41C1D07246}";
            p.Write((uint)(8 + 4 + transformId.Length * 2));
            p.Write(1u);
            WriteUnicodeLP(p, transformId);
            WriteUnicodeLP(p, "Microsoft.Container.EncryptionTransform");
            for (int i = 0; i < 3; i++)
            {
                p.Write((ushort)1);
                p.Write((ushort)0);
            }
            p.Write(0u);                    // EncryptionName: empty
            p.Write(0u);                    // EncryptionBlockSize
            p.Write(0u);                    // CipherMode
            p.Write(4u);                    // Reserved
            p.Flush();
            dataSpaces.CreateDirectory("TransformInfo").CreateDirectory("StrongEncryptionTransform")
                      .CreateDocument("\u0006Primary", new MemoryStream(primary.ToArray()));
        }

        private static void WriteUnicodeLP(BinaryWriter w, string text)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            w.Write((uint)bytes.Length);
            w.Write(bytes);
            for (int i = bytes.Length; i % 4 != 0; i++)
            {
                w.Write((byte)0);
            }
        }

        /// <summary>The AES key for Standard encryption: SHA-1 hashed 50000 times over salt and password, then derived.</summary>
        private static byte[] StandardKey(string password, byte[] salt)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Concat(salt, Encoding.Unicode.GetBytes(password)));
                for (int i = 0; i < 50000; i++)
                {
                    hash = sha1.ComputeHash(Concat(BitConverter.GetBytes(i), hash));
                }
                hash = sha1.ComputeHash(Concat(hash, BitConverter.GetBytes(0)));
                byte[] buffer1 = new byte[64];
                byte[] buffer2 = new byte[64];
                for (int i = 0; i < 64; i++)
                {
                    buffer1[i] = (byte)(0x36 ^ (i < hash.Length ? hash[i] : 0));
                    buffer2[i] = (byte)(0x5C ^ (i < hash.Length ? hash[i] : 0));
                }
                byte[] derived = Concat(sha1.ComputeHash(buffer1), sha1.ComputeHash(buffer2));
                byte[] key = new byte[16];
                Array.Copy(derived, key, 16);
                return key;
            }
        }

        private static byte[] AesEcb(byte[] key, byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    return encryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Encrypts the Workbook stream of an .xls file with RC4: a FilePass record goes after the first BOF,
        /// the stream offsets that move are corrected, and record data is encrypted by stream position
        /// (a new RC4 key per 1024-byte block), except the records and fields [MS-XLS] leaves plain.
        /// </summary>
        public static void WriteEncryptedXls(byte[] xls, string password, Stream output)
        {
            POIFSFileSystem fs = new POIFSFileSystem(new MemoryStream(xls));
            byte[] stream;
            using (Stream input = fs.CreateDocumentInputStream("Workbook"))
            {
                MemoryStream copy = new MemoryStream();
                input.CopyTo(copy);
                stream = copy.ToArray();
            }

            byte[] salt = Random(16);
            byte[] keyDigest = Rc4KeyDigest(password, salt);
            byte[] verifier = Random(16);
            byte[] verifierHash;
            using (MD5 md5 = MD5.Create())
            {
                verifierHash = md5.ComputeHash(verifier);
            }
            Rc4 rc4 = new Rc4(BlockKey(keyDigest, 0));
            byte[] filePass = new byte[4 + 54];
            BitConverter.GetBytes((ushort)0x002F).CopyTo(filePass, 0);
            BitConverter.GetBytes((ushort)54).CopyTo(filePass, 2);
            BitConverter.GetBytes((ushort)1).CopyTo(filePass, 4);     // RC4
            BitConverter.GetBytes((ushort)1).CopyTo(filePass, 6);     // version 1.1
            BitConverter.GetBytes((ushort)1).CopyTo(filePass, 8);
            salt.CopyTo(filePass, 10);
            rc4.Transform(verifier).CopyTo(filePass, 26);
            rc4.Transform(verifierHash).CopyTo(filePass, 42);

            int bofLength = 4 + BitConverter.ToUInt16(stream, 2);
            byte[] result = new byte[stream.Length + filePass.Length];
            Array.Copy(stream, result, bofLength);
            Array.Copy(filePass, 0, result, bofLength, filePass.Length);
            Array.Copy(stream, bofLength, result, bofLength + filePass.Length, stream.Length - bofLength);
            int shift = filePass.Length;

            List<Tuple<int, int>> plain = new List<Tuple<int, int>>();
            int pos = bofLength + filePass.Length;
            while (pos + 4 <= result.Length)
            {
                int sid = BitConverter.ToUInt16(result, pos);
                int length = BitConverter.ToUInt16(result, pos + 2);
                int data = pos + 4;
                switch (sid)
                {
                    case 0x0085:                                    // BoundSheet8: lbPlyPos stays plain
                        AddToUInt32(result, data, shift);
                        plain.Add(Tuple.Create(data, 4));
                        break;
                    case 0x020B:                                    // Index: ibXF and rgibRw are stream offsets
                        for (int off = data + 12; off + 4 <= data + length; off += 4)
                        {
                            if (BitConverter.ToUInt32(result, off) != 0)
                            {
                                AddToUInt32(result, off, shift);
                            }
                        }
                        break;
                    case 0x00FF:                                    // ExtSST: ISSTInf.ib are stream offsets
                        for (int off = data + 2; off + 8 <= data + length; off += 8)
                        {
                            AddToUInt32(result, off, shift);
                        }
                        break;
                }
                if (sid == 0x0809 || sid == 0x002F || sid == 0x0194 || sid == 0x0195 || sid == 0x00E1 || sid == 0x0196 || sid == 0x0138)
                {
                    plain.Add(Tuple.Create(data, length));
                }
                pos = data + length;
            }

            bool[] skip = new bool[result.Length];
            foreach (Tuple<int, int> range in plain)
            {
                for (int i = range.Item1; i < range.Item1 + range.Item2 && i < skip.Length; i++)
                {
                    skip[i] = true;
                }
            }
            pos = bofLength + filePass.Length;
            byte[] keystream = null;
            int block = -1;
            while (pos + 4 <= result.Length)
            {
                int length = BitConverter.ToUInt16(result, pos + 2);
                for (int i = pos + 4; i < pos + 4 + length; i++)
                {
                    if (i / 1024 != block)
                    {
                        block = i / 1024;
                        keystream = new Rc4(BlockKey(keyDigest, block)).Transform(new byte[1024]);
                    }
                    if (!skip[i])
                    {
                        result[i] ^= keystream[i % 1024];
                    }
                }
                pos += 4 + length;
            }

            fs.Root.CreateOrUpdateDocument("Workbook", new MemoryStream(result));
            fs.WriteFileSystem(output);
        }

        private static void AddToUInt32(byte[] data, int offset, int amount)
        {
            BitConverter.GetBytes((uint)(BitConverter.ToUInt32(data, offset) + amount)).CopyTo(data, offset);
        }

        /// <summary>The 5-byte RC4 key digest from the password and salt.</summary>
        private static byte[] Rc4KeyDigest(string password, byte[] salt)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] passwordHash = md5.ComputeHash(Encoding.Unicode.GetBytes(password));
                byte[] buffer = new byte[21 * 16];
                for (int i = 0; i < 16; i++)
                {
                    Array.Copy(passwordHash, 0, buffer, i * 21, 5);
                    Array.Copy(salt, 0, buffer, i * 21 + 5, 16);
                }
                byte[] digest = new byte[5];
                Array.Copy(md5.ComputeHash(buffer), digest, 5);
                return digest;
            }
        }

        private static byte[] BlockKey(byte[] keyDigest, int block)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(Concat(keyDigest, BitConverter.GetBytes(block)));
            }
        }

        private static byte[] Random(int length)
        {
            byte[] bytes = new byte[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            a.CopyTo(c, 0);
            b.CopyTo(c, a.Length);
            return c;
        }

        /// <summary>The RC4 stream cipher.</summary>
        private class Rc4
        {
            private readonly byte[] s = new byte[256];
            private int i, j;

            public Rc4(byte[] key)
            {
                for (int k = 0; k < 256; k++)
                {
                    s[k] = (byte)k;
                }
                for (int k = 0, m = 0; k < 256; k++)
                {
                    m = (m + s[k] + key[k % key.Length]) & 255;
                    byte t = s[k];
                    s[k] = s[m];
                    s[m] = t;
                }
            }

            public byte[] Transform(byte[] data)
            {
                byte[] result = new byte[data.Length];
                for (int k = 0; k < data.Length; k++)
                {
                    i = (i + 1) & 255;
                    j = (j + s[i]) & 255;
                    byte t = s[i];
                    s[i] = s[j];
                    s[j] = t;
                    result[k] = (byte)(data[k] ^ s[(s[i] + s[j]) & 255]);
                }
                return result;
            }
        }
    }
}
