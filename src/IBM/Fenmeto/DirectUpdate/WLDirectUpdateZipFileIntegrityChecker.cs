/*
 * Checks a downloaded zip in isolated storage against an RSA signature kept as Base64 text in the
 * file's last 512 bytes. verify reads the signature from that trailer, overwrites the trailer with
 * spaces, reads the whole file back, and checks it with SHA-256 against a public key parsed from
 * the configured X.509 SubjectPublicKeyInfo blob. The signature must be read before the trailer is
 * reset, and the reset changes the file on disk whatever the result. A missing or blank key makes
 * verify return true. A key that fails to parse, a bad signature or any exception makes it return
 * false.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;

namespace IBM.Fenmeto.DirectUpdate
{
    internal class WLDirectUpdateZipFileIntegrityChecker
    {
        public WLDirectUpdateZipFileIntegrityChecker()
        {
        }
        /// <summary>
        /// Size of the trailer at the end of the file that holds the Base64 signature followed by
        /// padding; both reading and blanking seek this far back from the end.
        /// </summary>
        private static int PADDING_LENGTH = 512;
        /// <summary>
        /// Marks where the signature text ends in the trailer, and is also the fill byte written
        /// over the trailer before hashing.
        /// </summary>
        private static byte PADDING_VALUE = (byte)' ';

        public bool verify(string file)
        {
            try
            {
                string base64EncodedPublicKey = WLConfig.getWLConfig().getDirectUpdatePublicKey();
                // A null, empty or whitespace-only key turns validation off and reports success.
                if (base64EncodedPublicKey == null || base64EncodedPublicKey.Trim().Length <= 0)
                {
                    WLUtils.LOG("Direct update public key is not set, skipping validation!");
                    return true;
                }

                byte[] publicKeyBytes = Convert.FromBase64String(base64EncodedPublicKey);
                // Order matters: the signature must be read before resetZipFileComment overwrites
                // those bytes, and readFile must come after so the hashed data has the blanked
                // trailer.
                byte[] signatureBytes = getZipFileSignature(file);
                resetZipFileComment(file);
                byte[] fileBytes = readFile(file);

                // Returns null on any unexpected tag or OID, and execution then falls through to
                // return false.
                RSACryptoServiceProvider rsa = DecodeX509PublicKey(publicKeyBytes);
                if (rsa != null)
                {
                    var sha256 = new SHA256Managed();
                    // The SHA256Managed instance only supplies its Type, which tells VerifyData to
                    // hash fileBytes with SHA-256 before the RSA check.
                    return rsa.VerifyData(fileBytes, sha256.GetType(), signatureBytes);
                }
            }
            catch (Exception e)
            {
                // Bad Base64, short or missing files, truncated key bytes and a trailer with no
                // padding byte all end here and make verify return false.
                WLUtils.LOG("Direct update signature validation failed", e);
            }
            return false;
        }

        /// <summary>
        /// Walks the DER bytes by hand: the outer SEQUENCE, then the algorithm SEQUENCE whose OID
        /// must equal rsaOIDSequence, then a BIT STRING wrapping a SEQUENCE of two INTEGERs, the
        /// modulus and the exponent.
        /// </summary>
        private RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509key)
        {
            //sequence that represents OID in the algorithm identifier sequence
            byte[] rsaOIDSequence = new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

            MemoryStream ms = new MemoryStream(x509key);
            BinaryReader reader = new BinaryReader(ms);

            //Subject Public Key Info Structure : SEQUENCE(Algorithm Identifier(OID & NULL), Subject Public Key(NULL, Public Key))
            if (reader.ReadByte() == 0x30)
            {
                // The outer length is read only to move past it; parsing is driven by the tags
                // that follow.
                ReadASNLength(reader);
            }
            else
            {
                WLUtils.LOG("Direct update signature validation failed : Invalid Subject Public Key Info Sequence");
                return null;
            }

            int identifierSequenceLength = 0;
            //Algorithm Identifier sequence
            if (reader.ReadByte() == 0x30)
            {
                // Kept so that whatever follows the OID inside the algorithm identifier can be
                // skipped.
                identifierSequenceLength = ReadASNLength(reader);
            }
            else
            {
                WLUtils.LOG("Direct update signature validation failed : Invalid Algorithm Identifier Sequence");
                return null;
            }

            //Identifier Object
            if (reader.ReadByte() == 0x06)
            {
                int length = ReadASNLength(reader);
                byte[] identifierBytes = new byte[length];
                reader.Read(identifierBytes, 0, identifierBytes.Length);
                if (!identifierBytes.SequenceEqual(rsaOIDSequence))
                {
                    WLUtils.LOG("Direct update signature validation failed : Invalid Algorithm");
                    return null;
                }

                // Takes 2 bytes off for the OID tag and its one-byte length, leaving the
                // parameters. Example: a 13-byte identifier with a 9-byte OID leaves 13 - 2 - 9 =
                // 2 bytes to skip.
                int remainingAlgorithmIdentifierLength = identifierSequenceLength - 2 - identifierBytes.Length;
                //Skip the algorithm identifier bytes
                reader.ReadBytes(remainingAlgorithmIdentifierLength);
            }

            //Subject Public Key
            if (reader.ReadByte() == 0x03)
            {
                // The BIT STRING length is discarded, and the next byte, the BIT STRING's
                // unused-bits count, is skipped.
                ReadASNLength(reader);
                reader.ReadByte();
                //Now Public Key Info Structure : ASN Sequnce (TAG(0x02), LENGTH, VALUE(MODULUS), TAG(0x02), LENGTH, VALUE(EXPONENT))
                if (reader.ReadByte() == 0x30)
                {
                    ReadASNLength(reader);
                    if (reader.ReadByte() == 0x02)
                    {
                        int length = ReadASNLength(reader);
                        byte[] modulusBytes = new byte[length];
                        reader.Read(modulusBytes, 0, modulusBytes.Length);

                        //In any case if the first byte is 0x00 then remove that byte, (ASN encoding padds \x00 for prefix if the byte stream is treated as negative number)
                        if (modulusBytes[0] == 0x00)
                        {
                            // RSAParameters takes unsigned big-endian values, so the sign byte is
                            // dropped. For example, a 257-byte modulus with a leading zero becomes
                            // 256 bytes.
                            byte[] trimmedMod = new byte[modulusBytes.Length - 1];
                            Array.Copy(modulusBytes, 1, trimmedMod, 0, (modulusBytes.Length - 1));
                            modulusBytes = trimmedMod;
                        }

                        if (reader.ReadByte() == 0x02)
                        {
                            int exponentLength = ReadASNLength(reader);
                            byte[] exponent = new byte[exponentLength];
                            reader.Read(exponent, 0, exponent.Length);

                            // Only the modulus and exponent are imported, so this key can verify
                            // signatures but holds no private part.
                            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                            RSAParameters rsaParams = new RSAParameters();
                            rsaParams.Modulus = modulusBytes;
                            rsaParams.Exponent = exponent;

                            rsa.ImportParameters(rsaParams);
                            return rsa;
                        }
                    }
                }
            }
            WLUtils.LOG("Direct update signature validation failed : Problems reading Modulus & Exponent");
            return null;
        }

        /// <summary>
        /// Decodes a DER length. Below 128 the byte is the length itself. Otherwise its low bits
        /// count the big-endian length bytes that follow, e.g. 0x82 0x01 0x0F gives size 2 and a
        /// length of 271.
        /// </summary>
        private int ReadASNLength(BinaryReader reader)
        {
            int length = reader.ReadByte();

            //if first byte matches with 0x80
            if ((length & 128) == 128)
            {
                // Only the low 4 bits are used, and at most 4 length bytes fit the buffer below.
                int size = (length & 15);
                byte[] lengthBytes = new byte[4];
                // The bytes are right-aligned in the 4-byte buffer, so 0x01 0x0F becomes 00 00 01
                // 0F.
                reader.Read(lengthBytes, (4 - size), size);
                // Reversed to little-endian so BitConverter on a little-endian platform reads 00
                // 00 01 0F as 271.
                Array.Reverse(lengthBytes);
                length = BitConverter.ToInt32(lengthBytes, 0);
            }

            return length;
        }

        /// <summary>
        /// Returns the decoded signature from the trailer. A file shorter than PADDING_LENGTH makes
        /// the seek fail and the exception propagates to verify.
        /// </summary>
        private byte[] getZipFileSignature(string file)
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
            IsolatedStorageFileStream isolatedStorageFileStream = null;

            byte[] paddingBytes = new byte[PADDING_LENGTH]; ;

            try
            {
                isolatedStorageFileStream = new IsolatedStorageFileStream(file, FileMode.Open, FileAccess.ReadWrite, isolatedStorageFile);
			
				//Read the last PADDING_LENGTH bytes from the file
				isolatedStorageFileStream.Seek(-PADDING_LENGTH, SeekOrigin.End);
				isolatedStorageFileStream.Read(paddingBytes, 0, PADDING_LENGTH);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (isolatedStorageFileStream != null)
                    isolatedStorageFileStream.Close();
            }

            //find the end of the signature
            int offset = 0;
            while (paddingBytes[offset++] != PADDING_VALUE) ;

            // The scan leaves offset one past the first space, so the string keeps that space,
            // which Base64 decoding ignores as whitespace. Example: a 256-byte signature is 344
            // characters, the space sits at index 344, and offset is 345. With no space in the
            // trailer the scan runs off the array and throws.
            byte[] comment = new byte[offset];
            Array.Copy(paddingBytes, 0, comment, 0, offset);

            //convert the base64 encoded string to bytes
            return Convert.FromBase64String(Encoding.UTF8.GetString(comment, 0, offset));
        }

        /// <summary>
        /// Overwrites the trailer in place with PADDING_VALUE. The file stays changed on disk after
        /// verification, whether it passes or fails.
        /// </summary>
        private void resetZipFileComment(string file)
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
            IsolatedStorageFileStream isolatedStorageFileStream = null;

            try
            {
                byte[] empty = new byte[PADDING_LENGTH];
				isolatedStorageFileStream = new IsolatedStorageFileStream(file, FileMode.Open, FileAccess.ReadWrite, isolatedStorageFile);
			
				//Write empty byte array in place of comment to remove it, 
				//so that actual signature is only used as the input
				isolatedStorageFileStream.Seek(-PADDING_LENGTH, SeekOrigin.End);
				
                // A new byte array is all zeros, so each byte is set to the padding value before
                // writing.
                for (int i = 0; i < PADDING_LENGTH; i++)
                {
                    empty[i] = PADDING_VALUE;
                }
                
                isolatedStorageFileStream.Write(empty, 0, PADDING_LENGTH);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (isolatedStorageFileStream != null)
                    isolatedStorageFileStream.Close();
            }
        }

        /// <summary>
        /// Reads the whole file into memory. The length is cast to int, so the file must fit in one
        /// array.
        /// </summary>
        private byte[] readFile(string file)
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
            IsolatedStorageFileStream isolatedStorageFileStream = null;

            byte[] data;

            try
            {
                isolatedStorageFileStream = new IsolatedStorageFileStream(file, FileMode.Open, FileAccess.Read, isolatedStorageFile);
				
				int length = (int)isolatedStorageFileStream.Length;
				data = new Byte[length];
				
				int offset = 0;
				int bytesRead;
				// Read may return fewer bytes than requested, so the loop keeps reading until it
				// returns 0.
				while ((bytesRead = isolatedStorageFileStream.Read(data, offset, length - offset)) > 0)
				{
					offset += bytesRead;
				}
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (isolatedStorageFileStream != null)
                    isolatedStorageFileStream.Close();
            }

            return data;
        }
    }
}
