/*
 * Parses and produces the text header of an update package. ParsePackHead splits space-separated
 * fields (manufacturer, class, product, version, MD5, length, CRC, chip) into the fixed-size,
 * zero-terminated byte arrays of a Vb6824Fifo, and String2Hex turns the hex fields into raw bytes.
 * GetFileMD5, GetFileLenght and GetFileCRC16CCITT derive from a file the hex text those fields
 * carry: 32, 8 and 4 upper-case digits. GetByteLength measures every text field up to its first
 * zero byte. packHead must be built with initArrays true, because parsing writes into those arrays
 * by index.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;

namespace VB_FIFO
{
    public class Vb6824Fifo
    {
        private string otaFilePath = "";
        /// <summary>
        /// Holds the extension of the last path given to GetFileMD5.
        /// </summary>
        private string extension = "";

        /// <summary>
        /// WakeWord and language are sized by the constructor but are not written by ParsePackHead.
        /// </summary>
        public byte[] WakeWord;
        public byte[] manufacturer;
        public byte[] class_name;
        public byte[] productName;
        public byte[] language;
        public byte[] version;
        /// <summary>
        /// MD5 holds 32 hex characters plus a zero terminator, and MD5Bytes holds the 16 bytes
        /// decoded from them.
        /// </summary>
        public byte[] MD5;
        public byte[] MD5Bytes;
        /// <summary>
        /// lenght holds 8 hex digits plus a terminator, and lenghtBytes holds the 4 bytes decoded
        /// from them.
        /// </summary>
        public byte[] lenght;
        public byte[] lenghtBytes;
        /// <summary>
        /// crc holds 4 hex digits plus a terminator, and crcBytes holds the 2 decoded bytes.
        /// </summary>
        public byte[] crc;
        public byte[] crcBytes;
        /// <summary>
        /// Six chip characters plus a zero terminator.
        /// </summary>
        public byte[] chip;

        /// <summary>
        /// With initArrays false every field is an empty array. ParsePackHead then fails its first
        /// bounds check at i = 0 (0 &gt; -1), clears, and returns 0, so only the default form can
        /// be parsed into.
        /// </summary>
        public Vb6824Fifo(bool initArrays = true)
        {
            if (initArrays)
            {
                WakeWord = new byte[20];
                manufacturer = new byte[50];
                class_name = new byte[30];
                productName = new byte[20];
                language = new byte[10];
                version = new byte[10];
                MD5 = new byte[33];
                MD5Bytes = new byte[16];
                lenght = new byte[9];
                lenghtBytes = new byte[4];
                crc = new byte[5];
                crcBytes = new byte[2];
                chip = new byte[7];
            }
            else
            {
                // 初始化为空数组
                WakeWord = Array.Empty<byte>();
                manufacturer = Array.Empty<byte>();
                class_name = Array.Empty<byte>();
                productName = Array.Empty<byte>();
                language = Array.Empty<byte>();
                version = Array.Empty<byte>();
                MD5 = Array.Empty<byte>();
                MD5Bytes = Array.Empty<byte>();
                lenght = Array.Empty<byte>();
                lenghtBytes = Array.Empty<byte>();
                crc = Array.Empty<byte>();
                crcBytes = Array.Empty<byte>();
                chip = Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Zeroes every array in place and keeps its length, so all text fields read as empty and
        /// the instance can be parsed into again. ParsePackHead calls this before each error return
        /// that follows a field check.
        /// </summary>
        public void Clear()
        {
            Array.Clear(WakeWord, 0, WakeWord.Length);
            Array.Clear(manufacturer, 0, manufacturer.Length);
            Array.Clear(class_name, 0, class_name.Length);
            Array.Clear(productName, 0, productName.Length);
            Array.Clear(language, 0, language.Length);
            Array.Clear(version, 0, version.Length);
            Array.Clear(MD5, 0, MD5.Length);
            Array.Clear(MD5Bytes, 0, MD5Bytes.Length);
            Array.Clear(lenght, 0, lenght.Length);
            Array.Clear(lenghtBytes, 0, lenghtBytes.Length);
            Array.Clear(crc, 0, crc.Length);
            Array.Clear(crcBytes, 0, crcBytes.Length);
            Array.Clear(chip, 0, chip.Length);
        }

        /// <summary>
        /// Decodes two hex characters per byte from the start of hexStr and writes floor(length/2)
        /// bytes, capped at outputBytes.Length. A trailing odd character and any output bytes past
        /// that count are left untouched. Example: "1D0F" into a 2-byte array gives {0x1D, 0x0F}. A
        /// pair that is not hex makes Convert.ToByte throw FormatException.
        /// </summary>
        public void String2Hex(string hexStr, byte[] outputBytes)
        {
            if (string.IsNullOrEmpty(hexStr) || outputBytes == null) return;

            int length = Math.Min(hexStr.Length / 2, outputBytes.Length);
            for (int i = 0; i < length; i++)
            {
                string byteString = hexStr.Substring(i * 2, 2);
                outputBytes[i] = Convert.ToByte(byteString, 16);
            }
        }

        /// <summary>
        /// Returns the length of zero-terminated text: the index of the first zero byte, the whole
        /// length if there is none, and 0 for null. Example: {0x41, 0x42, 0, 0} gives 2.
        /// </summary>
        private static int GetByteLength(byte[] bytes)
        {
            if (bytes == null) return 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == 0)
                    return i;
            }
            return bytes.Length;
        }

        /// <summary>
        /// Reads the fields in a fixed order, each ending at a space (0x20) or at resourceLen. Each
        /// field's start is the sum of the earlier field lengths plus one separator per field.
        /// Returns the bytes consumed, or 0 for null or empty input or a rejected field. Example:
        /// "ABC X Y 1.0 &lt;32 hex&gt; 00001A2B 1D0F CHIP01" returns 4+2+2+4+33+9+5+7 = 66, since
        /// every counted field adds one for its separator, the last one too.
        /// </summary>
        public int ParsePackHead(byte[] resource, int resourceLen, ref Vb6824Fifo packHead)
        {
            if (resource == null || resourceLen <= 0)
                return 0;

            int index = 0;
            int i = 0;
            int j = 0;

            //Manufacturer
            j = 0;
            for (i = 0; i < resourceLen; i++)
            {
                // Here i equals j because this field starts at offset 0. When more input follows,
                // at most 49 non-space bytes are accepted, which leaves room for the terminator
                // written after the loop. A 50th byte clears packHead and fails the parse.
                if (i > packHead.manufacturer.Length - 1)
                {
                    packHead.Clear();
                    Console.WriteLine($"[{nameof(ParsePackHead)}][{MethodBase.GetCurrentMethod().GetMethodBody().MaxStackSize}]fs head info error");
                    return 0;
                }
                if (resource[i] != 0x20)
                {
                    packHead.manufacturer[j] = resource[i];
                    j++;
                }
                else
                {
                    break;
                }
            }
            packHead.manufacturer[j] = 0;
            int manufacturerLength = GetByteLength(packHead.manufacturer);
            index += manufacturerLength + 1;

            //class_name
            j = 0;
            int start1 = manufacturerLength + 1;
            for (i = start1; i < resourceLen; i++)
            {
                // Same rule as for the manufacturer, but counted by j: at most 29 characters
                // before the separating space.
                if (j > packHead.class_name.Length - 1)
                {
                    packHead.Clear();
                    Console.WriteLine($"[{nameof(ParsePackHead)}][{MethodBase.GetCurrentMethod().GetMethodBody().MaxStackSize}]fs head info error");
                    return 0;
                }
                if (resource[i] != 0x20)
                {
                    packHead.class_name[j] = resource[i];
                    j++;
                }
                else
                {
                    break;
                }
            }
            packHead.class_name[j] = 0;
            int class_nameLength = GetByteLength(packHead.class_name);
            index += class_nameLength + 1;

            //productName
            j = 0;
            int start2 = manufacturerLength + class_nameLength + 2;
            for (i = start2; i < resourceLen; i++)
            {
                if (j > packHead.productName.Length - 1)
                {
                    packHead.Clear();
                    Console.WriteLine($"[{nameof(ParsePackHead)}][{MethodBase.GetCurrentMethod().GetMethodBody().MaxStackSize}]fs head info error");
                    return 0;
                }
                if (resource[i] != 0x20)
                {
                    packHead.productName[j] = resource[i];
                    j++;
                }
                else
                {
                    break;
                }
            }
            packHead.productName[j] = 0;
            int productNameLength = GetByteLength(packHead.productName);
            index += productNameLength + 1;

            //version
            j = 0;
            int start3 = manufacturerLength + class_nameLength + productNameLength + 3;
            for (i = start3; i < resourceLen; i++)
            {
                if (j > packHead.version.Length - 1)
                {
                    packHead.Clear();
                    Console.WriteLine($"[{nameof(ParsePackHead)}][{MethodBase.GetCurrentMethod().GetMethodBody().MaxStackSize}]fs head info error");
                    return 0;
                }
                if (resource[i] != 0x20)
                {
                    packHead.version[j] = resource[i];
                    j++;
                }
                else
                {
                    // The dot check runs only when the version's ending space is found. Text such
                    // as "10", which has no '.', clears packHead and fails the whole parse.
                    string str = Encoding.ASCII.GetString(packHead.version).TrimEnd('\0');
                    if (!str.Contains("."))
                    {
                        packHead.Clear();
                        Console.WriteLine($"[{nameof(ParsePackHead)}][{MethodBase.GetCurrentMethod().GetMethodBody().MaxStackSize}]fs head info error");
                        return 0;
                    }
                    break;
                }
            }
            packHead.version[j] = 0;
            int versionLength = GetByteLength(packHead.version);
            index += versionLength + 1;

            //MD5
            byte[] MD5 = new byte[33];
            j = 0;
            int start4 = manufacturerLength + class_nameLength + productNameLength + versionLength + 4;
            for (i = start4; i < resourceLen; i++)
            {
                // The limit comes from packHead.MD5 (33), the same size as the local buffer, so at
                // most 32 hex characters are taken.
                if (j > packHead.MD5.Length - 1)
                {
                    packHead.Clear();
                    Console.WriteLine($"[{nameof(ParsePackHead)}][{MethodBase.GetCurrentMethod().GetMethodBody().MaxStackSize}]fs head info error");
                    return 0;
                }
                if (resource[i] != 0x20)
                {
                    MD5[j] = resource[i];
                    j++;
                }
                else
                {
                    break;
                }
            }
            MD5[j] = 0;
            int MD5Length = GetByteLength(MD5);
            // The whole 33-byte local buffer is copied, so any old bytes past the terminator in
            // packHead.MD5 become zero. The text is then decoded into the 16 MD5Bytes.
            Array.Copy(MD5, packHead.MD5, MD5.Length);
            String2Hex(Encoding.ASCII.GetString(MD5).TrimEnd('\0'), packHead.MD5Bytes);
            index += MD5Length + 1;

            //lenght
            byte[] lenght = new byte[9];
            // From here on, the length, crc and chip fields never fail the parse. The loop stops
            // once the 9-byte buffer holds 9 non-zero bytes, and a wrong count only clears the
            // field.
            j = 0;
            int start5 = manufacturerLength + class_nameLength + productNameLength + versionLength + MD5Length + 5;
            for (i = start5; i < resourceLen; i++)
            {
                if (GetByteLength(lenght) >= 9)
                {
                    break;
                }
                if (resource[i] != 0x20)
                {
                    lenght[j] = resource[i];
                    j++;
                }
                else
                {
                    break;
                }
            }
            int lenghtLength = GetByteLength(lenght);
            Array.Copy(lenght, packHead.lenght, lenght.Length);
            // A length field is used only with exactly 8 digits. Otherwise its text is cleared,
            // lenghtBytes keeps its earlier value, and lenghtLength is still added to later start
            // offsets.
            if (lenghtLength == 8)
            {
                // Example: "00001A2B" gives lenghtBytes {0x00, 0x00, 0x1A, 0x2B}, most significant
                // byte first, in the order the text reads.
                String2Hex(Encoding.ASCII.GetString(lenght).TrimEnd('\0'), packHead.lenghtBytes);
                index += lenghtLength + 1;
            }
            else
            {
                Array.Clear(packHead.lenght, 0, lenght.Length);
            }

            //crc
            byte[] crc = new byte[5];
            j = 0;
            int start6 = manufacturerLength + class_nameLength + productNameLength + versionLength + MD5Length + lenghtLength + 6;
            for (i = start6; i < resourceLen; i++)
            {
                if (GetByteLength(crc) >= 5)
                {
                    break;
                }
                if (resource[i] != 0x20)
                {
                    crc[j] = resource[i];
                    j++;
                }
                else
                {
                    break;
                }
            }
            int crcLength = GetByteLength(crc);
            Array.Copy(crc, packHead.crc, crc.Length);
            // Only exactly four digits are decoded into crcBytes and counted in index. Any other
            // count clears the crc text and leaves crcBytes as it was, yet crcLength still shifts
            // start7. Example: "1D0F" gives {0x1D, 0x0F}.
            if (crcLength == 4)
            {
                String2Hex(Encoding.ASCII.GetString(crc).TrimEnd('\0'), packHead.crcBytes);
                index += crcLength + 1;
            }
            else
            {
                Array.Clear(packHead.crc, 0, crc.Length);
            }

            //chip
            byte[] chip = new byte[7];
            j = 0;
            int start7 = manufacturerLength + class_nameLength + productNameLength + versionLength + MD5Length + lenghtLength + crcLength + 7;
            for (i = start7; i < resourceLen; i++)
            {
                if (GetByteLength(chip) >= 7)
                {
                    break;
                }
                if (resource[i] != 0x20)
                {
                    chip[j] = resource[i];
                    j++;
                }
                else
                {
                    break;
                }
            }
            int chipLength = GetByteLength(chip);
            // The chip text is kept only at exactly six characters. Any other count clears the
            // first six bytes of packHead.chip and adds nothing to index.
            if (chipLength == 6)
            {
                Array.Copy(chip, packHead.chip, 6);
                index += chipLength + 1;
            }
            else
            {
                Array.Clear(packHead.chip, 0, 6);
            }

            Console.WriteLine("*************************************************************");
            Console.WriteLine("manufacturer:" + Encoding.ASCII.GetString(packHead.manufacturer).TrimEnd('\0'));
            Console.WriteLine("class_name:" + Encoding.ASCII.GetString(packHead.class_name).TrimEnd('\0'));
            Console.WriteLine("productName:" + Encoding.ASCII.GetString(packHead.productName).TrimEnd('\0'));
            Console.WriteLine("version:" + Encoding.ASCII.GetString(packHead.version).TrimEnd('\0'));
            Console.Write("MD5:");
            foreach (byte b in packHead.MD5Bytes)
            {
                Console.Write($"{b:X2}");
            }
            Console.WriteLine();

            // The decoded length and CRC are printed only when both texts were non-empty, and the
            // values printed are lenghtBytes and crcBytes as they stand now.
            if (lenghtLength > 0 && crcLength > 0)
            {
                Console.Write("lenght:");
                for (i = 0; i < 4; i++)
                {
                    Console.Write($"{packHead.lenghtBytes[i]:X2}");
                }
                Console.WriteLine();
                Console.Write("crc:");
                for (i = 0; i < 2; i++)
                {
                    Console.Write($"{packHead.crcBytes[i]:X2}");
                }
                Console.WriteLine();
            }
            // The chip line appears only when a six-character chip was kept.
            if (GetByteLength(packHead.chip) > 0)
            {
                Console.WriteLine("chip:" + Encoding.ASCII.GetString(packHead.chip).TrimEnd('\0'));
            }
            Console.WriteLine();
            Console.WriteLine("*************************************************************");
            return index;
        }

        /// <summary>
        /// 从指定文件位置读取固定长度的字节数据
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="startPosition">起始位置（字节数）</param>
        /// <param name="readLength">要读取的长度（字节数）</param>
        /// <returns>读取的字节数据（可能小于指定长度，如果到达文件末尾）</returns>
        public byte[] ReadFixedLengthFromPosition(string filePath, long startPosition, int readLength)
        {
            // All argument and existence checks throw before the file is opened. The stream uses
            // FileShare.Read, so other readers may hold the file open at the same time.
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            if (startPosition < 0)
                throw new ArgumentOutOfRangeException(nameof(startPosition));

            if (readLength <= 0)
                throw new ArgumentOutOfRangeException(nameof(readLength));

            if (!File.Exists(filePath))
                throw new FileNotFoundException("文件不存在", filePath);

            byte[] buffer = new byte[0];

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // 检查起始位置是否超出文件范围
                if (startPosition >= fs.Length)
                    return buffer; // 起始位置超出文件范围，返回空数组

                // 计算实际读取长度（考虑文件大小）
                long actualReadLength = Math.Min(readLength, fs.Length - startPosition);

                // 初始化缓冲区
                buffer = new byte[actualReadLength];

                // 设置文件指针到起始位置
                fs.Seek(startPosition, SeekOrigin.Begin);

                // 从指定位置读取指定长度的数据
                int bytesRead = fs.Read(buffer, 0, (int)actualReadLength);

                // 如果没有读取到全部数据（例如文件末尾）
                if (bytesRead < actualReadLength)
                {
                    // 调整数组大小以匹配实际读取的数据长度
                    Array.Resize(ref buffer, bytesRead);
                }
            }

            return buffer;
        }

        ///获取某个文件的 MD5
        public string GetFileMD5(string filePath)
        {
            // Returns the 16-byte hash as 32 upper-case hex digits, the form ParsePackHead's MD5
            // field takes. Any exception, such as a missing file, is logged and gives null.
            try
            {
                extension = Path.GetExtension(filePath);
                // Hashing needs only read access, so a read-only file can be hashed too.
                FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider(); //实例MD5CryptoServiceProvider类 
                byte[] result = md5.ComputeHash(fs); //定义一个byte类型的变量result，并调用ComputeHash方法将FileStream对象转成哈希算法对应的Byte数组
                fs.Close();
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < result.Length; i++)
                {
                    stringBuilder.Append(result[i].ToString("X2"));
                }
                return stringBuilder.ToString();
            }
            catch (Exception)
            {
                Console.WriteLine("Get MD5 Error");
                return null;
            }

        }

        ///获取某文件的大小
        public string GetFileLenght(string filePath)
        {
            // A size of 0 also stands for a missing file or a caught IO or permission error, so
            // those cases return "00000000".
            long fileSize = 0;
            FileInfo fileInfo = new FileInfo(filePath);
            try
            {
                if (fileInfo.Exists)
                {
                    fileSize = fileInfo.Length;
                    Console.WriteLine($"文件长度：{fileSize} 字节");
                }
                else
                {
                    Console.WriteLine("文件不存在");
                }
            }
            catch (IOException e)
            {
                Console.WriteLine("IO错误：" + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Console.WriteLine("权限不足：" + e.Message);
            }
            // X8 pads to at least eight upper-case digits. For example, 6700 bytes gives
            // "00001A2C", the width ParsePackHead accepts; sizes of 4 GiB or more yield more than
            // eight digits.
            return fileSize.ToString("X8");
        }

        /// <summary>
        /// 计算文件的CRC16-CCITT校验和
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>CRC16-CCITT校验和</returns>
        public static ushort CalculateCrc16Ccitt(string filePath)
        {
            // Starts from 0 and uses polynomial 0x1021, processed most significant bit first, with
            // no final XOR. An empty file therefore gives 0, shown as "0000".
            ushort crcValue = 0; // 初始值为0

            if (!File.Exists(filePath))
                throw new FileNotFoundException("文件不存在", filePath);

            ushort currentCrc = crcValue;
            // The CRC state carries from one chunk to the next, so the 4096-byte buffer size does
            // not change the result.
            byte[] buffer = new byte[4096]; // 使用4KB缓冲区读取文件

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                int bytesRead;
                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Passing bytesRead limits UpdateCrc to this read's bytes, so bytes left over
                    // from a longer earlier read are not included.
                    currentCrc = UpdateCrc(currentCrc, buffer, bytesRead);
                }
            }

            return currentCrc;
        }

        /// <summary>
        /// 更新CRC16-CCITT校验和
        /// </summary>
        /// <param name="currentCrc">当前CRC值</param>
        /// <param name="data">数据缓冲区</param>
        /// <param name="length">数据长度</param>
        /// <returns>更新后的CRC值</returns>
        private static ushort UpdateCrc(ushort currentCrc, byte[] data, int length)
        {
            const ushort polynomial = 0x1021; // CRC16-CCITT多项式

            for (int i = 0; i < length; i++)
            {
                // Each byte is XORed into the high byte, then eight shifts follow, each folding in
                // the polynomial when the top bit was set. Example: from 0, byte 0x01 gives 0x0100
                // and seven plain shifts reach 0x8000. The eighth shifts that bit out through the
                // ushort cast and XORs, giving 0x1021.
                currentCrc ^= (ushort)(data[i] << 8);

                for (int j = 0; j < 8; j++)
                {
                    if ((currentCrc & 0x8000) != 0)
                    {
                        currentCrc = (ushort)((currentCrc << 1) ^ polynomial);
                    }
                    else
                    {
                        currentCrc <<= 1;
                    }
                }
            }

            return currentCrc;
        }

        /// <summary>
        /// 计算并显示文件的CRC16-CCITT校验和
        /// </summary>
        /// <param name="filePath">文件路径</param>
        public string GetFileCRC16CCITT(string filePath)
        {
            // Stays empty on any failure, so callers can tell an error from a real CRC, which X4
            // always renders as four digits.
            string crc_str = "";

            try
            {
                // FileNotFoundException is caught before IOException because it derives from it.
                // The Exception catch last takes whatever else is thrown.
                ushort crc = CalculateCrc16Ccitt(filePath);
                string hexCrc = crc.ToString("X4");

                Console.WriteLine($"文件: {filePath}");
                Console.WriteLine($"CRC16 CCITT: 0x{hexCrc}");

                crc_str = hexCrc;
            }

            catch (FileNotFoundException ex)
            {
                Console.WriteLine($"错误: {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"权限错误: {ex.Message}");
            }
            catch (IOException ex)
            {
                Console.WriteLine($"IO错误: {ex.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"发生错误: {ex.Message}");
            }

            return crc_str;
        }



    }
}
